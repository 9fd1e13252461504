/*
 * Runs NetworkRouterTaskScheduler against a fresh SQLite file built from Nom.sql, pointing
 * NOM_CONNECTION at it so that every NomAccessor the scheduler opens reaches the same file. xUnit
 * builds a new instance for each test, so each test gets its own temporary file and scheduler and
 * deletes the file in Dispose. The helpers AddSchedule, State and Connection all go through Sql,
 * which opens a new connection on each call. Because Sql reads NOM_CONNECTION, the constructor
 * must set it before the first call.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using Xunit;

namespace ValreNex.Scheduling.Tests
{
    /// <summary>
    /// Runs the scheduler as its timer host does, on a NOM made from Nom.sql.  NOM_CONNECTION is
    /// process-wide, so these tests stay in one class.
    /// </summary>
    public class SchedulerTests : IDisposable
    {
        const string Scheduled = "PMLPortConnectionTask.PortConnScheduled";

        public SchedulerTests()
        {
            // Pooling is off so that no pooled connection keeps the file open when Dispose deletes
            // it.
            Environment.SetEnvironmentVariable("NOM_CONNECTION", "Data Source=" + mPath + ";Pooling=False");
            // The schema goes in first. GetTempFileName leaves an empty file, which SQLite opens
            // as an empty database.
            Sql(File.ReadAllText("Nom.sql"));
            // Scheduler 7, stored disabled, ticking every 5 seconds; a startup task joins port 1 to port 2.
            Sql("INSERT INTO Scheduler VALUES (0, @p0, @p1, @p2)", 7, false, 5);
            // A null ScheduleId makes this a boundary task. The last two values are input port 1
            // and output port 2, so Connection(2) yields 1 once it is joined.
            Sql("INSERT INTO Task VALUES (@p0, NULL, @p1, @p2, @p3)", 1, "PMLPortConnectionTask.PortConnStartup", 1, 2);
        }

        public void Dispose()
        {
            File.Delete(mPath);
        }

        [Fact]
        public void StartEnablesTheSchedulerConnectsTheStartupTaskAndTicks()
        {
            mScheduler.Start(true);

            Assert.Equal(1L, Sql("SELECT Enabled FROM Scheduler"));
            Assert.Equal(1L, Connection(2));
            // 5 is the TimeInterval stored in the Scheduler row, recorded as the tick's delay in
            // seconds.
            Assert.Equal(5L, Sql("SELECT SecondsDelay FROM SchedulerTick WHERE SchedulerId = @p0", 7));
        }

        [Fact]
        public void StartWithoutTheExternalTimerThrowsAndLeavesNomAlone()
        {
            Assert.Throws<NotSupportedException>(() => mScheduler.Start(false));

            Assert.Equal(0L, Sql("SELECT Enabled FROM Scheduler"));
            Assert.Null(Connection(2));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM SchedulerTick"));
        }

        [Fact]
        public void TickMovesSchedulesThroughTheirStates()
        {
            mScheduler.Start(true);
            // Offsets are hours from now. For example, -1 to 1 places the clock inside the window,
            // so Pending becomes Active and input 10 feeds output 11.
            AddSchedule(10, "Pending", -1, 1);
            AddSchedule(20, "Active", -2, -1);
            // This connection is inserted by hand so that the test can check the completed
            // schedule releases it.
            Sql("INSERT INTO PortConnection VALUES (@p0, @p1)", 21, 20);
            AddSchedule(30, "Suspended", -1, 1);
            AddSchedule(40, "Pending", -2, -1);
            AddSchedule(50, "Deleted", -1, 1);
            Sql("INSERT INTO PortConnection VALUES (@p0, @p1)", 51, 50);
            // A start one hour ahead fails StartTime <= now in GetSchedules, so schedule 60 is
            // never read and stays Pending.
            AddSchedule(60, "Pending", 1, 2);

            // 5000 is the 5-second interval in milliseconds, the wait the timer host passes to
            // WaitOne.
            Assert.Equal(5000, mScheduler.OperateEx());

            Assert.Equal("Active", State(10));
            Assert.Equal(10L, Connection(11));
            Assert.Equal("Completed", State(20));
            Assert.Null(Connection(21));
            Assert.Equal("Active", State(30));
            Assert.Equal(30L, Connection(31));
            Assert.Equal("Expired", State(40));
            Assert.Null(Connection(41));
            Assert.Null(State(50));
            Assert.Null(Connection(51));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM Task WHERE TaskId = @p0", 50));
            Assert.Equal("Pending", State(60));
            Assert.Null(Connection(61));
        }

        [Fact]
        public void TickWithAnUnknownProgIdFailsAndDoublesTheInterval()
        {
            mScheduler.Start(true);
            AddSchedule(10, "Pending", -1, 1, "Other.Task");

            // 10000 is twice the normal 5000 after a failed tick.
            Assert.Equal(10000, mScheduler.OperateEx());
        }

        [Fact]
        public void TickOfASchedulerDisabledInNomProcessesNoScheduleButIsRecorded()
        {
            mScheduler.Start(true);
            Sql("UPDATE Scheduler SET Enabled = @p0", false);
            // The tick table is cleared so that the count below can only come from this tick.
            Sql("DELETE FROM SchedulerTick");
            AddSchedule(10, "Pending", -1, 1);

            mScheduler.OperateEx();

            Assert.Equal("Pending", State(10));
            Assert.Null(Connection(11));
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM SchedulerTick"));
        }

        [Fact]
        public void ShutDownReleasesConnectionsDisablesAndSuspendsWithoutATick()
        {
            mScheduler.Start(true);
            AddSchedule(10, "Pending", -1, 1);
            mScheduler.OperateEx();
            // Clearing the ticks here lets the last assertion show that ShutDown writes none.
            Sql("DELETE FROM SchedulerTick");

            mScheduler.ShutDown();

            Assert.Null(Connection(2));
            Assert.Equal(0L, Sql("SELECT Enabled FROM Scheduler"));
            Assert.Equal("Suspended", State(10));
            Assert.Null(Connection(11));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM SchedulerTick"));
        }

        [Fact]
        public void StartWithAnUnknownBoundaryProgIdEnablesButDoesNotTick()
        {
            Sql("INSERT INTO Task VALUES (@p0, NULL, @p1, @p2, @p3)", 3, "Other.Task", 3, 4);

            mScheduler.Start(true);

            Assert.Equal(1L, Sql("SELECT Enabled FROM Scheduler"));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM SchedulerTick"));
        }

        /// <summary>
        /// Adds a schedule running from and to so many hours from now, with one task of the same
        /// id that joins input port iId to output port iId + 1.
        /// </summary>
        void AddSchedule(int iId, string sState, int iStartHours, int iEndHours, string sProgId = Scheduled)
        {
            // The columns are id, scheduler type 0, name, state, start and end. The times use the
            // same format NomAccessor parses with ParseExact.
            Sql("INSERT INTO Schedule VALUES (@p0, 0, @p1, @p2, @p3, @p4)", iId, "Schedule " + iId, sState,
                DateTime.Now.AddHours(iStartHours).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.AddHours(iEndHours).ToString("yyyy-MM-dd HH:mm:ss"));
            // @p0 fills TaskId, ScheduleId and InputPort, so the task shares the schedule's id and
            // feeds output iId + 1.
            Sql("INSERT INTO Task VALUES (@p0, @p0, @p1, @p0, @p2)", iId, sProgId, iId + 1);
        }

        object State(int iScheduleId)
        {
            return Sql("SELECT State FROM Schedule WHERE ScheduleId = @p0", iScheduleId);
        }

        /// <summary>
        /// The input port that feeds the output port, or null.
        /// </summary>
        object Connection(int iOutputPort)
        {
            return Sql("SELECT InputPort FROM PortConnection WHERE OutputPort = @p0", iOutputPort);
        }

        object Sql(string sSql, params object[] aValues)
        {
            using (SqliteConnection oConnection = new SqliteConnection(Environment.GetEnvironmentVariable("NOM_CONNECTION")))
            using (SqliteCommand oCommand = new SqliteCommand(sSql, oConnection))
            {
                oConnection.Open();
                for (int i = 0; i < aValues.Length; i++)
                {
                    oCommand.Parameters.AddWithValue("@p" + i, aValues[i]);
                }
                // ExecuteScalar gives null when no row matches and returns SQLite integers as
                // long, hence the 1L-style expected values.
                return oCommand.ExecuteScalar();
            }
        }

        readonly string mPath = Path.GetTempFileName();
        readonly NetworkRouterTaskScheduler mScheduler = new NetworkRouterTaskScheduler();
    }
}
