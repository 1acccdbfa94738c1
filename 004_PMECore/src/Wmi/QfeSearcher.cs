/*
 * Reads installed updates from WMI's Win32_QuickFixEngineering class through the injected searcher
 * proxy and maps each result to a QfeManagementObject. Each listed property is copied as a string,
 * with missing or non-string values becoming null. The install date is then parsed and the hotfix
 * ID is reduced to a bare numeric KB number. Parsing failures are logged and leave the derived
 * field null rather than dropping the update, so the result holds one entry per WMI object
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Wmi;

namespace PME.Core.Wmi
{
    public class QfeSearcher
    {
        private const string ClassName = "QfeSearcher";

        private readonly IMspLog _logger;
        private readonly IManagementObjectSearcherProxy _managementObjectSearcherProxy;

        public QfeSearcher(IMspLog logger, IManagementObjectSearcherProxy managementObjectSearcherProxy)
        {
            _logger = logger;
            _managementObjectSearcherProxy = managementObjectSearcherProxy;
        }

        public List<QfeManagementObject> Search()
        {
            // The proxy is checked on each search rather than in the constructor, so a searcher
            // built with a null proxy fails only when Search is called.
            if (_managementObjectSearcherProxy == null) { throw new ArgumentNullException("managementObjectSearcherProxy"); }

            var results = new List<QfeManagementObject>();
            // The WQL filter drops rows whose HotFixID is the literal 'File1'; every other row is
            // mapped.
            const string query = "select * from Win32_QuickFixEngineering where HotFixID <> 'File1'";
            foreach (var managementObj in _managementObjectSearcherProxy.Get(query))
            {
                var qfeObj = new QfeManagementObject
                {
                    Caption = GetStringValueSafe(managementObj, "Caption"),
                    Description = GetStringValueSafe(managementObj, "Description"),
                    Name = GetStringValueSafe(managementObj, "Name"),
                    Status = GetStringValueSafe(managementObj, "Status"),
                    CsName = GetStringValueSafe(managementObj, "CsName"),
                    FixComments = GetStringValueSafe(managementObj, "FixComments"),
                    HotFixId = GetStringValueSafe(managementObj, "HotFixID"),
                    InstalledBy = GetStringValueSafe(managementObj, "InstalledBy"),
                    InstalledOnStr = GetStringValueSafe(managementObj, "InstalledOn"),
                    ServicePackInEffect = GetStringValueSafe(managementObj, "ServicePackInEffect")
                };
                // Both derived fields are computed from strings already copied by the initializer,
                // so they must come after it.
                qfeObj.InstalledOn = ConvertWmiDate(qfeObj.InstalledOnStr);
                qfeObj.Kb = CorrectKb(qfeObj.HotFixId);
                results.Add(qfeObj);
            }

            return results;
        }

        private string GetStringValueSafe(System.Management.ManagementObject m, string key)
        {
            return GetValueSafe<string>(m, key);
        }

        private T GetValueSafe<T>(System.Management.ManagementObject m, string key)
        {
            try
            {
                // The indexer value is cast directly; an unknown property name or a value of
                // another type throws here and is handled below.
                return (T)m[key];
            }
            catch (Exception)
            {
                // Any failure gives null for strings, or the type's default for value types.
                return default(T);
            }
        }

        /// <summary>
        /// Method is used to preserve compatibility with WSUS KbId format
        /// </summary>
        /// <param name="kb">KBId from Windows API</param>
        /// <returns>Corrected value</returns>
        private string CorrectKb(string kb)
        {
            if (string.IsNullOrEmpty(kb))
            {
                _logger.Info($"QfeSearcher.CorrectKb => empty KB number [{kb}]");
                return null;
            }

            // Only an uppercase "SP" prefix is rejected here, unlike the case-insensitive KB check
            // below.
            if (kb.StartsWith("SP"))
            {
                _logger.Info($"QfeSearcher.CorrectKb => unsupported format of KB [{kb}]");
                return null;
            }

            var result = kb;
            if (kb.StartsWith("KB", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix is removed whatever its case, so "kb123" gives "123".
                result = kb.Substring(2);
            }

            // Everything from the first underscore on is cut, so "KB4012212_1" becomes "4012212".
            var indexOf = result.IndexOf("_", StringComparison.OrdinalIgnoreCase);
            if (indexOf != -1)
            {
                result = result.Substring(0, indexOf);
            }

            // Round-tripping through long drops leading zeros, so "KB00123" gives "123"; a
            // non-numeric remainder is logged as a warning and gives null.
            if (long.TryParse(result, out long kbNo))
            {
                return kbNo.ToString();
            }
            _logger.Warn($"QfeSearcher.CorrectKb => unexpected format of KB number [{kb}]");
            return null;
        }

        /// <summary>
        /// Format of wmi date is M/d/yyyy for example 9/20/2018.
        /// </summary>
        /// <param name="wmiDate">Date in wmi format.</param>
        /// <returns>Corrected value</returns>
        private DateTime? ConvertWmiDate(string wmiDate)
        {
            // Null and empty dates return null without logging.
            if (string.IsNullOrEmpty(wmiDate))
            {
                return null;
            }

            try
            {
                // for 10/3/2019
                // M/d/yyyy
                // for 10/13/2019
                // M/d/yyyy
                // for 2/15/2019
                // M/d/yyyy
                return DateTime.ParseExact(wmiDate, "M/d/yyyy", CultureInfo.InvariantCulture);
            }
            catch (Exception exDateExact)
            {
                // Any string that does not match M/d/yyyy throws in ParseExact; the error is
                // logged and InstalledOn stays null, but the update is still returned.
                _logger.Error($"QfeSearcher.ConvertWmiDate => convert date failed [{wmiDate}].", exDateExact);
                return null;
            }
        }
    }
}
