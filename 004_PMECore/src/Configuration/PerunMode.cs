/*
 * The XmlEnum attributes make Off serialize as "0" and On as "1".
 */
using System.Xml.Serialization;

namespace PME.Core.Configuration
{
    public enum PerunMode
    {
        [XmlEnum("0")]
        Off,

        [XmlEnum("1")]
        On
    }
}
