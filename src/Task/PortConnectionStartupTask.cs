namespace ValreNex.Scheduling.Task
{
    /// <summary>
    /// The boundary task of ProgID "PMLPortConnectionTask.PortConnStartup": it joins its Task
    /// row's input port to its output port on the Network Router, through the NOM table
    /// PortConnection, from the scheduler's start to its shutdown.
    /// </summary>
    public class PortConnectionStartupTask
    {
        /// <summary>
        /// Makes the connection; making it again changes nothing.
        /// </summary>
        public void Operate(int iTaskId)
        {
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                oNomAccessor.SetPortConnection(iTaskId, true);
            }
        }

        /// <summary>
        /// Releases the connection.
        /// </summary>
        public void ForceComplete(int iTaskId)
        {
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                oNomAccessor.SetPortConnection(iTaskId, false);
            }
        }
    }
}
