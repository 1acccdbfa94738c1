/*
 * Checks whether the current Windows user is denied full control on a folder by reading that
 * folder's access control list. The folder is reached through an `IFileSystem`, which the
 * parameterless constructor sets to the real file system; another can be passed in. The logger is
 * always created internally. Any failure while reading the list or the identity makes the check
 * report no access.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Security.AccessControl;
using System.Security.Principal;
using PME.Core.Logging;
using MspPlatform.Contracts.Logging;
using MspPlatform.Logging;

namespace PME.QueryManager.Utilities
{
    class FileSystemUtil
    {
        private readonly IFileSystem _fileSystem;
        protected readonly IMspLog _logger;
        
        public FileSystemUtil()
            : this(new FileSystem())
        {
        }

        public FileSystemUtil(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
            _logger = new MspLogT<MspLogTypePmeQueryManager>();
        }

        private DirectorySecurity GetDirectorySecurityObjectUsingFolderPath(string folderPath)
        {
            // Reads the folder's ACL through the injected file system abstraction, not directly
            // through `System.IO`.
            return _fileSystem.DirectoryInfo.FromDirectoryName(folderPath).GetAccessControl();
        }

        /// <summary>
        /// Check if the current user has access rights for the specified folder 
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns>True if the user has access rights, otherwise false</returns>
        public bool UserHasAccessRights(string folderPath)
        {
            try
            {
                DirectorySecurity ds = GetDirectorySecurityObjectUsingFolderPath(folderPath);
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                // Includes both explicit and inherited rules. Identities come back as
                // `SecurityIdentifier`, so they can be compared with the user's SID string below.
                AuthorizationRuleCollection acl = ds.GetAccessRules(true, true, typeof(SecurityIdentifier));

                _logger.Trace("Current user: " + currentUser.Name + ". Checking user access rights on " + folderPath + " folder...");

                foreach (FileSystemAccessRule ar in acl)
                {
                    // Only a `Deny` rule whose rights equal exactly `FullControl` and whose SID is
                    // the user's own SID counts. Deny rules for groups, or for narrower rights
                    // such as `Write` alone, fall through to true.
                    if (ar.FileSystemRights == FileSystemRights.FullControl && ar.AccessControlType == AccessControlType.Deny
                        && ar.IdentityReference.Value.Equals(currentUser.User.Value))
                    {
                        _logger.Error(currentUser.Name + " has not access rights for the specified folder!");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing folder or no right to read its security
                // settings, is logged and reported as no access.
                _logger.Error("UserHasAccessRights has failed for user with exception: " + ex.Message, ex);
                return false;
            }
        }
    }
}
