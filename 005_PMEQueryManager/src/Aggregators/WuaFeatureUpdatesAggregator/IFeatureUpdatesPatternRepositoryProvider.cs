/*
 * Provides feature update patterns and decides whether a row, or a category id and title, is a
 * feature update.
 */
using PME.Contracts.Common;
using PME.Contracts.QueryManager;

namespace PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator
{
   public interface IFeatureUpdatesPatternRepositoryProvider
         : IRepositoryProvider<FeatureUpdatesPattern>
   {
      bool IsFeatureUpdate(MetadataRow patch);

      bool IsFeatureUpdate(string categoryId, string title);
   }
}
