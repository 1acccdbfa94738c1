/*
 * A mutable record for one installed update, holding the KB key, name, install date, release type,
 * URL, origin and CBS state. It supplies fixed values for the remaining catalog fields. Its
 * validity checks decide whether the provider keeps a row. AutoCorrectKb repairs a bad key by
 * searching the key and then the name for KB or SP followed by digits.
 */
using System;
using PME.Core;

namespace PME.QueryManager.DataProviders.RegistryDataProvider
{
    public class RegistryMetadataRow
    {
        public string KbWithPrefix { get; set; }

        /// <summary>
        /// Strips a leading KB case-insensitively: KB1234567 gives 1234567, while SP2 is returned
        /// unchanged.
        /// </summary>
        public string Kb
        {
            get
            {
                string kb = KbWithPrefix;

                if (!string.IsNullOrEmpty(kb) && kb.StartsWith("KB", StringComparison.InvariantCultureIgnoreCase))
                {
                    kb = kb.Substring("KB".Length);
                }

                return kb;
            }
        }

        public string Name { get; set; }
        public DateTime? InstalledOn { get; set; }
        public string ReleaseType { get; set; }
        /// <summary>
        /// -1 stays for rows from non-CBS sources and for values that failed to convert.
        /// </summary>
        public int CurrentState { get; set; } = -1;
        public int Visibility { get; set; } = -1;
        public bool WaitingForReboot { get; set; }
        public string Url { get; set; }
        public string Origin { get; set; }

        /// <summary>
        /// These members return constants and are the same for every row.
        /// </summary>
        public string BulletinId => string.Empty;
        public string FileUrl => string.Empty;
        public string Guid => string.Empty;
        public bool IsDeployable => false;
        public bool IsInstalled => true;
        public bool IsUninstallable => false;
        public string Product => string.Empty;
        public string Severity => string.Empty;
        public string Vendor => "Microsoft";
        /// <summary>
        /// Looks up the category by the release type text.
        /// </summary>
        public System.Guid? UpdateCategoryGuid => WindowsUpdateCategory.GetByDisplayName(ReleaseType)?.Guid;

        public bool IsValidName()
        {
            return !string.IsNullOrEmpty(Name);
        }

        /// <summary>
        /// Valid means a KB or SP prefix followed by text that Convert.ToInt32 accepts: KB1234567
        /// passes, while "KB" alone or a number past Int32 range throws and gives false.
        /// </summary>
        public bool IsValidKb()
        {
            if (KbWithPrefix == null)
            {
                return false;
            }

            if (KbWithPrefix.Length < 2)
            {
                return false;
            }

            string prefix = KbWithPrefix.Substring(0, 2);
            if (!string.Equals(prefix, "KB", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(prefix, "SP", StringComparison.OrdinalIgnoreCase)
                )
            {
                return false;
            }

            string kbInt = KbWithPrefix.Substring(2);
            try
            {
                Convert.ToInt32(kbInt);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public void AutoCorrectKb()
        {
            if (IsValidKb())
            {
                return;
            }

            // CorrectKb overwrites KbWithPrefix even when it fails, so the original value is saved
            // first and restored if neither source yields a valid key.
            string rollback = KbWithPrefix;
            bool corrected = CorrectKb(rollback);
            if (!corrected)
            {
                corrected = CorrectKb(Name);
            }
            if (!corrected)
            {
                KbWithPrefix = rollback;
            }
        }

        private bool CorrectKb(string str)
        {
            if(CorrectKbForKb(str))
            {
                return true;
            }
            return CorrectKbForSp(str);
        }

        /// <summary>
        /// Tries a nine-character and then an eight-character cut, that is KB with seven or six
        /// digits. For example "KB123456x" fails at nine characters and succeeds as KB123456.
        /// </summary>
        private bool CorrectKbForKb(string str)
        {
            if (str == null)
            {
                return false;
            }

            int kbIndex = str.IndexOf("KB", StringComparison.OrdinalIgnoreCase);
            if (kbIndex == -1)
            {
                return false;
            }

            string kb = str.Substring(kbIndex);
            if (kb.Length >= 9)
            {
                KbWithPrefix = kb.Substring(0, 9);
                if(IsValidKb())
                {
                    return true;
                }
            }

            if (kb.Length >= 8)
            {
                KbWithPrefix = kb.Substring(0, 8);
                if (IsValidKb())
                {
                    return true;
                }
            }

            return false;
        }

        private bool CorrectKbForSp(string str)
        {
            if (str == null)
            {
                return false;
            }

            // Example: a name ending "(SP3)" gives "SP3)", and cutting the last character leaves
            // SP3, which is valid.
            int kbIndex = str.IndexOf("SP", StringComparison.OrdinalIgnoreCase);
            if (kbIndex == -1)
            {
                return false;
            }

            string kb = str.Substring(kbIndex);
            // Cuts only the final character; the result must be a valid KB, so an "sp" inside an
            // ordinary word does not count.
            KbWithPrefix = kb.Substring(0, kb.Length - 1);
            return IsValidKb();
        }
    }
}
