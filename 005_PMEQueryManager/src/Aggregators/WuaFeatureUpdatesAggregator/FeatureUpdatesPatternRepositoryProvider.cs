/*
 * Decides whether a metadata row is a feature update by checking its update category and title
 * against patterns loaded from the inherited repository. The row overload reads the category GUID
 * and title from the row's fields and passes them to the string overload. The string overload
 * checks that the category parses as a GUID, then loads the patterns on first use and keeps them
 * in a field for later calls. A row counts as a feature update when any pattern has the same
 * classification id and a regex that matches the title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager;
using PME.QueryManager.RepositoryProviders;

namespace PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator
{
    public class FeatureUpdatesPatternRepositoryProvider :
        AbstractFeatureUpdatesRepositoryProvider<FeatureUpdatesPattern>, IFeatureUpdatesPatternRepositoryProvider
    {
        private readonly string ClassName = "FeatureUpdatesPatternRepositoryProvider";
        /// <summary>
        /// Pattern cache: null until the first valid category is checked, then reused by every
        /// later call on this instance.
        /// </summary>
        private IEnumerable<FeatureUpdatesPattern> _fuPatterns;

        public FeatureUpdatesPatternRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
            : base(logger, downloadUtility, fileIoUtility)
        {
        }

        public bool IsFeatureUpdate(MetadataRow patch)
        {
            // A missing or null category returns false before the Title field is read.
            if (!patch.Fields.ContainsKey(MetadataRowFieldName.UpdateCategoryGuid) || patch.Fields[MetadataRowFieldName.UpdateCategoryGuid] == null)
                return false;
            return IsFeatureUpdate(patch.Fields[MetadataRowFieldName.UpdateCategoryGuid].ToString(), (string)patch.Fields[MetadataRowFieldName.Title]);
        }

        public bool IsFeatureUpdate(string categoryId, string title)
        {
            Guid result;
            // If the category is empty or not a GUID, a warning is logged and the result is false.
            // The log names the title when the category is null.
            if (string.IsNullOrEmpty(categoryId) || !Guid.TryParse(categoryId, out result))
            {
                _logger.Warn(ClassName + ".IsFeatureUpdate => empty category Id for patch [" + (categoryId ?? title) + "]");
                return false;
            }
            EnsureFuPatternsInitialization();
            // ClassificationId is compared ordinally to the raw string, so the same GUID in
            // different case or brace form does not match; a null title is matched as empty.
            // Patterns that failed to load match nothing.
            return _fuPatterns != null && _fuPatterns.Any(x => x.ClassificationId == categoryId && System.Text.RegularExpressions.Regex.IsMatch(title ?? string.Empty, x.RegexPattern));
        }

        private void EnsureFuPatternsInitialization()
        {
            // The check is for null, so a GetData result of null is fetched again on the next
            // call, while an empty list is kept and matches nothing.
            if (_fuPatterns == null)
            {
                _fuPatterns = GetData();             
            }
        }
    }
}
