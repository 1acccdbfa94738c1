/*
 * Holds one detected .NET Framework installation: registry key name, parsed version, service pack,
 * install flag and a short common name that update titles are matched against.
 */
using System;

namespace PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider
{
    public class DotNetRegistry
    {
        public DotNetRegistry() { }

        public DotNetRegistry(string keyName, string version, string sp, string installed)
        {
            KeyName = keyName;
            // new Version throws on a string it cannot parse, such as an empty one, so callers
            // must pass a dotted version.
            Version = new Version(version);
            Sp = sp;
            // Only the exact string "1" counts as installed; "0", empty or null all give false.
            Installed = installed == "1";
            BuildCommonName();
        }


        public DotNetRegistry(string keyName, string version, string sp, string installed, string commonName)
        {
            KeyName = keyName;
            Version = new Version(version);
            Sp = sp;
            Installed = installed == "1";
            // This overload stores the given common name instead of deriving it from version and
            // service pack.
            CommonName = commonName;
        }


        private void BuildCommonName()
        {
            if (Version != null)
            {
                Version version;
                // Keeps major and minor and appends the service pack only when nonzero: version
                // 3.5.30729 with Sp "1" gives "3.5.1", and with Sp "0" gives "3.5"; int.Parse
                // throws on a non-numeric Sp.
                var spNumber = !string.IsNullOrEmpty(Sp) ? int.Parse(Sp) : 0;
                version = spNumber != 0 ? new Version(Version.Major, Version.Minor, spNumber) : new Version(Version.Major, Version.Minor);
                CommonName = version.ToString();
            } else if (!string.IsNullOrEmpty(KeyName))
            {
                CommonName = KeyName.StartsWith("v") ? KeyName.Substring(1) : KeyName;
            }
        }


        public string KeyName { get; set; }
        public Version Version { get; set; }
        public string Sp { get; set; }
        public bool Installed { get; set; }
        public string Profile { get; set; }
        public string CommonName { get; set; }


        public override string ToString()
        {
            return CommonName;
        }
    }
}
