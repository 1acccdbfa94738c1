using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using MspPlatform.Logging;
using PME.ActionManager.ActionHandlers;
using PME.ActionManager.ActionHandlers.FileBasedInstallerActionHandler;
using PME.Contracts.ActionManager;
using PME.Core.Logging;
using PME.Core.ProcessWrapper;
using Xunit;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.Tests.ActionManager
{
    /// <summary>
    /// Exit codes of installers, through ExeFileInstaller (an ExternalProcessAction that runs the
    /// file it is given) on scripts the tests write in their own folder.
    /// </summary>
    public class ExternalProcessActionTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "PME.ExternalProcessActionTests." + Guid.NewGuid().ToString("N"));

        public ExternalProcessActionTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private Action Install(string script, DateTime? killTime = null)
        {
            var file = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", $"+x \"{file}\"").WaitForExit();
            var action = new Action { Guid = "a1", ActionType = ActionType.FILE };
            new ExeFileInstaller(new MspLogT<MspLogTypePmeActionManager>()).Install(action, file, killTime);
            return action;
        }

        [Fact]
        public void RunExternalProcess_SetsTheErrorFromTheExitCode_OrFromTheTimeout()
        {
            var success = Install("exit 0");
            Assert.Null(success.Error);
            Assert.False(success.RebootRequired);

            // A known msiexec code gives its description, and this one asks for a fresh download.
            var invalidData = Install("exit 13");
            Assert.Equal("ERROR_INVALID_DATA The data is invalid.", invalidData.Error);
            Assert.True(invalidData.RecacheFiles);

            Assert.Equal("Process exited with code 9", Install("exit 9").Error);
            Assert.Equal("disk full", Install("echo 'disk full' >&2; exit 7").Error?.Trim());

            // Less than a minute left gives a wait of 0 minutes.
            Assert.Equal("Failed, process reached its timeout [0]", Install("sleep 2", DateTime.Now.AddSeconds(30)).Error);
            // So does a kill time already passed.
            Assert.Equal("Failed, process reached its timeout [0]", Install("sleep 2", DateTime.Now.AddMinutes(-5)).Error);
        }

        /// <summary>
        /// Exit codes are 8 bits on Linux, so the reboot code comes from a process wrapper that
        /// reports it, put in the installer's ProcessWrapper field.
        /// </summary>
        [Fact]
        public void RunExternalProcess_TakesTheRebootCodeAsSuccessThatNeedsARestart()
        {
            var installer = new ExeFileInstaller(new MspLogT<MspLogTypePmeActionManager>());
            typeof(ExternalProcessAction).GetField("ProcessWrapper", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(installer, new ExitedProcess(3010));
            var action = new Action { Guid = "a1", ActionType = ActionType.FILE };

            installer.Install(action, "setup.exe", null);

            Assert.Null(action.Error);
            Assert.True(action.RebootRequired);
            Assert.Contains(action.Messages, m => m.StartsWith("ERROR_SUCCESS_REBOOT_REQUIRED"));
        }

        private sealed class ExitedProcess : IProcessWrapper
        {
            public ExitedProcess(int exitCode)
            {
                ExitCode = exitCode;
            }

            public int ExitCode { get; }

            public string StandardError => string.Empty;

            public string StandardOutput => string.Empty;

            public IProcessWrapper StartProcess(ProcessStartInfo psInfo) => this;

            public bool WaitForExit(int miliseconds) => true;
        }
    }
}
