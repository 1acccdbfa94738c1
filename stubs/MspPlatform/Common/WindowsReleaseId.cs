// Replacement of the maker's Windows release id (MspPlatform.Contracts.Common.WindowsReleaseId):
// "1809", "2004" or "20H2" style ids that compare in release order (2004 < 20H2 < 21H1).
using System;
using System.Text.RegularExpressions;

namespace MspPlatform.Contracts.Common
{
    public class WindowsReleaseId : IComparable<WindowsReleaseId>
    {
        private const string ReleaseIdPattern = @"\d{2}(?:\d{2}|H[12])";
        private readonly string _id;

        public WindowsReleaseId(string id)
        {
            _id = id ?? string.Empty;
        }

        /// <summary>
        /// Puts the regular expression of a release id where the placeholder stands in the pattern.
        /// </summary>
        public static string BuildRegexPattern(string pattern, string placeholder) => pattern.Replace(placeholder, ReleaseIdPattern);

        internal bool IsEmpty => _id.Length == 0;

        /// <summary>
        /// "YYMM" as it stands, "YYH1" as YY05 and "YYH2" as YY10; anything else as 0.
        /// </summary>
        private int SortKey
        {
            get
            {
                var match = Regex.Match(_id, @"^(\d{2})(\d{2}|H[12])$", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    return 0;
                }
                var half = match.Groups[2].Value.ToUpperInvariant();
                var month = half == "H1" ? 5 : half == "H2" ? 10 : int.Parse(half);
                return int.Parse(match.Groups[1].Value) * 100 + month;
            }
        }

        public int CompareTo(WindowsReleaseId other) => other is null ? 1 : SortKey.CompareTo(other.SortKey);

        public override bool Equals(object obj) => obj is WindowsReleaseId other && string.Equals(_id, other._id, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => _id.ToUpperInvariant().GetHashCode();

        public override string ToString() => _id;

        public static bool operator ==(WindowsReleaseId left, WindowsReleaseId right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(WindowsReleaseId left, WindowsReleaseId right) => !(left == right);

        public static bool operator <(WindowsReleaseId left, WindowsReleaseId right) => Compare(left, right) < 0;

        public static bool operator >(WindowsReleaseId left, WindowsReleaseId right) => Compare(left, right) > 0;

        public static bool operator <=(WindowsReleaseId left, WindowsReleaseId right) => Compare(left, right) <= 0;

        public static bool operator >=(WindowsReleaseId left, WindowsReleaseId right) => Compare(left, right) >= 0;

        private static int Compare(WindowsReleaseId left, WindowsReleaseId right) =>
            left is null ? (right is null ? 0 : -1) : left.CompareTo(right);
    }

    public static class WindowsReleaseIdExtensions
    {
        /// <summary>
        /// True for no release id or an empty one.
        /// </summary>
        public static bool IsNullOrEmpty(this WindowsReleaseId releaseId) => releaseId is null || releaseId.IsEmpty;
    }
}
