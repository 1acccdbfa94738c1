using System;
using System.Collections.Generic;
using System.Threading;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionDelegator;
using PME.Core.Logging;

namespace PME.ActionManager
{
    /// <summary>
    /// Runs remediation actions through the action delegator. The list of running actions is
    /// static, so every Program instance sees them all and StopAllActions cancels every one.
    /// </summary>
    public class Program : IProgram
    {
        private static readonly Object ActionsInProgressLock = new Object();
        /// <summary>
        /// Holds the token source of every StartActions run still going, so StopAllActions can
        /// cancel them all.
        /// </summary>
        private static IList<CancellationTokenSource> ActionsInProgress { get; } = new List<CancellationTokenSource>();
        private readonly IMspLog _logger;
        private readonly IActionDelegator _actionDelegator;
        private const string FullClassName = "PME.ActionManager.Program";

        public Program(IMspLogT<MspLogTypePmeActionManager> logger, IActionDelegator actionDelegator)
        {
            _logger = logger;
            _actionDelegator = actionDelegator;
        }

        /// <summary>
        /// Runs the actions and returns them with their results; a stopped run returns its
        /// actions marked as canceled by the delegator.
        /// </summary>
        public StartActionsResult StartActions(StartActionsParameters parameters)
        {
            _logger.Debug($"Enter >>> {FullClassName}.StartActions()");

            var actionInProgress = new CancellationTokenSource();

            // Registered before running so a StopAllActions call can cancel it.
            lock (ActionsInProgressLock)
            {
                ActionsInProgress.Add(actionInProgress);
            }

            try
            {
                _actionDelegator.Execute(actionInProgress.Token, parameters);
            }
            finally
            {
                // Disposed under the list lock so StopAllActions never cancels a disposed token
                // source.
                lock (ActionsInProgressLock)
                {
                    ActionsInProgress.Remove(actionInProgress);
                    actionInProgress.Dispose();
                }
            }

            _logger.Debug($"Exit  <<< {FullClassName}.StartActions()");
            return new StartActionsResult { Actions = parameters.Actions };
        }

        public StopAllActionsResult StopAllActions()
        {
            _logger.Debug($"Enter >>> {FullClassName}.StopAllActions()");

            lock (ActionsInProgressLock)
            {
                foreach (var actionInProgress in ActionsInProgress)
                {
                    actionInProgress.Cancel();
                }
            }

            _logger.Debug($"Exit  <<< {FullClassName}.StopAllActions()");

            return new StopAllActionsResult();
        }
    }
}
