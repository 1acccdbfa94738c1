using System;
using System.Collections.Generic;
using System.Linq;

namespace PME.Core
{
    /// <summary>
    /// An update classification: its WSUS classification Guid, its code name (the
    /// WindowsUpdateCategoryCode member's name), the name Windows shows for it, and its code. The
    /// lookups return null for an unknown classification.
    /// </summary>
    public class WindowsUpdateCategory
    {
        private static readonly List<WindowsUpdateCategory> Categories = new List<WindowsUpdateCategory>
        {
            new WindowsUpdateCategory("e6cf1350-c01b-414d-a61f-263d14d133b4", "Critical Updates", WindowsUpdateCategoryCode.CriticalUpdates),
            new WindowsUpdateCategory("e0789628-ce08-4437-be74-2495b842f43b", "Definition Updates", WindowsUpdateCategoryCode.DefinitionUpdates),
            new WindowsUpdateCategory("ebfc1fc5-71a4-4f7b-9aca-3b9a503104a0", "Drivers", WindowsUpdateCategoryCode.Drivers),
            new WindowsUpdateCategory("b54e7d24-7add-428f-8b75-90a396fa584f", "Feature Packs", WindowsUpdateCategoryCode.FeaturePacks),
            new WindowsUpdateCategory("0fa1201d-4330-4fa8-8ae9-b877473b6441", "Security Updates", WindowsUpdateCategoryCode.SecurityUpdates),
            new WindowsUpdateCategory("68c5b0a3-d1a6-4553-ae49-01d3a7827828", "Service Packs", WindowsUpdateCategoryCode.ServicePacks),
            new WindowsUpdateCategory("b4832bd8-e735-4761-8daf-37f882276dab", "Tools", WindowsUpdateCategoryCode.Tools),
            new WindowsUpdateCategory("28bc880e-0592-4cbf-8f95-c79b17911d5f", "Update Rollups", WindowsUpdateCategoryCode.UpdateRollups),
            new WindowsUpdateCategory("cd5ffd1e-e932-4e3a-bf74-18bf0b1bbd83", "Updates", WindowsUpdateCategoryCode.Updates),
            new WindowsUpdateCategory("3689bdc8-b205-4af4-8d4a-a63924c5e9d5", "Upgrades", WindowsUpdateCategoryCode.FeatureUpdates),
            // Not a Microsoft classification: third-party applications get this fixed Guid.
            new WindowsUpdateCategory("8b5a4f2e-3c1d-4e6f-9a7b-2d0c1e3f4a5b", "Third Party", WindowsUpdateCategoryCode.ThirdParty),
            new WindowsUpdateCategory("5c9376ab-8ce6-464a-b136-22113dd69801", "Applications", WindowsUpdateCategoryCode.Applications),
        };

        private WindowsUpdateCategory(string guid, string displayName, WindowsUpdateCategoryCode code)
        {
            Guid = new Guid(guid);
            Name = code.ToString();
            DisplayName = displayName;
            Code = code;
        }

        public Guid Guid { get; }

        public string Name { get; }

        public string DisplayName { get; }

        public WindowsUpdateCategoryCode Code { get; }

        public static WindowsUpdateCategory GetByGuid(Guid guid) => Categories.FirstOrDefault(c => c.Guid == guid);

        public static WindowsUpdateCategory GetByCode(WindowsUpdateCategoryCode code) => Categories.FirstOrDefault(c => c.Code == code);

        /// <summary>
        /// Matches the display name without regard to case, in the plural ("Security Updates") or
        /// in the singular that Windows' installed-update lists use ("Security Update").
        /// </summary>
        public static WindowsUpdateCategory GetByDisplayName(string displayName) =>
            Categories.FirstOrDefault(c => string.Equals(c.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(c.DisplayName.TrimEnd('s'), displayName, StringComparison.OrdinalIgnoreCase));
    }
}
