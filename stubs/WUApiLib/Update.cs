// Stand-in for Windows' Update Agent API (WUApiLib): an update of the catalogue. Its state
// (downloaded, installed, licence accepted) lives in the object and in the catalogue file.
// Setting: PME_WUA_CACHE, folder where CopyToCache puts an update's files, one subfolder per
// UpdateID (default <temp>/PME/WuaCache).
// Format of an update in the catalogue (every attribute and child may be left out; defaults in brackets):
//   <Update UpdateID="..." RevisionNumber="[1]" Title="[empty]" Description="" Type="[Software]|Driver"
//       MsrcSeverity="Critical" SupportUrl="" ReleaseNotes="" EulaText="" HandlerID="" UninstallationNotes=""
//       IsInstalled="[false]" IsDownloaded="[false]" IsHidden="[false]" IsBeta="[false]" IsMandatory="[false]"
//       IsUninstallable="[false]" EulaAccepted="[true without EulaText]" AutoSelectOnWebSites="[false]"
//       BrowseOnly="[false]" IsAssigned="[true]" CanRequireSource="[false]" DeltaCompressedContentAvailable="[false]"
//       DeltaCompressedContentPreferred="[false]" LastDeploymentChangeTime="2024-01-09" Deadline="[none]"
//       MaxDownloadSize="[0]" MinDownloadSize="[0]" RecommendedCpuSpeed="[0]" RecommendedHardDiskSpace="[0]"
//       RecommendedMemory="[0]" DeploymentAction="[Installation]|None|Uninstallation|Detection|OptionalInstallation"
//       DownloadPriority="Low|[Normal]|High|ExtraHigh">
//     <KBArticleID>5034122</KBArticleID>   <CategoryID>(id of a catalogue Category)</CategoryID>
//     <SupersededUpdateID>...</SupersededUpdateID>   <Language>en</Language>   <MoreInfoUrl>...</MoreInfoUrl>
//     <SecurityBulletinID>MS17-010</SecurityBulletinID>   <UninstallationStep>...</UninstallationStep>
//     <DownloadUrl>http://.../file.cab</DownloadUrl>
//     <InstallationBehavior CanRequestUserInput="[false]" Impact="[Normal]|Minor|RequiresExclusiveHandling"
//         RebootBehavior="[NeverReboots]|AlwaysRequiresReboot|CanRequestReboot" RequiresNetworkConnectivity="[false]" />
//     <UninstallationBehavior ... />   (same attributes; no element: none)
//     <Image AltText="" Source="" Height="0" Width="0" />   (no element: none)
//     <BundledUpdate UpdateID="..." Title="..."> (same form as Update) </BundledUpdate>
//   </Update>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// An update read from the catalogue, software or driver.
    /// </summary>
    internal abstract class Update : IUpdate
    {
        private readonly List<Update> _bundled;
        private bool _isDownloaded;
        private bool _isInstalled;
        private bool _eulaAccepted;

        protected Update(XElement e, IDictionary<string, Category> categories)
        {
            Identity = new UpdateIdentity(XmlValues.Text(e, "UpdateID"), XmlValues.Number(e, "RevisionNumber", 1));
            Title = XmlValues.Text(e, "Title") ?? string.Empty;
            Description = XmlValues.Text(e, "Description");
            Type = XmlValues.Choice(e, "Type", "ut", UpdateType.utSoftware);
            MsrcSeverity = XmlValues.Text(e, "MsrcSeverity");
            SupportUrl = XmlValues.Text(e, "SupportUrl");
            ReleaseNotes = XmlValues.Text(e, "ReleaseNotes");
            EulaText = XmlValues.Text(e, "EulaText");
            HandlerID = XmlValues.Text(e, "HandlerID");
            UninstallationNotes = XmlValues.Text(e, "UninstallationNotes");
            _isInstalled = XmlValues.Flag(e, "IsInstalled", false);
            _isDownloaded = XmlValues.Flag(e, "IsDownloaded", false);
            _eulaAccepted = XmlValues.Flag(e, "EulaAccepted", EulaText == null);
            IsHidden = XmlValues.Flag(e, "IsHidden", false);
            IsBeta = XmlValues.Flag(e, "IsBeta", false);
            IsMandatory = XmlValues.Flag(e, "IsMandatory", false);
            IsUninstallable = XmlValues.Flag(e, "IsUninstallable", false);
            AutoSelectOnWebSites = XmlValues.Flag(e, "AutoSelectOnWebSites", false);
            BrowseOnly = XmlValues.Flag(e, "BrowseOnly", false);
            IsAssigned = XmlValues.Flag(e, "IsAssigned", true);
            CanRequireSource = XmlValues.Flag(e, "CanRequireSource", false);
            DeltaCompressedContentAvailable = XmlValues.Flag(e, "DeltaCompressedContentAvailable", false);
            DeltaCompressedContentPreferred = XmlValues.Flag(e, "DeltaCompressedContentPreferred", false);
            LastDeploymentChangeTime = XmlValues.Date(e, "LastDeploymentChangeTime") ?? default(DateTime);
            Deadline = XmlValues.Date(e, "Deadline");
            MaxDownloadSize = XmlValues.Amount(e, "MaxDownloadSize");
            MinDownloadSize = XmlValues.Amount(e, "MinDownloadSize");
            RecommendedCpuSpeed = XmlValues.Number(e, "RecommendedCpuSpeed", 0);
            RecommendedHardDiskSpace = XmlValues.Number(e, "RecommendedHardDiskSpace", 0);
            RecommendedMemory = XmlValues.Number(e, "RecommendedMemory", 0);
            DeploymentAction = XmlValues.Choice(e, "DeploymentAction", "da", DeploymentAction.daInstallation);
            DownloadPriority = XmlValues.Choice(e, "DownloadPriority", "dp", DownloadPriority.dpNormal);
            KBArticleIDs = new StringCollection(XmlValues.List(e, "KBArticleID"));
            SupersededUpdateIDs = new StringCollection(XmlValues.List(e, "SupersededUpdateID"));
            Languages = new StringCollection(XmlValues.List(e, "Language"));
            MoreInfoUrls = new StringCollection(XmlValues.List(e, "MoreInfoUrl"));
            SecurityBulletinIDs = new StringCollection(XmlValues.List(e, "SecurityBulletinID"));
            UninstallationSteps = new StringCollection(XmlValues.List(e, "UninstallationStep"));
            DownloadContents = new UpdateDownloadContentCollection(
                XmlValues.List(e, "DownloadUrl").Select(url => new UpdateDownloadContent(url)));
            InstallationBehavior = new InstallationBehavior(e.Element("InstallationBehavior"));
            UninstallationBehavior = e.Element("UninstallationBehavior") is XElement uninstallation ? new InstallationBehavior(uninstallation) : null;
            Image = e.Element("Image") is XElement image ? new ImageInformation(image) : null;
            Categories = new CategoryCollection(XmlValues.List(e, "CategoryID").Select(id => Category.Find(categories, id)));
            _bundled = e.Elements("BundledUpdate").Select(b => Create(b, categories)).ToList();
            BundledUpdates = new UpdateCollection();
            _bundled.ForEach(b => BundledUpdates.Add(b));
        }

        /// <summary>
        /// A driver or software update, as the element's Type says.
        /// </summary>
        internal static Update Create(XElement e, IDictionary<string, Category> categories)
        {
            return XmlValues.Choice(e, "Type", "ut", UpdateType.utSoftware) == UpdateType.utDriver
                ? (Update)new DriverUpdate(e, categories)
                : new SoftwareUpdate(e, categories);
        }

        public string Title { get; }
        public bool AutoSelectOnWebSites { get; }
        public UpdateCollection BundledUpdates { get; }
        public bool CanRequireSource { get; }
        public ICategoryCollection Categories { get; }
        public object Deadline { get; }
        public bool DeltaCompressedContentAvailable { get; }
        public bool DeltaCompressedContentPreferred { get; }
        public string Description { get; }
        public bool EulaAccepted => _eulaAccepted;
        public string EulaText { get; }
        public string HandlerID { get; }
        public IUpdateIdentity Identity { get; }
        public IImageInformation Image { get; }
        public IInstallationBehavior InstallationBehavior { get; }
        public bool IsBeta { get; }

        /// <summary>
        /// Downloaded itself, or a bundle all of whose parts are downloaded.
        /// </summary>
        public bool IsDownloaded => _isDownloaded || (_bundled.Count > 0 && _bundled.All(b => b.IsDownloaded));

        public bool IsHidden { get; }
        public bool IsInstalled => _isInstalled;
        public bool IsMandatory { get; }
        public bool IsUninstallable { get; }
        public StringCollection Languages { get; }
        public DateTime LastDeploymentChangeTime { get; }
        public decimal MaxDownloadSize { get; }
        public decimal MinDownloadSize { get; }
        public StringCollection MoreInfoUrls { get; }
        public string MsrcSeverity { get; }
        public int RecommendedCpuSpeed { get; }
        public int RecommendedHardDiskSpace { get; }
        public int RecommendedMemory { get; }
        public string ReleaseNotes { get; }
        public StringCollection SecurityBulletinIDs { get; }
        public StringCollection SupersededUpdateIDs { get; }
        public string SupportUrl { get; }
        public UpdateType Type { get; }
        public string UninstallationNotes { get; }
        public IInstallationBehavior UninstallationBehavior { get; }
        public StringCollection UninstallationSteps { get; }
        public StringCollection KBArticleIDs { get; }
        public DeploymentAction DeploymentAction { get; }
        public DownloadPriority DownloadPriority { get; }
        public IUpdateDownloadContentCollection DownloadContents { get; }

        internal bool BrowseOnly { get; }
        internal bool IsAssigned { get; }

        /// <summary>
        /// True when the installation wants a restart.
        /// </summary>
        internal bool RebootRequired => InstallationBehavior.RebootBehavior != InstallationRebootBehavior.irbNeverReboots;

        /// <summary>
        /// True when one of the update's categories, or one of their parents, has that id.
        /// </summary>
        internal bool BelongsTo(string categoryId)
        {
            for (var i = 0; i < Categories.Count; i++)
            {
                for (var category = Categories[i]; category != null; category = category.Parent)
                {
                    if (string.Equals(category.CategoryID, categoryId, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void AcceptEula()
        {
            _eulaAccepted = true;
            Catalogue.SetFlags(new[] { Identity.UpdateID }, "EulaAccepted");
        }

        /// <summary>
        /// Copies the files into the cache folder of this update and marks it downloaded. A missing
        /// file fails as the agent does (HRESULT 0x80070002).
        /// </summary>
        public void CopyToCache(StringCollection pFiles)
        {
            var cacheRoot = Environment.GetEnvironmentVariable("PME_WUA_CACHE") is string path && path.Length > 0
                ? path
                : Path.Combine(Path.GetTempPath(), "PME", "WuaCache");
            if (pFiles.Cast<string>().Any(file => !File.Exists(file)))
            {
                throw WuaErrors.Create(WuaErrors.FileNotFound);
            }
            var folder = Path.Combine(cacheRoot, Identity.UpdateID);
            Directory.CreateDirectory(folder);
            foreach (string file in pFiles)
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }
            MarkDownloaded();
        }

        /// <summary>
        /// Marks the update and its bundled parts downloaded, here and in the catalogue.
        /// </summary>
        internal void MarkDownloaded()
        {
            SetState(downloaded: true, installed: false);
            Catalogue.SetFlags(SelfAndBundled().Select(u => u.Identity.UpdateID), "IsDownloaded");
        }

        /// <summary>
        /// Marks the update and its bundled parts installed and downloaded, here and in the catalogue.
        /// </summary>
        internal void MarkInstalled()
        {
            SetState(downloaded: true, installed: true);
            Catalogue.SetFlags(SelfAndBundled().Select(u => u.Identity.UpdateID), "IsDownloaded", "IsInstalled");
        }

        private void SetState(bool downloaded, bool installed)
        {
            foreach (var update in SelfAndBundled())
            {
                update._isDownloaded |= downloaded;
                update._isInstalled |= installed;
            }
        }

        private IEnumerable<Update> SelfAndBundled()
        {
            return new[] { this }.Concat(_bundled.SelectMany(b => b.SelfAndBundled()));
        }
    }

    /// <summary>
    /// A software update.
    /// </summary>
    internal class SoftwareUpdate : Update, IUpdate2
    {
        public SoftwareUpdate(XElement e, IDictionary<string, Category> categories) : base(e, categories)
        {
        }
    }

    /// <summary>
    /// A driver update.
    /// </summary>
    internal class DriverUpdate : Update, IWindowsDriverUpdate2
    {
        public DriverUpdate(XElement e, IDictionary<string, Category> categories) : base(e, categories)
        {
        }
    }
}
