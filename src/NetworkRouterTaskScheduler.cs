using Interop.Scheduler;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ValreNex.Scheduling
{
    /// <summary>
    /// Network Router Task Scheduler (NRTS) is a COM component that manages
    /// schedule-managed automated tasks for the Network Router module.  It
    /// does not have an operating thread of its own and is meant to be controlled
    /// by a timer.
    /// </summary>
    /// <remarks>
    /// <p>
    /// NRTS relies on the ValreNex.Nom global database to retrieve all
    /// config parameters, retrieving them during every tick.  The diagnostic
    /// table stores these retrieved values so that this module can be traceable
    /// down to the scheduler state as well as the configuration parameters that
    /// were loaded at that time.
    /// </p>
    /// </remarks>
    [Guid("4C1D7944-C1B3-11D4-834B-00105A9CA350")]
    [ProgId("Scheduler.Scheduler")]
    [ClassInterface(ClassInterfaceType.None)]
    public class NetworkRouterTaskScheduler : IScheduler
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <remarks>
        /// The constructor also initializes the logger.
        /// </remarks>
        public NetworkRouterTaskScheduler()
        {
            SystemLog.Logger.Initialize(typeof(NetworkRouterTaskScheduler).Name,
                typeof(NetworkRouterTaskScheduler).Name,
                SystemLog.Logger.LoggingMode._Buffered);
        }
        #endregion

        #region Public methods inherited from IScheduler

        /// <summary>
        /// The starting event
        /// </summary>
        /// <param name="externalTimerMode">This property must be true,
        /// since this module has no thread of its own.</param>
        public void Start(bool externalTimerMode)
        {
            // Only the timer-driven mode is supported. A caller passing false gets an exception
            // before any database access.
            if (!externalTimerMode)
            {
                throw new NotSupportedException("The self timer mode has been removed.  Drive this module with an external timer.");
            }

            try
            {
                //	Load the cached variables from global DB the first time.
                mForceEnable = true;
                if (this.Load())
                {
                    // Startup tasks run only if the forced-enable Load succeeds. The first tick
                    // then runs immediately, so OperateEx callers get a valid polling interval.
                    ProcessBoundaryTasks(true);
                }
                Operate();
            }
            catch (Exception er)
            {
                SystemLog.Logger.Write(SystemLog.LogPriority._All,
                                        string.Format("Unable to start Scheduler component because of this error: {0}", er));
            }
        }

        /// <summary>
        /// This module has no thread and therefore exposes this interface
        /// that asks the managed timer to perform work.
        /// </summary>
        public void Operate()
        {
            string errLoc = string.Empty;
            int iDelayFactor = 2;

            try
            {
                if (mForceDisable)
                {
                    SystemLog.Logger.Write(SystemLog.LogPriority._Information,
                                            SystemLog.LogCategory._Core,
                                            "Forcing disabled");
                }

                // Always get latest times and configuration for reference if needed.
                errLoc = "Unable to load scheduler configuration parameters from NOM due to the following error: ";
                if (this.Load())
                {
                    //Process scheduled tasks
                    errLoc = "Unable to process schedules due to the following error: ";
                    ProcessSchedules();
                }

                // The suspend pass runs even when Load returned false, because shutdown has just
                // disabled the scheduler in the database.
                if (mForceDisable)
                {
                    errLoc = "Unable to terminate schedule due to the following error: ";
                    TerminateSchedules();
                    mForceDisable = false;
                }
                else
                {
                    errLoc = "Unable to update scheduler diagnostic table due to the following error: ";
                    // Log the tick in the diagnostic table only if we are not shutting down.
                    NomAccessor.UpdateTickTable(DateTime.Now, mSecondsDelay, mSchedulerId);
                }

                // This is reached only when nothing above threw, so a clean tick polls at the
                // configured interval.
                iDelayFactor = 1;
            }
            catch (Exception er)
            {
                SystemLog.Logger.Write(SystemLog.LogPriority._All,
                                        string.Format("{0} {1} ", errLoc, er));
            }

            // A failed tick leaves iDelayFactor at 2, so the next poll waits twice as long. For
            // example, with mSecondsDelay 30 the next call comes after 60 seconds instead of 30.
            // The factor is reset to 1 only after every step in the try block has succeeded.
            m_PollingInterval = new TimeSpan(0, 0, mSecondsDelay * iDelayFactor);

            // Clear this flag, if it was true.
            mForceDisable = false;
        }

        /// <summary>
        /// Call Operate and returns the polling interval that the next call
        /// to operate should be made.  The caller can recall the Operate method
        /// at the next polling interval.
        /// </summary>
        public int OperateEx()
        {
            Operate();
            // The value is in milliseconds and reflects the doubled interval after a failed tick.
            return (int)m_PollingInterval.TotalMilliseconds;
        }

        /// <summary>
        /// Shuts down this module.
        /// </summary>
        public void ShutDown()
        {
            try
            {
                if (this.Load())
                {
                    //	Notify the startup task that we're shutting down.
                    ProcessBoundaryTasks(false);
                }

                mForceDisable = true;
                Operate();
            }
            catch (Exception er)
            {
                SystemLog.Logger.Write(SystemLog.LogPriority._All,
                                        string.Format("Unable to shutdown Scheduler component because of this error: {0}", er));
            }
        }
        #endregion

        #region Private methods


        /// <summary>
        /// Reads the enabled flag, id and polling seconds on every call, then applies a pending
        /// force-enable or force-disable to the stored flag. It returns the effective enabled
        /// state.
        /// </summary>
        private bool Load()
        {
            bool bEnabled = false;
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                bEnabled = oNomAccessor.RetrieveSchedulerEnabled(mSchedulerType);
                mSchedulerId = oNomAccessor.RetrieveSchedulerId(mSchedulerType);
                mSecondsDelay = oNomAccessor.RetrieveSchedulerTimeInterval(mSchedulerType);

                // Start sets mForceEnable so the first Load writes enabled=true back to the
                // database when it was off. The flag is cleared here, so only that one call
                // overrides the stored state. That early return also skips the force-disable check
                // below.
                if (mForceEnable)
                {
                    if (!bEnabled)
                    {
                        oNomAccessor.SetSchedulerEnabled(mSchedulerType, true);
                        bEnabled = true;
                    }
                    mForceEnable = false;
                    return bEnabled;
                }

                // ShutDown sets mForceDisable before calling Operate, so this Load persists
                // enabled=false. Schedules are therefore not processed on that final tick.
                if (bEnabled && mForceDisable)
                {
                    oNomAccessor.SetSchedulerEnabled(mSchedulerType, false);
                    bEnabled = false;
                }
            }

            return bEnabled;
        }

        /// <summary>
        /// Processes all pending schedules
        /// </summary>
        private void ProcessSchedules()
        {
            // Load any schedules that are pending
            // Perform associated tasks
            List<Schedule> oPendingSchedules = NomAccessor.GetSchedules(mSchedulerType);
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                foreach (Schedule oSchedule in oPendingSchedules)
                {
                    ScheduleState eScheduleState = oSchedule.State;
                    // The state is captured before UpdateState so the change can be detected
                    // afterwards.
                    ScheduleState eNextScheduleState = oSchedule.UpdateState();

                    // Expired and Unknown schedules get no task work. Their state is still written
                    // back below when it changed.
                    if (eNextScheduleState != ScheduleState.Expired
                        && eNextScheduleState != ScheduleState.Unknown)
                    {
                        // Process all tasks associated to this schedule
                        ProcessTasks(oSchedule.Id, eNextScheduleState);
                    }
                    // A deleted schedule has its tasks deleted first (through ProcessTasks above),
                    // then its own entry is removed instead of being given a new state.
                    if (eNextScheduleState == ScheduleState.Deleted)
                    {
                        oNomAccessor.DeleteEntry(NomAccessor.ScheduleOrTask.Schedule, oSchedule.Id, null);
                    }
                    else if (eNextScheduleState != eScheduleState)
                    {
                        oNomAccessor.SetScheduleState(oSchedule.Id, eNextScheduleState);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the schedule state to each of the schedule's tasks. Only the port-connection
        /// scheduled ProgID is accepted.
        /// </summary>
        private void ProcessTasks(int ScheduleID, ScheduleState eScheduleState)
        {
            Dictionary<int, string> oTasks;
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                oTasks = oNomAccessor.RetrieveScheduledTasks(ScheduleID);
                foreach (int iTaskID in oTasks.Keys)
                {
                    // Only one progID defined at the moment
                    if (oTasks[iTaskID] == "PMLPortConnectionTask.PortConnScheduled")
                    {
                        Task.PortConnectionScheduledTask oPortConnectionScheduledTask = new Task.PortConnectionScheduledTask();
                        switch (eScheduleState)
                        {
                            case ScheduleState.Pending:
                            case ScheduleState.Active:
                                oPortConnectionScheduledTask.Operate(iTaskID);
                                break;
                            case ScheduleState.Completed:
                                oPortConnectionScheduledTask.ForceComplete(iTaskID);
                                break;
                            case ScheduleState.Deleted:
                                oPortConnectionScheduledTask.Delete(iTaskID);
                                break;
                            case ScheduleState.Suspended:
                                oPortConnectionScheduledTask.Suspend(iTaskID);
                                break;
                            // A state not listed here, including Expired and Unknown, leaves the
                            // task untouched.
                        }
                    }
                    else
                    {
                        string er = string.Format("Unknown ProgID {0} for task ID {1}", oTasks[iTaskID], iTaskID);
                        // An unrecognised ProgID aborts the rest of this schedule and all later
                        // ones in the tick, because the exception propagates to Operate and
                        // doubles the next polling interval.
                        throw new InvalidOperationException(er);
                    }
                }
            }
        }

        /// <summary>
        /// Processes all tasks defined as startup tasks.
        /// </summary>
        /// <param name="bStartup">If true, then the startup process is just
        /// starting up.  If false, then the startup process is shutting down
        /// the module.</param>
        private void ProcessBoundaryTasks(bool bStartup)
        {
            Dictionary<int, string> BoundaryTasks;
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                BoundaryTasks = oNomAccessor.RetrieveBoundaryTasks();
            }
            foreach (int iTaskId in BoundaryTasks.Keys)
            {
                // Only one progID defined at the moment
                if (BoundaryTasks[iTaskId] == "PMLPortConnectionTask.PortConnStartup")
                {
                    Task.PortConnectionStartupTask oPortConnectionStartupTask = new Task.PortConnectionStartupTask();
                    if (bStartup)
                    {
                        oPortConnectionStartupTask.Operate(iTaskId);
                    }
                    else
                    {
                        oPortConnectionStartupTask.ForceComplete(iTaskId);
                    }
                }
                else
                {
                    string er = string.Format("Unknown ProgID {0} for boundry task ID {1}", BoundaryTasks[iTaskId], iTaskId);
                    // An unknown boundary ProgID stops the remaining boundary tasks. During Start
                    // the exception reaches the catch there, which also skips the first Operate
                    // call.
                    throw new InvalidOperationException(er);
                }
            }
        }

        /// <summary>
        /// Suspends every active schedule and its tasks. This is used only on the shutdown tick.
        /// </summary>
        private void TerminateSchedules()
        {
            Dictionary<int, string> oExistingSchedules;
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                oExistingSchedules = oNomAccessor.RetrieveActiveSchedules();
                foreach (int iScheduleID in oExistingSchedules.Keys)
                {
                    // The database state is set to Suspended before the tasks are suspended, so an
                    // exception from ProcessTasks still leaves the schedule recorded as suspended.
                    oNomAccessor.SetScheduleState(iScheduleID, ScheduleState.Suspended);
                    ProcessTasks(iScheduleID, ScheduleState.Suspended);
                }
            }
        }
        #endregion

        #region Data members

        int mSecondsDelay;

        SchedulerType mSchedulerType = SchedulerType.NetworkRouter;
        int mSchedulerId;
        bool mForceDisable;
        bool mForceEnable;

        TimeSpan m_PollingInterval;
        #endregion
    }
}
