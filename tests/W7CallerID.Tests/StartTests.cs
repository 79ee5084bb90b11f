/*
 * Starts the built program as a separate mono process, twice, from a fresh copy of the test output
 * folder that has no database file. Each run is waited on until the log service answers and is
 * then killed. The first run must create the database with one settings row and write noname.jpg
 * into its data folder. The second run must keep that single row and its activedate.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static W7CallerID.Tests.TrayProgram;

namespace W7CallerID.Tests
{
    /// <summary>
    /// The "Start" collection runs first because it needs the log service's port free.
    /// </summary>
    [Collection("Start")]
    public class StartTests
    {
        /// <summary>
        /// Starts the program as a user does, from a copy of its output folder, twice.
        /// </summary>
        [Fact]
        public void FirstStartMakesTheDatabaseAndServesTheLog_SecondStartReusesIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), "w7callerid-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                // Leaving the database out means the first start has to create it.
                if (Path.GetFileName(file) != "W7CallerID.sdf")
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
            }
            string database = Path.Combine(folder, "W7CallerID.sdf");

            RunUntilTheLogServiceAnswers(folder);
            Assert.True(File.Exists(database));
            Assert.Equal(1L, Sql(database, "SELECT COUNT(*) FROM settings"));
            object firstActiveDate = Sql(database, "SELECT activedate FROM settings");
            // The data folder is built with a backslash, as the program names it.
            Assert.True(File.Exists(Path.Combine(folder, "data") + @"\W7CallerID\noname.jpg"));

            RunUntilTheLogServiceAnswers(folder);
            Assert.Equal(1L, Sql(database, "SELECT COUNT(*) FROM settings"));
            // An unchanged activedate shows the second start reused the row rather than rewriting
            // it.
            Assert.Equal(firstActiveDate, Sql(database, "SELECT activedate FROM settings"));
        }

        private static void RunUntilTheLogServiceAnswers(string folder)
        {
            var start = new ProcessStartInfo("mono", "W7CallerID.exe") { WorkingDirectory = folder, UseShellExecute = false };
            // Mono resolves LocalApplicationData from XDG_DATA_HOME, so the program's data lands
            // under the copied folder.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "data");
            using (Process program = Process.Start(start))
            {
                try
                {
                    // Waits up to 90 seconds for Logs to answer with an empty list; calls that
                    // fail before the service is up count as not yet.
                    Assert.True(Eventually(() => LogService().Logs("", "").Count == 0, 90));
                }
                finally
                {
                    // Killed in finally so the port is freed even after a failure, then waited on
                    // before the next start.
                    program.Kill();
                    program.WaitForExit();
                }
            }
        }
    }
}
