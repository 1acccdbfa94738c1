/*
 * Keeps a persisted record of install attempts per prerequisite GUID so that prerequisites that
 * already installed, or that failed too often, are not retried. WritePersistenceObject reads the
 * whole store, updates or appends the record for the GUID and saves everything back.
 * CheckPreviousInstallationAttempts reads the same store to decide whether to skip an install.
 * GetPersistenceObjects returns the stored records and turns read errors into an empty sequence.
 * Each call reads the store again, so a record written by one call is seen by the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MspPlatform.Contracts.Logging;
using PME.Core.PatchPrerequisites.Objects;
using PME.Core.Logging;
using PME.Core.PersistenceProviders;

namespace PME.Core.PatchPrerequisites
{
    public class PatchPrerequisitePersistenceWrapper : IPatchPrerequisitePersistenceWrapper
    {
        #region Private

        private readonly IMspLog _logger;
        private const string ClassName = "PatchPrerequisitePersistenceWrapper";

        /// <summary>
        /// Created in the constructor with the same logger; the stored object wraps the Objects
        /// list that every method reads.
        /// </summary>
        private readonly PersistenceProvider<PatchPrerequisitePersistenceObjects>
                    persistenceProvider;

        #endregion

        #region Constants

        /// <summary>
        /// With 2, a prerequisite whose stored record shows two failed attempts is skipped by
        /// CheckPreviousInstallationAttempts.
        /// </summary>
        private const int MAX_PATCH_PREREQUISITES_INSTALL_ATTEMPTS = 2;

        #endregion
        
        #region Contructor

        public PatchPrerequisitePersistenceWrapper(
            
            IMspLogT<MspLogTypePmeQueryManager> logger
            )
        {
            _logger = logger;
            persistenceProvider = new PersistenceProvider<PatchPrerequisitePersistenceObjects>(_logger);
        }

        #endregion

        #region IPatchPrequisitePersistenceWrapper

        /// <summary>
        /// Creates a record in the PatchPrerequisite persistence object
        /// </summary>
        public void WritePersistenceObject(PatchPrerequisite patchPrerequisite, bool success)
        {
            // Rejected before the store is read or written, so nothing is saved for a prerequisite
            // without a GUID.
            if (patchPrerequisite.GUID == null)
            {
                throw new ArgumentNullException("PatchPrerequisite GUID is null");
            }

            _logger.DebugFormat("PatchPrerequisitePersistenceWrapper: WritePersistenceObject. Guid: {0}, title: {1}", patchPrerequisite.GUID, patchPrerequisite.Title);

            // The whole collection is loaded, changed in memory and written back at the end, so
            // the save below is what makes any change last.
            var persistenceObjects = persistenceProvider.ReadConfiguration();

            var alreadyWritten = false;
            foreach (var obj in persistenceObjects.Objects)
            {
                // String == compares ordinally and case-sensitively, and only the first matching
                // record is updated.
                if (obj.GUID == patchPrerequisite.GUID)
                {
                    // Attempts are counted whether the install succeeded or not: two failed calls
                    // leave 2, which reaches the retry cap.
                    obj.InstallAttempts = obj.InstallAttempts + 1;
                    obj.Installed = success;
                    // Local time at minute precision, formatted with the invariant culture so the
                    // stored text does not depend on machine settings.
                    obj.ScanDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                    alreadyWritten = true;
                    break;
                }
            }

            if (!alreadyWritten)
            {
                var newObject = new PatchPrerequisitePersistenceObject();
                newObject.GUID = patchPrerequisite.GUID;
                newObject.Installed = success;
                newObject.InstallAttempts = newObject.InstallAttempts + 1;
                newObject.ScanDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                persistenceObjects.Objects.Add(newObject);
            }

            // Without this save, the updated or appended record would be lost when the method
            // returns.
            persistenceProvider.SaveConfiguration(persistenceObjects);
        }

        /// <summary>
        /// Checks if patchPrerequisite can be installed
        /// </summary>
        /// <param name="patchPrerequisite"></param>
        /// <returns>Returns true if patchPrerequisite was already installed or if maximum installation attempts were reached</returns>
        public bool CheckPreviousInstallationAttempts(PatchPrerequisite patchPrerequisite)
        {
            // True from this method means "skip the install". A missing store means no attempt was
            // ever saved, so the install may go ahead.
            if (!persistenceProvider.StoreExists())
            {
                // No installation attempt was made before, we can install the patch
                return false;
            }

            var persistenceObjects = persistenceProvider.ReadConfiguration();
            PatchPrerequisitePersistenceObject matchingObject = null;

            foreach (var persistedObject in persistenceObjects.Objects)
            {
                if (persistedObject.GUID == patchPrerequisite.GUID)
                {
                    // Same Guid
                    matchingObject = persistedObject;
                    break;
                }
            }

            if (matchingObject == null)
            {
                _logger.DebugFormat("PatchPrerequisitePersistenceWrapper: Previous installation was not found in persistence file. Guid: {0}, title: {1}", patchPrerequisite.GUID, patchPrerequisite.Title);
                // No installation attempt was found
                return false;
            }

            // A successful install returns true whatever the attempt count. Otherwise, 1 failed
            // attempt returns false and retries, while 2 failed attempts reach the cap and return
            // true.
            var success = matchingObject.Installed;
            var attempts = matchingObject.InstallAttempts;

            _logger.DebugFormat("PatchPrerequisitePersistenceWrapper: Previous installation found in persistence file. Guid: {0}, title: {1}, attempts: {2}, success: {3}", patchPrerequisite.GUID, patchPrerequisite.Title, attempts, success);

            if (success)
            {
                // We have already installed this patch no need to install it again
                return true;
            }
            else
            {
                // Guard against infinite loop on reboot when the patch fails after each installation.
                if (attempts >= MAX_PATCH_PREREQUISITES_INSTALL_ATTEMPTS)
                {
                    _logger.DebugFormat("    -> PatchPrerequisitePersistenceWrapper: Max install attempt reached for guid: {0}, title: {1}, succes: false", patchPrerequisite.GUID, patchPrerequisite.Title);
                    return true;
                }
            }

            // Reached only for a failed record whose attempt count is still under the cap.
            return false;
        }

        /// <summary>
        /// Retrieves the Installation Persistence objects
        /// </summary>
        /// <returns></returns>
        public IEnumerable<PatchPrerequisitePersistenceObject> GetPersistenceObjects()
        {
            PatchPrerequisitePersistenceObjects persistenceObjects;
            try
            {

                persistenceObjects = persistenceProvider.ReadConfiguration();
                // A null configuration gives an empty sequence; otherwise the stored list itself
                // is returned, not a copy made here.
                return persistenceObjects != null ? persistenceObjects.Objects : Enumerable.Empty<PatchPrerequisitePersistenceObject>();

            }
            catch (Exception e)
            {
                // Read errors are logged and swallowed, so callers can always enumerate the
                // result.
                _logger.Error($"{ClassName}.GetPersistenceObjects => error: reading persistence objects", e);
                // empty sequence
                return Enumerable.Empty<PatchPrerequisitePersistenceObject>();
            }
        }
        #endregion
    }
}
