-- The NOM global database tables that the Network Router Task Scheduler reads and writes.
-- Times are local 'YYYY-MM-DD HH:MM:SS' text; schedule states are stored by name.
CREATE TABLE Scheduler (Type INTEGER PRIMARY KEY, SchedulerId INTEGER NOT NULL, Enabled INTEGER NOT NULL, TimeInterval INTEGER NOT NULL);
CREATE TABLE SchedulerTick (SchedulerId INTEGER PRIMARY KEY, TickTime TEXT NOT NULL, SecondsDelay INTEGER NOT NULL);
CREATE TABLE Schedule (ScheduleId INTEGER PRIMARY KEY, SchedulerType INTEGER NOT NULL, Name TEXT NOT NULL, State TEXT NOT NULL, StartTime TEXT NOT NULL, EndTime TEXT NOT NULL);
-- A task with no schedule is a boundary task: it runs at start and at shutdown.
CREATE TABLE Task (TaskId INTEGER PRIMARY KEY, ScheduleId INTEGER, ProgId TEXT NOT NULL, InputPort INTEGER NOT NULL, OutputPort INTEGER NOT NULL);
-- The connections that the Network Router module is to hold: each output port is fed by one input port.
CREATE TABLE PortConnection (OutputPort INTEGER PRIMARY KEY, InputPort INTEGER NOT NULL);
