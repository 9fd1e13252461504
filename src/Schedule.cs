using System;

namespace ValreNex.Scheduling
{
    /// <summary>
    /// The kinds of scheduler that NOM holds settings and schedules for.
    /// </summary>
    public enum SchedulerType
    {
        NetworkRouter = 0
    }

    /// <summary>
    /// The states of a schedule, stored by name in NOM.
    /// </summary>
    public enum ScheduleState
    {
        Unknown,
        Pending,
        Active,
        Suspended,
        Completed,
        Expired,
        Deleted
    }

    /// <summary>
    /// A NOM schedule: the window of time in which its tasks run.
    /// </summary>
    public class Schedule
    {
        public int Id { get; set; }
        public ScheduleState State { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        /// <summary>
        /// Sets the state from the clock and returns it.  A Pending, Active or Suspended schedule
        /// is Active inside [StartTime, EndTime); past EndTime it is Completed, or Expired if it
        /// never ran.  Any other state stays as it is.
        /// </summary>
        public ScheduleState UpdateState()
        {
            DateTime dtNow = DateTime.Now;
            if (State == ScheduleState.Pending || State == ScheduleState.Active || State == ScheduleState.Suspended)
            {
                if (dtNow >= EndTime)
                {
                    State = State == ScheduleState.Pending ? ScheduleState.Expired : ScheduleState.Completed;
                }
                else if (dtNow >= StartTime)
                {
                    State = ScheduleState.Active;
                }
            }
            return State;
        }
    }
}
