/*
 * Moves a component up and down through numbered levels 1 to numberOfLevel, running the registered
 * startup action for each level entered and the shutdown action for each level left. The current
 * level starts at 0. Every level change and level read is queued on a scheduler that runs one job
 * at a time and then executes under actionsLock, so changes apply in the order requested and never
 * overlap. Results reach callers only through callbacks, which run on the queue's thread while the
 * lock is held. SetMinimumRunLevel and SetMaximumRunLevel first read the level through GetRunLevel
 * and then queue a SetRunLevel if needed.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorraRex
{
    public class RunLevel
    {
        private static NLog.Logger logger = LogManager.GetLogger(typeof(RunLevel).Name);

        /// <summary>
        /// Highest valid level; valid levels are 1 to this value.
        /// </summary>
        private uint runLevelCount;
        /// <summary>
        /// Current level: 0 until the first successful startup step, and back to 0 after every
        /// level has been shut down.
        /// </summary>
        private uint runLevel;
        /// <summary>
        /// Both maps are keyed by level and changed only under actionsLock. A level with no entry
        /// counts as a successful step when moving through it.
        /// </summary>
        private Dictionary<uint, RunLevelAction> startupRunLevelActions;
        private Dictionary<uint, RunLevelAction> shutdownRunLevelActions;

        private QueuedTaskScheduler runLevelJobQueue;
        private CancellationTokenSource cancelToken;

        private readonly object actionsLock = new object();

        public RunLevel(uint numberOfLevel)
        {
            runLevelCount = numberOfLevel;

            startupRunLevelActions = new Dictionary<uint, RunLevelAction>();
            shutdownRunLevelActions = new Dictionary<uint, RunLevelAction>();

            runLevelJobQueue = new QueuedTaskScheduler(TaskScheduler.Default, maxConcurrencyLevel: 1);
            cancelToken = new CancellationTokenSource();
        }

        /// <summary>
        /// Rejects levels outside 1 to runLevelCount with a warning; otherwise replaces any actions
        /// already stored for that level.
        /// </summary>
        public void AddRunLevelWithActions(uint runLevel, RunLevelAction startupAction, RunLevelAction shutdownAction)
        {
            if (!ValidateRunLevel(runLevel))
            {
                logger.Warn("RunLevel ({0}) FAILED to add startup/shutdown actions for run level ({1})", GetHashCode(), runLevel);
                return;
            }

            lock (actionsLock)
            {
                startupRunLevelActions.Set(runLevel, startupAction);
                shutdownRunLevelActions.Set(runLevel, shutdownAction);
            }
        }

        /// <summary>
        /// Applies the same range check. After removal the level becomes a no-op step in later
        /// level changes.
        /// </summary>
        public void RemoveActionsForRunLevel(uint runLevel)
        {
            if (!ValidateRunLevel(runLevel))
            {
                logger.Warn("RunLevel ({0}) FAILED to remove startup/shutdown actions for run level ({1})", GetHashCode(), runLevel);
                return;
            }

            lock (actionsLock)
            {
                startupRunLevelActions.Remove(runLevel);
                shutdownRunLevelActions.Remove(runLevel);
            }
        }

        /// <summary>
        /// Returns at once; the work runs later on the queue. A target above runLevelCount reports
        /// the unchanged level with false.
        /// </summary>
        public void SetRunLevel(uint runLevel, RunLevelChangedAction completionAction)
        {
            Task.Factory.StartNew(new Action(() =>
            {
                lock (actionsLock)
                {
                    if (runLevel > runLevelCount)
                    {
                        logger.Warn("Run level is set beyond the limit of {0}", runLevelCount);
                        if (completionAction != null)
                        {
                            completionAction(this.runLevel, false);
                        }
                        return;
                    }

                    uint currentRunLevel = this.runLevel;
                    // Startup walks upward from one above the current level and stops at the first
                    // failing action. runLevel is updated after each success, so it ends at the
                    // highest level reached. Example: current 1, target 4, level 3 fails: level 2
                    // runs, runLevel becomes 2, and the loop stops.
                    if (currentRunLevel < runLevel)
                    {
                        #region Execute startup actions
                        for (uint i = currentRunLevel + 1; i <= runLevel; i++)
                        {
                            if (ExecuteStartupActionForRunLevel(i))
                            {
                                this.runLevel = i;
                            }
                            else
                            {
                                break;
                            }
                        }
                        #endregion
                    }
                    else if (currentRunLevel > runLevel)
                    {
                        #region Execute shutdown actions
                        // Shutdown walks downward from the current level to one above the target.
                        // On a failure at j the loop stops with j unchanged, so that level stays
                        // up. Example: current 4, target 1, level 3 fails: level 4 shuts down, j
                        // is 3 and runLevel becomes 3. A target of 0 shuts down every level
                        // through 1 and leaves runLevel at 0.
                        uint j = currentRunLevel;
                        for (; j > runLevel; j--)
                        {
                            if (ExecuteShutdownActionForRunLevel(j))
                            {
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                        this.runLevel = j;
                        #endregion
                    }
                    else
                    {
                        // Already at the target, so no actions run and the completion gets false.
                        logger.Debug("Keep at RunLevel: {0}", this.runLevel);
                        if (completionAction != null)
                        {
                            completionAction(this.runLevel, false);
                        }
                        return;
                    }

                    // Reached whenever the target differed from the current level, even if the
                    // first step failed. Here true means a move was attempted, and the level
                    // passed is the one actually reached.
                    logger.Info("RunLevel: {0}", this.runLevel);
                    if (completionAction != null)
                    {
                        completionAction(this.runLevel, true);
                    }
                }
            }), cancelToken.Token, TaskCreationOptions.None, runLevelJobQueue);
        }

        /// <summary>
        /// Raises the level only if it is below runLevel. Otherwise it reports the current level,
        /// with true only when it already equals runLevel: minimum 3 with current 5 gives (5,
        /// false), and current 3 gives (3, true). The SetRunLevel is queued from inside the read
        /// job, so it runs after anything already queued and re-reads the level then.
        /// </summary>
        public void SetMinimumRunLevel(uint runLevel, RunLevelChangedAction completionAction)
        {
            GetRunLevel(new CurrentRunLevelAction((currentRunLevel) =>
            {
                if (currentRunLevel < runLevel)
                {
                    SetRunLevel(runLevel, new RunLevelChangedAction((level, runLevelChanged) =>
                    {
                        if (completionAction != null)
                        {
                            completionAction(level, runLevelChanged);
                        }
                    }));
                }
                else
                {
                    if (completionAction != null)
                    {
                        completionAction(currentRunLevel, currentRunLevel == runLevel);
                    }
                }
            }));

        }

        /// <summary>
        /// Mirrors SetMinimumRunLevel but lowers the level only if it is above runLevel. Example:
        /// maximum 2 with current 1 gives (1, false).
        /// </summary>
        public void SetMaximumRunLevel(uint runLevel, RunLevelChangedAction completionAction)
        {
            GetRunLevel(new CurrentRunLevelAction((currentRunLevel) =>
            {
                if (currentRunLevel > runLevel)
                {
                    SetRunLevel(runLevel, new RunLevelChangedAction((level, runLevelChanged) =>
                    {
                        if (completionAction != null)
                        {
                            completionAction(level, runLevelChanged);
                        }
                    }));
                }
                else
                {
                    if (completionAction != null)
                    {
                        completionAction(currentRunLevel, currentRunLevel == runLevel);
                    }
                }
            }));
        }

        /// <summary>
        /// Queued like level changes, so the value seen reflects every change requested before this
        /// call. The action runs under actionsLock on the queue thread.
        /// </summary>
        public void GetRunLevel(CurrentRunLevelAction action)
        {
            Task.Factory.StartNew(new Action(() =>
            {
                lock (actionsLock)
                {
                    if (action != null)
                    {
                        action(this.runLevel);
                    }
                }
            }), cancelToken.Token, TaskCreationOptions.None, runLevelJobQueue);
        }

        /// <summary>
        /// Accepts 1 to runLevelCount; 0 is refused, so no actions can be registered or run for it.
        /// </summary>
        private bool ValidateRunLevel(uint runLevel)
        {
            if (runLevel > runLevelCount)
            {
                logger.Warn("Run level {0} is beyond the limit of {1}", runLevel, runLevelCount);
                return false;
            }

            if (runLevel == 0)
            {
                logger.Warn("Run level {0} is not allowed. Run level starts from 1", runLevel);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true without running anything when no startup action is registered. Otherwise it
        /// logs the action's result and returns it.
        /// </summary>
        private bool ExecuteStartupActionForRunLevel(uint runLevel)
        {
            if (!ValidateRunLevel(runLevel))
            {
                logger.Warn("RunLevel ({0}) FAILED to execute startup action for run level ({1})", GetHashCode(), runLevel);
                return false;
            }

            RunLevelAction action = null;
            if (!startupRunLevelActions.TryGetValue(runLevel, out action))
            {
                return true;
            }

            var result = action();
            if (result)
            {
                logger.Info("-o- startup runlevel: {0}", runLevel);
            }
            else
            {
                logger.Info("-x- startup runlevel: {0}", runLevel);
            }
            return result;
        }

        /// <summary>
        /// Same as the startup variant, but reads the shutdown map.
        /// </summary>
        private bool ExecuteShutdownActionForRunLevel(uint runLevel)
        {
            if (!ValidateRunLevel(runLevel))
            {
                logger.Warn("RunLevel ({0}) FAILED to execute shutdown action for run level ({1})", GetHashCode(), runLevel);
                return false;
            }
            RunLevelAction action = null;
            if (!shutdownRunLevelActions.TryGetValue(runLevel, out action))
            {
                return true;
            }

            var result = action();
            if (result)
            {
                logger.Info("-o- shutdown runlevel: {0}", runLevel);
            }
            else
            {
                logger.Info("-x- shutdown runlevel: {0}", runLevel);
            }
            return result;
        }
    }

    /// <summary>
    /// One startup or shutdown step; returning false stops the walk at that level.
    /// </summary>
    public delegate bool RunLevelAction();
    /// <summary>
    /// Receives the level reached and whether a move was attempted, as SetRunLevel reports it.
    /// </summary>
    public delegate void RunLevelChangedAction(uint runLevel, bool changed);
    /// <summary>
    /// Receives the current level as read on the queue thread.
    /// </summary>
    public delegate void CurrentRunLevelAction(uint runLevel);
}
