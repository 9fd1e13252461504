using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValreNex.Scheduling
{
    /// <summary>
    /// Reads and writes the NOM global database: the scheduler settings, the diagnostic
    /// tick table, the schedules, their tasks and the port connections the tasks make.
    /// </summary>
    /// <remarks>
    /// Each instance holds one open connection until Dispose.  The connection string comes
    /// from the environment variable NOM_CONNECTION, else Nom.db in the working folder.
    /// </remarks>
    public class NomAccessor : IDisposable
    {
        /// <summary>
        /// The kinds of entry that DeleteEntry removes.
        /// </summary>
        public enum ScheduleOrTask { Schedule, Task }

        #region Constructor
        /// <summary>
        /// Opens the connection to NOM.
        /// </summary>
        public NomAccessor()
        {
            mConnection = new SqliteConnection(Environment.GetEnvironmentVariable("NOM_CONNECTION") ?? "Data Source=Nom.db");
            mConnection.Open();
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose()
        {
            mConnection.Dispose();
        }
        #endregion

        #region Scheduler settings
        public bool RetrieveSchedulerEnabled(SchedulerType eType)
        {
            return Convert.ToBoolean(Execute("SELECT Enabled FROM Scheduler WHERE Type = @p0", (int)eType));
        }

        public int RetrieveSchedulerId(SchedulerType eType)
        {
            return Convert.ToInt32(Execute("SELECT SchedulerId FROM Scheduler WHERE Type = @p0", (int)eType));
        }

        /// <summary>
        /// The seconds between two ticks.
        /// </summary>
        public int RetrieveSchedulerTimeInterval(SchedulerType eType)
        {
            return Convert.ToInt32(Execute("SELECT TimeInterval FROM Scheduler WHERE Type = @p0", (int)eType));
        }

        public void SetSchedulerEnabled(SchedulerType eType, bool bEnabled)
        {
            Execute("UPDATE Scheduler SET Enabled = @p1 WHERE Type = @p0", (int)eType, bEnabled);
        }

        /// <summary>
        /// Records a tick in the diagnostic table, one row per scheduler.
        /// </summary>
        public static void UpdateTickTable(DateTime dtTick, int iSecondsDelay, int iSchedulerId)
        {
            using (NomAccessor oNomAccessor = new NomAccessor())
            {
                oNomAccessor.Execute("INSERT OR REPLACE INTO SchedulerTick (SchedulerId, TickTime, SecondsDelay) VALUES (@p0, @p1, @p2)",
                    iSchedulerId, dtTick.ToString(TimeFormat, CultureInfo.InvariantCulture), iSecondsDelay);
            }
        }
        #endregion

        #region Schedules and tasks
        /// <summary>
        /// The schedules of this type that need work: not Completed or Expired, and either
        /// started or marked Deleted.
        /// </summary>
        public static List<Schedule> GetSchedules(SchedulerType eType)
        {
            List<Schedule> oSchedules = new List<Schedule>();
            using (NomAccessor oNomAccessor = new NomAccessor())
            using (SqliteCommand oCommand = oNomAccessor.Command("SELECT ScheduleId, State, StartTime, EndTime FROM Schedule WHERE SchedulerType = @p0 AND State NOT IN (@p1, @p2) AND (StartTime <= @p3 OR State = @p4)",
                (int)eType, ScheduleState.Completed.ToString(), ScheduleState.Expired.ToString(),
                DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture), ScheduleState.Deleted.ToString()))
            using (SqliteDataReader oReader = oCommand.ExecuteReader())
            {
                while (oReader.Read())
                {
                    string sState = oReader.GetString(1);
                    oSchedules.Add(new Schedule
                    {
                        Id = oReader.GetInt32(0),
                        State = Enum.IsDefined(typeof(ScheduleState), sState) ? Enum.Parse<ScheduleState>(sState) : ScheduleState.Unknown,
                        StartTime = DateTime.ParseExact(oReader.GetString(2), TimeFormat, CultureInfo.InvariantCulture),
                        EndTime = DateTime.ParseExact(oReader.GetString(3), TimeFormat, CultureInfo.InvariantCulture)
                    });
                }
            }
            return oSchedules;
        }

        public void SetScheduleState(int iScheduleId, ScheduleState eState)
        {
            Execute("UPDATE Schedule SET State = @p1 WHERE ScheduleId = @p0", iScheduleId, eState.ToString());
        }

        /// <summary>
        /// Deletes a schedule's or a task's row, inside the transaction if one is given.
        /// </summary>
        public void DeleteEntry(ScheduleOrTask eEntry, int iId, SqliteTransaction oTransaction)
        {
            using (SqliteCommand oCommand = Command(eEntry == ScheduleOrTask.Schedule
                ? "DELETE FROM Schedule WHERE ScheduleId = @p0"
                : "DELETE FROM Task WHERE TaskId = @p0", iId))
            {
                oCommand.Connection = oTransaction?.Connection ?? mConnection;
                oCommand.Transaction = oTransaction;
                oCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Task id to ProgID for the schedule's tasks.
        /// </summary>
        public Dictionary<int, string> RetrieveScheduledTasks(int iScheduleId)
        {
            return Map("SELECT TaskId, ProgId FROM Task WHERE ScheduleId = @p0", iScheduleId);
        }

        /// <summary>
        /// Task id to ProgID for the tasks that have no schedule: they run at start and shutdown.
        /// </summary>
        public Dictionary<int, string> RetrieveBoundaryTasks()
        {
            return Map("SELECT TaskId, ProgId FROM Task WHERE ScheduleId IS NULL");
        }

        /// <summary>
        /// Schedule id to name for the Active schedules.
        /// </summary>
        public Dictionary<int, string> RetrieveActiveSchedules()
        {
            return Map("SELECT ScheduleId, Name FROM Schedule WHERE State = @p0", ScheduleState.Active.ToString());
        }

        /// <summary>
        /// Makes or releases the task's connection of its input port to its output port.  A
        /// release leaves the output port alone once another input port holds it.
        /// </summary>
        public void SetPortConnection(int iTaskId, bool bConnected)
        {
            Execute(bConnected
                ? "INSERT OR REPLACE INTO PortConnection (OutputPort, InputPort) SELECT OutputPort, InputPort FROM Task WHERE TaskId = @p0"
                : "DELETE FROM PortConnection WHERE (OutputPort, InputPort) IN (SELECT OutputPort, InputPort FROM Task WHERE TaskId = @p0)", iTaskId);
        }
        #endregion

        #region Private methods
        SqliteCommand Command(string sSql, params object[] aValues)
        {
            SqliteCommand oCommand = new SqliteCommand(sSql, mConnection);
            for (int i = 0; i < aValues.Length; i++)
            {
                oCommand.Parameters.AddWithValue("@p" + i, aValues[i]);
            }
            return oCommand;
        }

        /// <summary>
        /// Runs the SQL and returns the first column of its first row, if any.
        /// </summary>
        object Execute(string sSql, params object[] aValues)
        {
            using (SqliteCommand oCommand = Command(sSql, aValues))
            {
                return oCommand.ExecuteScalar();
            }
        }

        Dictionary<int, string> Map(string sSql, params object[] aValues)
        {
            Dictionary<int, string> oMap = new Dictionary<int, string>();
            using (SqliteCommand oCommand = Command(sSql, aValues))
            using (SqliteDataReader oReader = oCommand.ExecuteReader())
            {
                while (oReader.Read())
                {
                    oMap[oReader.GetInt32(0)] = oReader.GetString(1);
                }
            }
            return oMap;
        }
        #endregion

        #region Data members
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        SqliteConnection mConnection;
        #endregion
    }
}
