// Replacement of the maker's version type (MspPlatform.Contracts.Common.NormalizedVersion): a
// dotted version of numeric parts that compares part by part, missing parts counting as 0.
using System;
using System.Linq;
using System.Xml.Serialization;

namespace MspPlatform.Contracts.Common
{
    public class NormalizedVersion
    {
        private int[] _parts = { 0, 0 };

        public NormalizedVersion()
        {
        }

        /// <summary>
        /// Each dotted part counts by its leading digits; a part without digits counts as 0.
        /// </summary>
        public NormalizedVersion(string version)
        {
            Value = version;
        }

        public NormalizedVersion(Version version) : this(version.ToString())
        {
        }

        /// <summary>
        /// Cut or padded with zeros to the given number of parts: "10.0.19041" with 2 gives "10.0".
        /// </summary>
        public NormalizedVersion(string version, int parts) : this(version)
        {
            _parts = Enumerable.Range(0, parts).Select(Part).ToArray();
        }

        public static NormalizedVersion Parse(string version) => new NormalizedVersion(version);

        /// <summary>
        /// The dotted text; it is what the XML form holds.
        /// </summary>
        [XmlText]
        public string Value
        {
            get => string.Join(".", _parts);
            set => _parts = (value ?? string.Empty).Trim().Split('.')
                .Select(p => new string(p.Trim().TakeWhile(char.IsDigit).ToArray()))
                .Select(p => p.Length == 0 ? 0 : int.Parse(p))
                .ToArray();
        }

        [XmlIgnore]
        public int Major => Part(0);

        [XmlIgnore]
        public int Minor => Part(1);

        [XmlIgnore]
        public int Build => Part(2);

        private int Part(int index) => index < _parts.Length ? _parts[index] : 0;

        private int CompareTo(NormalizedVersion other)
        {
            if (other is null)
            {
                return 1;
            }
            for (var i = 0; i < Math.Max(_parts.Length, other._parts.Length); i++)
            {
                var result = Part(i).CompareTo(other.Part(i));
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        public override bool Equals(object obj) => obj is NormalizedVersion other && CompareTo(other) == 0;

        public override int GetHashCode() => string.Join(".", _parts.Reverse().SkipWhile(p => p == 0)).GetHashCode();

        public override string ToString() => Value;

        public static bool operator >(NormalizedVersion left, NormalizedVersion right) => Compare(left, right) > 0;

        public static bool operator <(NormalizedVersion left, NormalizedVersion right) => Compare(left, right) < 0;

        public static bool operator >=(NormalizedVersion left, NormalizedVersion right) => Compare(left, right) >= 0;

        public static bool operator <=(NormalizedVersion left, NormalizedVersion right) => Compare(left, right) <= 0;

        private static int Compare(NormalizedVersion left, NormalizedVersion right) =>
            left is null ? (right is null ? 0 : -1) : left.CompareTo(right);
    }
}
