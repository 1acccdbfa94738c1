/*
 * Stores Action objects as separate XML files under Constants.ActionResultsLocation and reads them
 * back one at a time. The file name comes from the action's Guid and ActionType, so saving the
 * same pair again overwrites the earlier file. Saving and loading share one static lock across
 * every instance, so a load through this class never overlaps a save. Errors are logged, not
 * thrown: a save skips the failing action and goes on, and a load returns null.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.Core.ActionPersistanceProvider
{
    public class ActionPersistenceProvider : IActionPersistenceProvider
    {
        private const string ClassName = "ActionPersistanceProvider";
        /// <summary>
        /// Static, so all provider instances go through the same lock, not only calls on one
        /// object.
        /// </summary>
        private static readonly object _lockObject = new object();

        protected readonly IMspLog _logger;

        public ActionPersistenceProvider(IMspLog logger)
        {
            _logger = logger;
        }

        public void SaveActions(IEnumerable<Action> actions)
        {
            try
            {
                _logger.Debug("ActionPersistanceProvider.SaveActions => obtaining lock");
                lock (_lockObject)
                {
                    try
                    {
                        var dir = new DirectoryInfo(Constants.ActionResultsLocation);
                        if (!dir.Exists)
                        {
                            dir.Create();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"ActionPersistanceProvider.SaveActions => error in creating directory [{Constants.ActionResultsLocation}]", e);
                        // If the directory cannot be created, the method returns before writing
                        // any action.
                        return;
                    }

                    int numSaved = 0;
                    var serializer = new XmlSerializer(typeof(Action));
                    foreach (var action in actions)
                    {
                        try
                        {
                            // An action with a null or empty Guid has no file name, so it is
                            // skipped before ResolvePath would use it.
                            if (string.IsNullOrEmpty(action.Guid))
                            {
                                _logger.Debug($"{ClassName}.SaveActions => empty guid, skipping action. ActionType: [{action.ActionType}], Title: [{action.Title}]");
                                continue;
                            }
                            if (action.IsSkippedInstallation)
                            {
                                _logger.Trace($"{ClassName}.SaveActions => Installation was skipped, not saving action result: [{action.ActionType}], " +
                                              $"Title: [{action.Title}], Id: [{action.Guid}]");
                                continue;
                            }

                            // FileMode.Create truncates an existing file, so the latest save for a
                            // Guid and ActionType pair wins.
                            using (var fs = new FileStream(ResolvePath(action.Guid, action.ActionType), FileMode.Create))
                            {
                                serializer.Serialize(fs, action);
                            }
                            // Counted only after serialization succeeds; a failure goes to the
                            // catch below and later actions are still saved.
                            numSaved++;
                        }
                        catch (Exception e)
                        {
                            _logger.Error($"ActionPersistanceProvider.SaveActions => error in saving action [{action.Guid}]: {e.Message}", e);
                        }
                    }

                    _logger.Debug($"{ClassName}.SaveActions => saved {numSaved} files.");
                }
            }
            catch (Exception e)
            {
                // Catches a null actions sequence or an exception while enumerating it, which ends
                // the whole save.
                _logger.Error($"ActionPersistanceProvider.SaveActions => Error when saving action results: {e.Message}", e);
            }
        }

        public Action LoadAction(string guid, ActionType actionType)
        {
            try
            {
                _logger.Debug("ActionPersistanceProvider.LoadAction => obtaining lock...");
                lock (_lockObject)
                {
                    var serializer = new XmlSerializer(typeof(Action));

                    var path = ResolvePath(guid, actionType);
                    // A missing file gives the same null result as a failed read, so callers
                    // cannot tell the two apart.
                    if (!File.Exists(path))
                    {
                        _logger.Warn($"{ClassName}.LoadAction => Action [{guid}-{actionType}] wasn't found in action results");
                        return null;
                    }

                    using (var fs = new FileStream(path, FileMode.Open))
                    {
                        // With the as cast, content that deserializes to some other type also
                        // yields null.
                        return serializer.Deserialize(fs) as Action;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"{ClassName}.LoadAction => error in loading action [{guid}-{actionType}]: {e.Message}" ,e);
                return null;
            }
        }

        /// <summary>
        /// Braces are stripped so braced and unbraced forms of a Guid map to the same file: guid
        /// "{A1}" with ActionType value X gives "A1-X". A null guid throws here, which LoadAction
        /// turns into a null result.
        /// </summary>
        static string ResolvePath (string guid, ActionType actionType)
        {
            var filename = $"{guid.Replace("{", string.Empty).Replace("}", string.Empty)}-{actionType}";
            return Path.Combine(Constants.ActionResultsLocation, filename);
        }

    }
}
