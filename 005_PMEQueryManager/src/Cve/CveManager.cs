/*
 * Works out which CVEs for a set of KB identifiers have not been reported before, and records them
 * so they are not reported again. GetNewCvesAndSaveDelta drives the flow: GetCvesForKbs loads all
 * CVE records from the repository provider, keeps those whose Kb is in the request, and hashes
 * each one. FilterCachedCves then drops CVEs whose hash is already in a text file under
 * Constants.CveLocation, and SaveCveHashes merges the rest into that file. Both file steps share
 * one static lock and read or write the same file, so the hash file is the only state kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Abstractions;
using PME.Contracts.QueryManager.Cve;
using PME.Core;
using PME.Core.Utilities;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.Cve
{
    public class CveManager : ICveManager
    {
        private readonly IMspLog _logger;
        /// <summary>
        /// Prefix for debug log messages. The error messages spell the class name out instead.
        /// </summary>
        private const string ClassName = "CveManager";
        private readonly ICveRepositoryProvider _cveRepositoryProvider;
        /// <summary>
        /// File name only. It is joined with Constants.CveLocation each time the file is read or
        /// written, and holds one hash per line.
        /// </summary>
        private const string CveHashFile = "CveHash.txt";
        private readonly IFileSystem _fileSystem;

        public CveManager(IMspLog logger, IFileSystem fileSystem, ICveRepositoryProvider cveRepositoryProvider)
        {
            _logger = logger;
            _cveRepositoryProvider = cveRepositoryProvider;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Returns an empty sequence for a null or empty KB list without touching the file system.
        /// Otherwise it returns only the CVEs whose hash was not cached, and adds them to the cache
        /// before returning. Example: 5 CVEs match the KBs and 2 hashes are in the file, so 3 CVEs
        /// are returned and the file gains 3 hashes.
        /// </summary>
        public IEnumerable<PME.Contracts.QueryManager.Cve.Cve> GetNewCvesAndSaveDelta(IEnumerable<string> kbs)
        {
            if (kbs == null || !kbs.Any())
            {
                return Enumerable.Empty<PME.Contracts.QueryManager.Cve.Cve>();
            }

            // Materialised as a List because FilterCachedCves removes items from it in place and
            // the caller receives the same list.
            var cveSet = GetCvesForKbs(kbs).ToList();
            var initialCveListCount = cveSet.Count;

            // Removes cached CVEs from cveSet in place. Both steps run under one lock, so two calls
            // with the same KBs cannot both see the same CVEs as new.
            lock (_lockObj)
            {
                FilterCachedCves(cveSet);
                SaveCveHashes(cveSet);
            }

            // The cached count is the difference between the counts before and after filtering,
            // e.g. 5 - 3 = 2.
            _logger.Debug($"{ClassName}.GetNewCvesAndSaveDelta => Found {initialCveListCount} CVEs for {kbs.Count()} KBs. " +
                          $"{initialCveListCount - cveSet.Count} CVEs already cached. Returned {cveSet.Count} CVEs.");

            return cveSet;
        }

        /// <summary>
        /// Returns an empty sequence on null or empty input, or when loading or hashing throws, so
        /// a failure looks the same as "no CVEs". FilterCachedCves and SaveCveHashes refuse to run
        /// if any hash is empty.
        /// </summary>
        private IEnumerable<PME.Contracts.QueryManager.Cve.Cve> GetCvesForKbs(IEnumerable<string> kbs)
        {
            if (kbs == null || !kbs.Any())
            {
                return Enumerable.Empty<PME.Contracts.QueryManager.Cve.Cve>();
            }

            try
            {
                var cves = _cveRepositoryProvider.GetData();
                // Matching is exact string equality on Kb, and the kbs sequence is enumerated
                // again for each CVE.
                var filteredCves = cves.Where(cve => kbs.Contains(cve.Kb)).ToList();
                _logger.Debug($"{ClassName}.GetCvesForKbs => Number of Perun CVE: {cves.Count()}, " +
                              $"number of KBs: {kbs.Count()}, " +
                              $"number of CVEs after filtering by KB: {filteredCves.Count}");

                // Every matched CVE gets a hash here, before any cache lookup. Cached entries are
                // identified only by this hash.
                var hasher = new Hasher(_logger);
                foreach (var cve in filteredCves)
                {
                    cve.Hash = hasher.ComputeHash(cve);
                }

                return filteredCves;
            }
            catch (Exception e)
            {
                _logger.Error($"CveManager.GetCvesForKbs => Error in CVE records, returning empty collection. {e}");
                return Enumerable.Empty<PME.Contracts.QueryManager.Cve.Cve>();
            }
        }

        /// <summary>
        /// Static, so one lock is shared by every CveManager in the process. The nested locks taken
        /// by FilterCachedCves and SaveCveHashes inside GetNewCvesAndSaveDelta do not deadlock,
        /// because C# lock is re-entrant on the same thread.
        /// </summary>
        private static readonly object _lockObj = new object();

        /// <summary>
        /// Removes from the given list each CVE whose hash appears as a line in the hash file. On a
        /// missing hash, a directory error or a read error, the list is left with everything it
        /// had, so all its CVEs count as new.
        /// </summary>
        private void FilterCachedCves(IList<PME.Contracts.QueryManager.Cve.Cve> cves)
        {
            lock (_lockObj)
            {
                if (cves.Any(cve => string.IsNullOrEmpty(cve.Hash)))
                {
                    _logger.Error("CveManager.FilterCachedCves => Missing hash for one CVE at least. Compute CVE hash first.");
                    return;
                }

                try
                {
                    // The directory is created even though this method only reads, so
                    // SaveCveHashes later finds it in place.
                    if (!_fileSystem.Directory.Exists(Constants.CveLocation))
                    {
                        _fileSystem.Directory.CreateDirectory(Constants.CveLocation);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("CveManager.FilterCachedCves => Error in creating directory [" + Constants.CveLocation + "]", e);
                    return;
                }

                try
                {
                    var fileName = Path.Combine(Constants.CveLocation, CveHashFile);
                    // With no hash file yet nothing is cached, so every CVE stays in the list.
                    if (!_fileSystem.File.Exists(fileName))
                    {
                        return;
                    }

                    var cachedHashes = _fileSystem.File.ReadAllLines(fileName).ToList();

                    // The matches are copied with ToList before removing, so the list is not
                    // changed while it is being enumerated.
                    foreach (var cve in cves.Where(cve => cachedHashes.Contains(cve.Hash)).ToList())
                    {
                        cves.Remove(cve);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"CveManager.FilterCachedCves => Error in filtering CVEs. {e}", e);
                }
            }
        }

        /// <summary>
        /// Adds the hashes of the given CVEs to the hash file, skips duplicates, and rewrites the
        /// whole file. An empty input still writes the file, creating it if it did not exist.
        /// </summary>
        private void SaveCveHashes(IEnumerable<PME.Contracts.QueryManager.Cve.Cve> cves)
        {
            lock (_lockObj)
            {
                if (cves.Any(cve => string.IsNullOrEmpty(cve.Hash)))
                {
                    _logger.Error("CveManager.SaveCveHashes => Missing hash for one CVE at least. Compute CVE hash first.");
                    return;
                }

                try
                {
                    if (!_fileSystem.Directory.Exists(Constants.CveLocation))
                    {
                        _fileSystem.Directory.CreateDirectory(Constants.CveLocation);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("CveManager.SaveCveHashes => Error in creating directory [" + Constants.CveLocation + "]", e);
                    return;
                }

                try
                {
                    var fileName = Path.Combine(Constants.CveLocation, CveHashFile);
                    // Blank lines from an earlier file are dropped so they do not count as cached
                    // hashes.
                    var currentDaySet = _fileSystem.File.Exists(fileName) ? _fileSystem.File.ReadAllLines(fileName).Where(l => !string.IsNullOrEmpty(l)).ToList() : new List<string>();
                    var initialNumber = currentDaySet.Count;

                    currentDaySet.AddRange(cves.Select(cve => cve.Hash));

                    // Distinct keeps the first occurrence in order. Example: the file holds A,B
                    // and the CVEs hash to B,C, so the merged list is A,B,C and one new record is
                    // logged.
                    var mergedList = currentDaySet.Distinct().ToList();

                    _fileSystem.File.WriteAllLines(fileName, mergedList);
                    _logger.Debug($"{ClassName}.SaveCveHashes => Saved {mergedList.Count() - initialNumber} new CVE Hash record(s). Number of cached CVE Hash records after saving: {mergedList.Count}");
                }
                catch (Exception e)
                {
                    _logger.Error("CveManager.SaveCveHashes => Error in saving CVE Hashes [" + Constants.CveLocation + "]", e);
                }
            }
        }
    }
}
