/*
 * Starts an external process described by a subclass's ProcessStartInfo, waits for it within a
 * limit derived from the kill time, and records the outcome on the action. Exit code 0 leaves the
 * action unchanged. Other codes are looked up through MsiExecErrorCodeHelper, and unknown ones
 * fall back to the standard error text or a generic message. A failed start or a timeout sets
 * Error and returns without parsing.
 */
using MspPlatform.Contracts.Logging;
using PME.Core;
using PME.Core.ErrorHandler;
using PME.Core.ProcessWrapper;
using System;
using System.Diagnostics;

namespace PME.ActionManager.ActionHandlers
{
    public abstract class ExternalProcessAction
    {
        protected IMspLog Logger;
        protected string ClassName;

        protected ExternalProcessAction(IMspLog logger)
        {
            ClassName = GetType().Name;
            Logger = logger;
        }

        protected abstract ProcessStartInfo GetProcessStartInfo(Contracts.ActionManager.Action action);

        /// <summary>
        /// Internal, so code in the same assembly can substitute another IProcessWrapper; each
        /// instance starts with a new ProcessWrapper.
        /// </summary>
        internal IProcessWrapper ProcessWrapper = new ProcessWrapper();


        protected virtual void RunExternalProcess(Contracts.ActionManager.Action action, DateTime? killTime = null, bool revealProcessName = true)
        {
            var processStartInfo = GetProcessStartInfo(action);
            // Standard error is redirected so ParseResult can read it, and redirection requires
            // UseShellExecute to be false.
            processStartInfo.RedirectStandardError = true;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            var timeoutInMinutes = ComputeTimeoutInMinutes(killTime);
            // When revealProcessName is false, the file name and arguments are kept out of both
            // the log and the action messages.
            var startingProcessMessage =
                revealProcessName ?
                    $"Starting process: '{processStartInfo.FileName}' with arguments: '{processStartInfo.Arguments}'. Time limit: {killTime:yyyy-MM-dd HH:mm}" :
                    $"Starting process (time limit: {killTime:yyyy-MM-dd HH:mm})...";
            Logger.Debug(startingProcessMessage);
            action.Messages.Add(startingProcessMessage);
            var process = ProcessWrapper.StartProcess(processStartInfo);
            if (process == null)
            {
                const string error = "Couldn't start process, null is returned.";
                Logger.Error(error);
                action.Error = error;
                return;
            }

            // Minutes are converted to milliseconds; the 1440 cap gives 86,400,000, which fits in
            // an int. A limit of 0 does not wait, so a process still running counts as timed out.
            if (!process.WaitForExit(timeoutInMinutes * 1000 * 60))
            {
                action.Error = string.Format("Failed, process reached its timeout [{0}]", timeoutInMinutes);
                return;
            }
            ParseResult(action, process);
        }

        /// <summary>
        /// A kill time two days away still yields 1440, and no kill time yields 60, whereas a past
        /// one yields 0.
        /// </summary>
        protected int ComputeTimeoutInMinutes(DateTime? killTime)
        {
            if (killTime.HasValue)
            {
                // A kill time already passed leaves no time at all.
                var timeLeftToFinalKill = Math.Min(Math.Max(killTime.Value.Subtract(DateTime.Now).TotalMinutes, 0), 1440);
                return (int)timeLeftToFinalKill;
            }
            return 60;
        }

        private void ParseResult(Contracts.ActionManager.Action action, IProcessWrapper process)
        {
            Logger.Trace(string.Format("{0}.ParseResult => {1} action for [{2}] finished with ExitCode = '{3}'",
                ClassName, action.ActionType, action.Guid, process.ExitCode));
            if (process.ExitCode == 0)
            {
                return;
            }
            // Null means the helper has no entry for this exit code.
            var msiErrorCodeInfo = MsiExecErrorCodeHelper.GetMsiErrorCodeInfo(process.ExitCode);
            if (msiErrorCodeInfo == null)
            {
                // The stream can be read to its end only once.
                var standardError = process.StandardError;
                action.Error = string.IsNullOrEmpty(standardError)
                    ? string.Format("Process exited with code {0}", process.ExitCode)
                    : standardError;
                return;
            }
            // Reboot codes count as success: RebootRequired is set and the description goes to
            // Messages rather than Error.
            if (msiErrorCodeInfo.Reboot)
            {
                action.RebootRequired = msiErrorCodeInfo.Reboot;
                action.Messages.Add(msiErrorCodeInfo.Description);
            }
            else
            {
                action.Error = msiErrorCodeInfo.Description;
            }
            // Copied in both branches; ActionCleanUp reads RecacheFiles to decide whether to
            // delete the files and resubmit them.
            action.RecacheFiles = msiErrorCodeInfo.Recache;
        }
    }
}
