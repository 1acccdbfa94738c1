using System;

namespace PME.QueryManager.DataProviders
{
    /// <summary>
    /// The data provider types that the scan's rows carry in their DataProviderType field, by name.
    /// </summary>
    [Flags]
    public enum PatchDataProviderFlags
    {
        Wua = 1,
        WuaOffline = 2,
        SecurityOnly = 4,
        ThirdParty = 8,
        WuaFeatureUpdate = 16,
        WindowsLanguagePack = 32,
        Wmi = 64,
        Registry = 128,
        CumulativeUpdates = 256
    }
}
