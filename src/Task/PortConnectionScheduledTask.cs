namespace ValreNex.Scheduling.Task
{
    /// <summary>
    /// The scheduled task of ProgID "PMLPortConnectionTask.PortConnScheduled": it holds its port
    /// connection while its schedule is Pending or Active.
    /// </summary>
    public class PortConnectionScheduledTask : PortConnectionStartupTask
    {
        /// <summary>
        /// Releases the connection; Operate makes it again when the schedule resumes.
        /// </summary>
        public void Suspend(int iTaskId)
        {
            ForceComplete(iTaskId);
        }

        /// <summary>
        /// Releases the connection and deletes the task.
        /// </summary>
        public void Delete(int iTaskId)
        {
            ForceComplete(iTaskId);
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                oNomAccessor.DeleteEntry(NomAccessor.ScheduleOrTask.Task, iTaskId, null);
            }
        }
    }
}
