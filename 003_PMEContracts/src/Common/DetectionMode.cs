/*
 * Scan detection modes whose XML form is a digit, from 0 to 3.
 */
using System.Xml.Serialization;

namespace PME.Contracts.Common
{
    public enum DetectionMode
    {
        [XmlEnum("0")]
        Online,
        [XmlEnum("1")]
        Offline,
        [XmlEnum("2")]
        Hybrid,
        [XmlEnum("3")]
        WuaOnly
    }
}
