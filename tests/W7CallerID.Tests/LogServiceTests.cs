/*
 * Tests the log service and the server's startup work. Covered: the tray icon, its menu and reset
 * timer; log queries filtered by day and phone number; a 1000-call cap; hang-up flags; init
 * strings resent by the timer; schema upgrade of an old database; and NextId. Data comes from
 * AddCall and direct SQL; the server is reached through reflection, and tests that connect modems
 * reconnect after clearing.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static W7CallerID.Tests.TrayProgram;

namespace W7CallerID.Tests
{
    [Collection("Program")]
    public class LogServiceTests
    {
        public LogServiceTests()
        {
            Assert.NotNull(Server);
            ClearData();
        }

        [Fact]
        public void StartShowsTheTrayIconWithItsMenuAndStartsTheResetTimer()
        {
            var icon = (NotifyIcon)Field(Server, "notifyIcon1");
            Assert.True(icon.Visible);
            Assert.NotNull(icon.Icon);
            Assert.Equal(new[] { "Change Number", "Receivers", "Settings", "About", "Exit" },
                icon.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
            var timer = (System.Timers.Timer)Field(typeof(W7CallerIDServer), "reloadTimer");
            Assert.True(timer.Enabled);
            // The reset timer fires every 120000 ms, two minutes.
            Assert.Equal(120000, timer.Interval);
            Assert.True(File.Exists(DataFolder + @"\noname.jpg"));
        }

        [Fact]
        public void LogsGivesTheCallsNewestFirstFilteredByDaysAndPhone()
        {
            AddCall(1, "213510000", "Old", DateTime.Now.AddDays(-3));
            AddCall(2, "913512345", "Newest", DateTime.Now.AddMinutes(-1));
            AddCall(3, "912345678", "Other", DateTime.Now.AddMinutes(-2));

            // Empty filters exclude the call from three days ago only when a day count is given;
            // here it is returned, newest first.
            var all = LogService().Logs("", "");
            Assert.Equal(new[] { "Newest", "Old" }, all.Select(l => l.Name));
            Assert.Equal(new[] { "Line 2", "Line 1" }, all.Select(l => l.Line));

            // One day drops "Old"; "1234" appears in both 913512345 and 912345678, so both remain,
            // newest first.
            var lastDay = LogService().Logs("1", "1234");
            Assert.Equal(new[] { "Newest", "Other" }, lastDay.Select(l => l.Name));
            Assert.Equal("913512345", lastDay[0].Phone);
        }

        [Fact]
        public void LogsGivesAtMostAThousandCalls()
        {
            AddCall(1, "351", "Many", DateTime.Now);
            // The recursive query inserts log ids 2 through 1100, 1099 rows, which with AddCall's
            // row makes 1100 calls.
            Sql("W7CallerID.sdf", "WITH RECURSIVE n(i) AS (SELECT 2 UNION ALL SELECT i + 1 FROM n WHERE i < 1100) INSERT INTO logs (log_id, caller_id, log_time) SELECT i, 1, @p0 FROM n", DateTime.Now);
            Assert.Equal(1000, LogService().Logs("", "").Count);
        }

        [Fact]
        public void HangUpReachesTheHangUpOfThatModem()
        {
            var db = Database();
            db.modems.AddObject(new modem { name = "Phone 1", port = "00:11:22:33:44:01", BaudRate = 115200, IsActive = true });
            db.SaveChanges();
            // The server's static per-modem hang-up requests; index 0 is the one modem saved.
            var hangUp = (bool[])Field(typeof(W7CallerIDServer), "hangUp");
            try
            {
                LogService().HangUp(0);
                Assert.True(hangUp[0]);
            }
            finally
            {
                // The request is cleared so the server does not act on it later.
                hangUp[0] = false;
            }
        }

        [Fact]
        public void CallGivesNothingBack()
        {
            Assert.Equal("", LogService().Call(new WcfService.CallerID { Name = "Ana" }));
        }

        [Fact]
        public void ResetTimerResendsTheInitStrings()
        {
            var db = Database();
            db.modems.AddObject(new modem { name = "Modem", port = "HUAWEI0", BaudRate = 115200, IsActive = true, initString = "AT+" });
            db.SaveChanges();
            Call(Server, "ConnectModems");
            var ports = (System.Collections.Generic.List<System.IO.Ports.SerialPort>)Field(typeof(W7CallerIDServer), "mySerialPort");
            // Attached after ConnectModems, when the port exists.
            var modem = new FakeSerialDevice(ports[0]);

            Call(Server, "reloadTimer_Elapsed", null, null);

            Assert.True(Eventually(() => modem.Written.Contains("AT+FCLASS=1")));
            // The init string "AT+" is sent with "=0" first; "AT+FCLASS=1" comes later.
            Assert.StartsWith("AT+=0", modem.Written);
            ClearData();
            Call(Server, "ConnectModems");
        }

        [Fact]
        public void SchemaCheckAddsTheLineColumnToAnOldDatabaseOnly()
        {
            string folder = Path.Combine(DataHome, "old-schema");
            Directory.CreateDirectory(folder);
            string old = Path.Combine(folder, "W7CallerID.sdf");
            // An old logs table without the line column, in its own folder.
            Sql(old, "CREATE TABLE logs (log_id int NOT NULL PRIMARY KEY, caller_id int NOT NULL, log_time datetime NOT NULL)");
            string here = Directory.GetCurrentDirectory();
            using (var template = new SqlCeConnection("Data Source=W7CallerID.md"))
            {
                template.Open();
                // The template database already has the line column, so only the old file needs it
                // added.
                Assert.True((bool)Call(typeof(W7CallerIDServer), "DoesFieldExist", template, "line"));
            }
            try
            {
                Directory.SetCurrentDirectory(folder);
                // The database is found relative to the current directory. Running twice shows the
                // column is added once, and the settings table is created.
                Call(Server, "InicilizeDataBase");
                Call(Server, "InicilizeDataBase");
            }
            finally
            {
                // Restored in finally so later tests' relative paths still resolve.
                Directory.SetCurrentDirectory(here);
            }
            Assert.Equal(1L, Sql(old, "SELECT COUNT(*) FROM pragma_table_info('logs') WHERE name = 'line'"));
            Assert.Equal(1L, Sql(old, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'settings'"));
        }

        [Fact]
        public void NextIdIsOneOnAnEmptyTableAndMaximumPlusOneOnAFilledOne()
        {
            // NextId gives 1 on an empty table, then 41 plus one.
            Assert.Equal(1, Database().callers.NextId(c => c.caller_id));
            AddCall(41, "912345678", "Ana", DateTime.Now);
            Assert.Equal(42, Database().callers.NextId(c => c.caller_id));
        }

        /// <summary>A caller with that id and one call of theirs with the same id, on "Line id".</summary>
        internal static void AddCall(int id, string number, string name, DateTime time)
        {
            var db = Database();
            db.callers.AddObject(new caller { caller_id = id, caller_number = number, caller_name = name });
            db.logs.AddObject(new log { log_id = id, caller_id = id, log_time = time, line = "Line " + id });
            db.SaveChanges();
        }
    }
}
