// Stand-in for Windows' Update Agent API (WUApiLib): reads the values of the catalogue's
// attributes, giving the agent's default for a missing one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// Typed reads of catalogue attributes.
    /// </summary>
    internal static class XmlValues
    {
        internal static string Text(XElement element, string name)
        {
            return (string)element?.Attribute(name);
        }

        /// <summary>
        /// "true"/"false" or "1"/"0".
        /// </summary>
        internal static bool Flag(XElement element, string name, bool fallback)
        {
            var value = Text(element, name);
            return value == null ? fallback : XmlConvert.ToBoolean(value.Trim().ToLowerInvariant());
        }

        internal static int Number(XElement element, string name, int fallback)
        {
            var value = Text(element, name);
            return value == null ? fallback : int.Parse(value, CultureInfo.InvariantCulture);
        }

        internal static decimal Amount(XElement element, string name)
        {
            var value = Text(element, name);
            return value == null ? 0m : decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A date read as UTC when it names no zone.
        /// </summary>
        internal static DateTime? Date(XElement element, string name)
        {
            var value = Text(element, name);
            return value == null
                ? (DateTime?)null
                : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// An enumeration value named without its prefix ("Driver"), with it ("utDriver") or by number.
        /// </summary>
        internal static T Choice<T>(XElement element, string name, string prefix, T fallback) where T : struct
        {
            var value = Text(element, name);
            if (value == null)
            {
                return fallback;
            }
            return Enum.TryParse(prefix + value.Trim(), true, out T result) ? result : (T)Enum.Parse(typeof(T), value.Trim(), true);
        }

        /// <summary>
        /// The trimmed texts of the child elements of that name.
        /// </summary>
        internal static IEnumerable<string> List(XElement element, string name)
        {
            return element.Elements(name).Select(e => e.Value.Trim());
        }
    }
}
