using System;
using System.Text.RegularExpressions;
using MspPlatform.Contracts.Common;
using PME.ActionManager.Utils;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Decrypts the ESD file with the key of the release named in the action's title.
    /// </summary>
    public class DecryptEsd : IFeatureUpdateStep
    {
        private readonly EsdDecryptor _esdDecryptor;

        public Action Action { get; set; }

        public FeatureUpdateWorkflowContext Context { get; set; }

        public DecryptEsd(EsdDecryptor esdDecryptor)
        {
            _esdDecryptor = esdDecryptor;
        }

        public void Execute(DateTime? killTime)
        {
            // The release id follows "version " in the title, e.g. "21H2" in "..., version 21H2".
            var regex = new Regex(WindowsReleaseId.BuildRegexPattern("(?<=version )RELEASE_ID_PATTERN", "RELEASE_ID_PATTERN"));
            _esdDecryptor.Decrypt(Context.EsdFile, regex.Match(Action.Title ?? string.Empty).Value);
        }

        /// <summary>
        /// Nothing to undo: the handler deletes the ESD file after every attempt.
        /// </summary>
        public void CleanUp()
        {
        }
    }
}
