/*
 * Keeps a one-file marker that a feature update installation is running, so two installations are
 * not started close together. CheckAndSetFlag reads the XML flag and writes a new one with the
 * given id and the current local time unless a flag younger than 30 minutes exists. ClearFlag
 * deletes the file, either right away or only after a given number of hours. Both public methods
 * take the same static lock, so callers in one process see the check and the write as one step.
 * Read and write errors are logged rather than thrown, and an unreadable file counts as no flag.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace PME.Core.FeatureUpdateUtils
{
    /// <summary>
    /// Serialized form of the flag; DateTimeLocal holds DateTime.Now at write time, so every age
    /// check is measured in local clock time.
    /// </summary>
    public class FeatureUpdateInstallationFlag
    {
        public string FeatureUpdateId { get; set; }
        public DateTime DateTimeLocal { get; set; }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild this type in ReadFlag.
        /// </summary>
        public FeatureUpdateInstallationFlag()
        { }
    }

    public class FeatureUpdateInstallationFlagProvider : IFeatureUpdateInstallationFlagProvider
    {
        /// <summary>
        /// Static, so every provider instance in the process shares it and CheckAndSetFlag and
        /// ClearFlag never interleave.
        /// </summary>
        private static readonly object _lockObj = new object();

        private readonly MspPlatform.Contracts.Logging.IMspLog _logger;

        private static readonly string FileDir = Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir);
        private static readonly string FilePath = Path.Combine(FileDir, "FeatureUpdateInstallationFlag.xml");

        public FeatureUpdateInstallationFlagProvider(MspPlatform.Contracts.Logging.IMspLog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns true only when this call wrote the flag; false means a flag under 30 minutes old
        /// is present. Example: with a flag written at 10:00, a call at 10:20 returns false, and a
        /// call at 10:31 overwrites the flag and returns true.
        /// </summary>
        public bool CheckAndSetFlag(string guid)
        {
            lock (_lockObj)
            {
                if (FlagExists())
                {
                    return false;
                }

                SetFlag(guid);
                return true;
            }
        }

        /// <summary>
        /// Without timeoutHour the file is deleted whenever it exists. With timeoutHour it is kept
        /// until the stored time plus that many hours has passed: a flag from 10:00 with
        /// timeoutHour 2 is kept at 11:30 and deleted from 12:00 on. Any failure is logged and
        /// swallowed.
        /// </summary>
        public void ClearFlag(int? timeoutHour = null)
        {
            lock (_lockObj)
            {
                try
                {
                    if (!File.Exists(FilePath))
                    {
                        _logger.DebugFormat("FeatureUpdateInstallationFlagProvider.ClearFlag => file [{0}] doesn't exist, nothing to delete", FilePath);
                        return;
                    }

                    if (timeoutHour != null)
                    {
                        var flag = ReadFlag();
                        var timeout = flag.DateTimeLocal.AddHours((double)timeoutHour);
                        if (DateTime.Now < timeout)
                        {
                            _logger.DebugFormat("FeatureUpdateInstallationFlagProvider.ClearFlag => timeout not reached ({0}), do not delete file", timeout);
                            return;
                        }
                    }

                    File.Delete(FilePath);
                    _logger.TraceFormat("FeatureUpdateInstallationFlagProvider.ClearFlag => deleted file [{0}]", FilePath);
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("FeatureUpdateInstallationFlagProvider.ClearFlag => couldn't delete file [{0}]. {1}", FilePath, ex.ToString());
                }
            }
        }

        private bool FlagExists()
        {
            // Minutes after which a flag counts as stale and may be overwritten by
            // CheckAndSetFlag.
            var timeout = 30;

            var flag = ReadFlag();
            // A missing or unreadable file gives null, which counts as no installation in
            // progress.
            if (flag != null)
            {
                if (DateTime.Now < flag.DateTimeLocal.AddMinutes(timeout))
                {
                    _logger.TraceFormat("FeatureUpdateInstallationFlagProvider.FlagExists => Feature Update installation is in progress. Id: [{0}], timestamp: {1}", flag.FeatureUpdateId, flag.DateTimeLocal);
                    return true;
                }
            }
            return false;
        }

        private void SetFlag(string guid)
        {
            try
            {
                // A failure to create the directory is only logged; the write below then fails as
                // well and is logged in its own catch.
                if (!Directory.Exists(FileDir))
                {
                    _logger.DebugFormat("FeatureUpdateInstallationFlagProvider.SetFlag => create directory [{0}]", FileDir);
                    Directory.CreateDirectory(FileDir);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("FeatureUpdateInstallationFlagProvider.SetFlag => Could not create directory " + FileDir, ex);
            }

            try
            {
                // File.Create truncates an existing file, so a stale flag is replaced rather than
                // appended to.
                using (var fileStream = File.Create(FilePath))
                {
                    var data = new FeatureUpdateInstallationFlag();
                    data.FeatureUpdateId = guid;
                    data.DateTimeLocal = DateTime.Now;

                    var serializer = new XmlSerializer(typeof(FeatureUpdateInstallationFlag));

                    serializer.Serialize(fileStream, data);
                    fileStream.Close();

                    _logger.TraceFormat("FeatureUpdateInstallationFlagProvider.SetFlag => successfully set flag for Feature Update [{0}]. Timestamp: {1}", data.FeatureUpdateId, data.DateTimeLocal);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("FeatureUpdateInstallationFlagProvider.SetFlag => Could not write file " + FilePath, ex);
            }
        }

        private FeatureUpdateInstallationFlag ReadFlag()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }

                // The whole file is read before parsing; any IO or XML error lands in the catch
                // and yields null.
                var fileContent = File.ReadAllText(FilePath);
                using (var reader = new StringReader(fileContent))
                {
                    var serializer = new XmlSerializer(typeof(FeatureUpdateInstallationFlag));
                    return serializer.Deserialize(reader) as FeatureUpdateInstallationFlag;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("FeatureUpdateInstallationFlagProvider.ReadFlag => Could not read file " + FilePath, ex);
                return null;
            }
        }
    }
}
