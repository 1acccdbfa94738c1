/*
 * Numeric update category codes: NotSet is 0 and the named categories run from 1 to 12, so 0 means
 * no category is assigned.
 */
namespace PME.Core
{
    public enum WindowsUpdateCategoryCode
    {
        NotSet = 0,
        CriticalUpdates = 1,
        DefinitionUpdates = 2,
        Drivers = 3,
        FeaturePacks = 4,
        SecurityUpdates = 5,
        ServicePacks = 6,
        Tools = 7,
        UpdateRollups = 8,
        Updates = 9,
        FeatureUpdates = 10,
        ThirdParty = 11,
        Applications = 12,
    }
}
