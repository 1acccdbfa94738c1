/*
 * Picks the items whose text matches TextPattern, then extracts a date from each one with
 * DatePattern and ParseDateFormat. Items with no date match are dropped silently. Items whose
 * matched date fails to parse are logged as errors and skipped, so the result can be shorter than
 * the set matched by text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MspPlatform.Contracts.Logging;

namespace PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    public class TextWithDatePattern
    {
        public string TextPattern { get; set; }
        public string DatePattern { get; set; }
        public string ParseDateFormat { get; set; }

        /// <summary>
        /// The filter query is deferred, so every item is tested twice, once by Count() and once by
        /// the loop, and each match has textAccessor called a third time. A null pattern throws
        /// from the Regex constructor.
        /// </summary>
        public IEnumerable<Tuple<T, DateTime>> DetectDatesInCollection<T>(IEnumerable<T> collection, Func<T, string> textAccessor, IMspLog logger)
        {
            var inputTextRegex = new Regex(TextPattern);
            var previewRollups = collection.Where(x => inputTextRegex.IsMatch(textAccessor(x)));

            var result = new List<Tuple<T, DateTime>>();
            logger.DebugFormat("TextWithDatePattern => selected {0} items by text pattern [{1}]", previewRollups.Count(), TextPattern);

            var rollupDateRegex = new Regex(DatePattern);
            foreach (var previewRollup in previewRollups)
            {
                var previewRollupText = textAccessor(previewRollup);
                // Only the first date match in the text is used.
                var match = rollupDateRegex.Match(previewRollupText);
                if (match.Success)
                {
                    try
                    {
                        var previewRollupReleaseDate = DateTime.ParseExact(match.Value, ParseDateFormat, CultureInfo.InvariantCulture);
                        result.Add(new Tuple<T, DateTime>(previewRollup, previewRollupReleaseDate));
                    }
                    catch (Exception exception)
                    {
                        logger.ErrorFormat("Couldn't parse date[format: {0}] from text [{1}]. {2}", ParseDateFormat, previewRollupText, exception.ToString());
                    }
                }
            }
            return result;
        }
    }
}
