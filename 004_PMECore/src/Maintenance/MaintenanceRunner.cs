namespace PME.Core.Maintenance
{
    using System;
    using System.IO.Abstractions;
    using System.Linq;

    using MspPlatform.Contracts.Logging;

    using PME.Contracts.Common;
    using PME.Core.Logging;

    /// <summary>
    /// Main class of maintenance.
    /// </summary>
    public class MaintenanceRunner : IMaintenanceRunner
    {
        /// <summary>
        /// Used to fully qualify class name in log messages.
        /// </summary>
        private const string FullClassName = @"PME.Core.Maintenance.Maintenance";

        /// <summary>
        /// Logging instance
        /// </summary>
        private IMspLog _logger;
        /// <summary>
        /// Passed on to every DeleteOldFiles task.
        /// </summary>
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// Configuration provider for maintenance configuration file.
        /// </summary>
        private PmeMaintenanceConfigurationProvider _configurationProvider;

        /// <summary>
        /// Created lazily on first access.
        /// </summary>
        private PmeMaintenanceConfigurationProvider ConfigurationProvider
        {
            get
            {
                if (_configurationProvider == null)
                {
                    _configurationProvider = new PmeMaintenanceConfigurationProvider(_logger);
                }

                return _configurationProvider;
            }
        }

        /// <summary>
        /// The configuration used for this maintenance run.
        /// </summary>
        private MaintenanceConfiguration _configuration;

        /// <summary>
        /// Read once and cached. SaveLastMaintenanceTime writes back this same instance, so the
        /// task list is kept in the saved file.
        /// </summary>
        private MaintenanceConfiguration Configuration
        {
            get
            {
                if (_configuration == null)
                {
                    _configuration = ConfigurationProvider.ReadConfiguration();
                }

                return _configuration;
            }
        }

        #region ctor

        /// <summary>
        /// Constructor of Maintenance class
        /// </summary>
        public MaintenanceRunner(IMspLogT<MspLogTypePmeMaintenance> logger, IFileSystem fileSystem)
        {
            _logger = logger;
            _fileSystem = fileSystem;
        }

        #endregion ctor

        #region public methods

        /// <summary>
        /// Runs the maintenance tasks if the maintenance period has passed or a run is forced.
        /// </summary>
        /// <param name="forceRun">Indicates whether maintenance is run regardless of the maintenance period.</param>
        public void Execute(bool forceRun)
        {
            _logger.Debug($"Enter >>> {FullClassName}.Execute()");

            try
            {
                // The period is only read when the run is not forced.
                if (forceRun || IsTimeForMaintenance())
                {
                    _logger.Info("Starting maintenance...");

                    // If a task throws, the time below is not saved, so the next call retries the
                    // run. Per-file errors are caught inside the tasks and do not stop it.
                    ExecuteTasks();

                    // Save last maintenance time (now)
                    SaveLastMaintenanceTime(DateTime.Now);

                    _logger.Info("Maintenance finished.");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the caller never sees a maintenance
                // failure.
                _logger.Error("Error during maintenance: " + e.Message, e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.Execute()");
        }

        #endregion public methods

        /// <summary>
        /// Stores the given time as last maintenance time.
        /// </summary>
        private void SaveLastMaintenanceTime(DateTime lastMaintenanceTime)
        {
            this.Configuration.LastMaintenanceTime = lastMaintenanceTime;

            ConfigurationProvider.SaveConfiguration(this.Configuration);
        }

        /// <summary>
        /// Determines whether it's time for maintenance by comparing the current time with the last maintenance run: More than <see cref="MaintenanceConfiguration.MaintenancePeriodInHours"/> passed?
        /// </summary>
        /// <returns>True if maintenance should be run now</returns>
        private bool IsTimeForMaintenance()
        {
            // Measured against local time. The default MinValue gives a very large number of
            // hours.
            var hours = DateTime.Now.Subtract(this.Configuration.LastMaintenanceTime).TotalHours;
            _logger.Debug($"Last maintenance was run {hours:0.0} hours ago, maintenance period is {this.Configuration.MaintenancePeriodInHours} hours.");

            // A strict comparison: exactly one period since the last run does not trigger
            // maintenance.
            return hours > this.Configuration.MaintenancePeriodInHours;
        }

        /// <summary>
        /// Executes all maintenance tasks.
        /// </summary>
        private void ExecuteTasks()
        {
            // Deferred query. The tasks are built one at a time as the loop runs, and they run in
            // configuration order.
            var deleteOldFilesInstances = Configuration.DeleteOldFilesConfigurations.Select(cfg => new DeleteOldFiles(cfg, _logger, _fileSystem));

            foreach (var deleteOldFiles in deleteOldFilesInstances)
            {
                deleteOldFiles.Execute();
            }
        }
    }
}
