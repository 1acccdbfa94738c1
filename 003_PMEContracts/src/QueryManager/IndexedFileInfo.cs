/*
 * Describes one file to fetch by index, with its URL, name, size, archive location and checksum.
 * The class also provides a copy constructor and a comparer that orders by index.
 */
using System;
using System.Collections.Generic;

namespace PME.Contracts.QueryManager
{
    [Serializable]
    public class IndexedFileInfo
    {
        public int Index { get; set; }
        public string DownloadUrl { get; set; }
        public string Filename { get; set; }
        public long SizeNeededInBytes { get; set; }
        public string ArchivePath { get; set; }
        public bool IsArchived { get; set; }
        public string Checksum { get; set; }

        public IndexedFileInfo() {}

        public IndexedFileInfo(int index)
        {
            Index = index;
        }

        /// <summary>
        /// Copies all seven properties; info must not be null.
        /// </summary>
        public IndexedFileInfo(IndexedFileInfo info)
        {
            Index = info.Index;
            DownloadUrl = info.DownloadUrl;
            Filename = info.Filename;
            ArchivePath = info.ArchivePath;
            IsArchived = info.IsArchived;
            SizeNeededInBytes = info.SizeNeededInBytes;
            Checksum = info.Checksum;
        }

        public class ComparerByIndex : IComparer<IndexedFileInfo>
        {
            public int Compare(IndexedFileInfo x, IndexedFileInfo y)
            {
                // Orders ascending by Index: x with index 3 and y with index 5 give -2, so x comes
                // first.
                return x.Index - y.Index;
            }
        }
    }
}
