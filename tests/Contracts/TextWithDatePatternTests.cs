/*
 * Checks that TextWithDatePattern keeps only the items whose text contains its text pattern and
 * whose date-pattern match parses with the given format, and that it pairs each kept item with its
 * parsed date.
 */
using System;
using System.Linq;
using MspPlatform.Logging;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using Xunit;

namespace PME.Tests.Contracts
{
    public class TextWithDatePatternTests
    {
        private readonly TextWithDatePattern _pattern = new TextWithDatePattern
        {
            TextPattern = "Preview of Monthly Quality Rollup",
            DatePattern = @"\d{4}-\d{2}",
            ParseDateFormat = "yyyy-MM"
        };

        [Fact]
        public void DetectDatesInCollection_KeepsMatchingTextsWithTheirDates_AndDropsTheRest()
        {
            // The four cases are a full match, a title without the text pattern, a title without a
            // date, and a title whose 2019-13 matches the regex but fails yyyy-MM parsing because
            // there is no month 13.
            var titles = new[]
            {
                "2019-03 Preview of Monthly Quality Rollup for Windows 8.1",
                "2019-03 Security Only Quality Update for Windows 8.1",
                "Preview of Monthly Quality Rollup without a date",
                "2019-13 Preview of Monthly Quality Rollup for Windows 7"
            };

            var result = _pattern.DetectDatesInCollection(titles, t => t, new MspLogT<MspLogTypeBase>()).ToList();

            var only = Assert.Single(result);
            Assert.Equal(titles[0], only.Item1);
            // The yyyy-MM format has no day part, so 2019-03 parses to the first of March.
            Assert.Equal(new DateTime(2019, 3, 1), only.Item2);
        }
    }
}
