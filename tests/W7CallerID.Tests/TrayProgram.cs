using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using NLog;
using NLog.Targets;
using Utilities;
using WcfService;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("W7CallerID.Tests.StartFirstExitLast", "W7CallerID.Tests")]

namespace W7CallerID.Tests
{
    /// <summary>
    /// The "Start" collection runs first and the "Exit" collection last: the first needs the log
    /// service's port free, the last ends the tray program that the others share.
    /// </summary>
    public class StartFirstExitLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName == "Start" ? 0 : c.DisplayName == "Exit" ? 2 : 1);
        }
    }

    /// <summary>
    /// The tray program as the tests share it: started once in this process, in the test folder,
    /// on a fresh copy of the database template, with its data folder in a temporary folder.
    /// </summary>
    public static class TrayProgram
    {
        public const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "w7callerid-tests-" + Guid.NewGuid().ToString("N"));

        private static readonly Lazy<W7CallerIDServer> server = new Lazy<W7CallerIDServer>(() =>
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            File.Copy("W7CallerID.md", "W7CallerID.sdf", true);
            return new W7CallerIDServer();
        });

        public static W7CallerIDServer Server => server.Value;

        /// <summary>The program's data folder, named as it names it.</summary>
        public static string DataFolder => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\W7CallerID";

        public static W7CallerIDEntities Database() => new W7CallerIDEntities(SystemHelper.GetConnectionString());

        /// <summary>Empties every table but settings.</summary>
        public static void ClearData()
        {
            Sql("W7CallerID.sdf", "DELETE FROM logs; DELETE FROM callers; DELETE FROM modems; DELETE FROM receivers; DELETE FROM emails");
        }

        /// <summary>Runs SQL on a database file, its values as parameters @p0, @p1...; gives the first value.</summary>
        public static object Sql(string file, string text, params object[] values)
        {
            using (var connection = new SqlCeConnection("Data Source=" + file))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = text;
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>Calls a method of the program's that no public member reaches; a Type calls a static one.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            try
            {
                return type.GetMethod(name, All).Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static object Field(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetField(name, All).GetValue(target is Type ? null : target);
        }

        public static void SetField(object target, string name, object value)
        {
            Type type = target as Type ?? target.GetType();
            type.GetField(name, All).SetValue(target is Type ? null : target, value);
        }

        public static T Client<T>(string address)
        {
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 10000000 };
            binding.ReaderQuotas.MaxArrayLength = 10000000;
            return new ChannelFactory<T>(binding, address).CreateChannel();
        }

        public static IService LogService() => Client<IService>("net.tcp://localhost:8887/CallerID");

        /// <summary>The messages the program has logged so far.</summary>
        public static IList<string> Logged => LogManager.Configuration.FindTargetByName<MemoryTarget>("memory").Logs;

        public static string LoggedText => string.Join("\n", Logged);

        /// <summary>Waits up to the timeout for the condition.</summary>
        public static bool Eventually(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch
                {
                }
                System.Threading.Thread.Sleep(200);
            }
            return condition();
        }
    }
}
