// Stand-in for Windows' Update Agent API (WUApiLib): the catalogue file that plays the agent's
// data store. It is read at every call and saved after every change.
// Setting: PME_WUA_CATALOGUE, path of the catalogue XML file (default <temp>/PME/WuaCatalogue.xml).
// A missing file is an empty catalogue with the default services. Format (Update: see Update.cs):
//   <WuaCatalogue AgentVersion="10.0.19041.1" RebootRequired="false">
//     <Services>   (left out: Windows Update without URL and Microsoft Update with a URL)
//       <Service ServiceID="7971f918-a847-4430-9279-4a52d1efe18d" ServiceUrl="https://..." />
//     </Services>
//     <Categories>
//       <Category CategoryID="..." Name="Windows 10" Type="Product" Description="..." Order="0" Parent="..." />
//     </Categories>
//     <Updates><Update UpdateID="..." Title="..." /></Updates>
//     <History>
//       <HistoryEntry UpdateID="..." RevisionNumber="1" Date="2024-01-10T10:00:00Z" ResultCode="Succeeded" />
//     </History>
//   </WuaCatalogue>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// Reads and changes the catalogue file.
    /// </summary>
    internal static class Catalogue
    {
        private static string FilePath =>
            Environment.GetEnvironmentVariable("PME_WUA_CATALOGUE") is string path && path.Length > 0
                ? path
                : Path.Combine(Path.GetTempPath(), "PME", "WuaCatalogue.xml");

        /// <summary>
        /// The catalogue's root element; an empty one when the file is missing.
        /// </summary>
        internal static XElement Load()
        {
            return File.Exists(FilePath) ? XDocument.Load(FilePath).Root : new XElement("WuaCatalogue");
        }

        /// <summary>
        /// Loads the catalogue, applies the change and saves it.
        /// </summary>
        internal static void Change(Action<XElement> change)
        {
            var root = Load();
            change(root);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            root.Save(FilePath);
        }

        /// <summary>
        /// Sets the named attributes to true on every update element (bundled ones too) with one of
        /// the ids, and saves.
        /// </summary>
        internal static void SetFlags(IEnumerable<string> updateIds, params string[] names)
        {
            var ids = new HashSet<string>(updateIds, StringComparer.OrdinalIgnoreCase);
            Change(root =>
            {
                var elements = root.Descendants().Where(e =>
                    (e.Name == "Update" || e.Name == "BundledUpdate") && ids.Contains((string)e.Attribute("UpdateID") ?? string.Empty));
                foreach (var element in elements)
                {
                    foreach (var name in names)
                    {
                        element.SetAttributeValue(name, "true");
                    }
                }
            });
        }

        /// <summary>
        /// The top-level updates of the catalogue.
        /// </summary>
        internal static List<Update> ReadUpdates()
        {
            var root = Load();
            var categories = Category.ReadAll(root);
            return root.Elements("Updates").Elements("Update").Select(e => Update.Create(e, categories)).ToList();
        }

        /// <summary>
        /// The history entries, newest first.
        /// </summary>
        internal static List<IUpdateHistoryEntry> ReadHistory()
        {
            return Load().Elements("History").Elements("HistoryEntry")
                .Select(e => new UpdateHistoryEntry(e))
                .OrderByDescending(entry => entry.Date)
                .Cast<IUpdateHistoryEntry>()
                .ToList();
        }

        /// <summary>
        /// The update services; the default ones when the catalogue names none.
        /// </summary>
        internal static List<IUpdateService> ReadServices()
        {
            var services = Load().Element("Services");
            if (services == null)
            {
                return new List<IUpdateService>
                {
                    new UpdateService("9482f4b4-e343-43b6-b170-9a65bc822c77", null),
                    new UpdateService("7971f918-a847-4430-9279-4a52d1efe18d", "https://fe2.update.microsoft.com/v6/"),
                };
            }
            return services.Elements("Service")
                .Select(e => new UpdateService((string)e.Attribute("ServiceID"), (string)e.Attribute("ServiceUrl")))
                .Cast<IUpdateService>()
                .ToList();
        }
    }
}
