/*
 * Plain settings holder: a folder path, a search pattern, a day count, and a subfolder flag that
 * defaults to true.
 */
using PME.Core.Configuration;

namespace PME.Core.Maintenance
{
    public class DeleteOldFilesConfiguration
    {
        public string Path { get; set; }
        public string SearchPattern { get; set; }
        public int NumberOfDays { get; set; }
        public bool IncludeSubfolders { get; set; } = true;
    }
}
