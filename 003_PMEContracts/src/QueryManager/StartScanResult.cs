/*
 * Scan outcome with optional start and end times. None of the lists is initialized here, so each
 * one is null until assigned.
 */
using System;
using System.Collections.Generic;

namespace PME.Contracts.QueryManager
{
    public class StartScanResult
    {
        /// <summary>
        /// Result of a scan
        /// </summary>
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public IList<MetadataRow> Data { get; set; }
        public IList<ScanError> Errors { get; set; }
        public IList<ScanError> Warnings { get; set; }
        public IList<string> Messages { get; set; }
        public IList<Cve.Cve> CveList { get; set; }
    }
}
