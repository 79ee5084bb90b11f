using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.Windows.Forms;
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
            System.Windows.Forms.Application.ThreadException += (sender, e) => WindowFailures.Add(e.Exception);
            return new W7CallerIDServer();
        });

        public static W7CallerIDServer Server => server.Value;

        /// <summary>What the windows threw while handling their messages (painting among them).</summary>
        public static readonly List<Exception> WindowFailures = new List<Exception>();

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

        public static object Field(object target, string name) => FieldInfo(target, name).GetValue(target is Type ? null : target);

        public static void SetField(object target, string name, object value) => FieldInfo(target, name).SetValue(target is Type ? null : target, value);

        private static FieldInfo FieldInfo(object target, string name)
        {
            for (Type type = target as Type ?? target.GetType(); ; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, All);
                if (field != null)
                {
                    return field;
                }
            }
        }

        public static T Client<T>(string address)
        {
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 10000000 };
            binding.ReaderQuotas.MaxArrayLength = 10000000;
            return new ChannelFactory<T>(binding, address).CreateChannel();
        }

        /// <summary>
        /// Mono's ServiceHost leaves a transaction scope on the thread that opens it, completed when
        /// it closes; a throwaway thread keeps it off the tests' thread.
        /// </summary>
        public static void OnItsOwnThread(Action action)
        {
            var thread = new System.Threading.Thread(() => action());
            thread.Start();
            thread.Join();
        }

        public static IService LogService() => Client<IService>("net.tcp://localhost:8887/CallerID");

        /// <summary>The messages the program has logged so far.</summary>
        public static IList<string> Logged => LogManager.Configuration.FindTargetByName<MemoryTarget>("memory").Logs;

        public static T Control<T>(Form form, string name) => (T)Field(form, name);

        public static void AddCaller(int id, string number, string name, byte[] picture, bool blocked = false)
        {
            var db = Database();
            db.callers.AddObject(new caller { caller_id = id, caller_number = number, caller_name = name, caller_image = picture, caller_blocked = blocked });
            db.SaveChanges();
        }

        /// <summary>A JPEG picture of one color.</summary>
        public static byte[] Jpeg(Color color)
        {
            var picture = new MemoryStream();
            using (var bitmap = new Bitmap(50, 50))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(color);
                }
                bitmap.Save(picture, ImageFormat.Jpeg);
            }
            return picture.ToArray();
        }

        /// <summary>Clicks the tray menu's item of that text.</summary>
        public static void ClickMenu(string text)
        {
            ((NotifyIcon)Field(Server, "notifyIcon1")).ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == text).PerformClick();
        }

        /// <summary>
        /// Calls what opens a modal window; each window of this thread that shows then goes to the
        /// next handler, posted to its loop so that windows it opens get theirs, and is closed
        /// after it unless the handler closed it.
        /// Rethrows what a handler threw.
        /// </summary>
        public static void Modal(Action open, params Action<Form>[] handlers)
        {
            var seen = new HashSet<Form>(System.Windows.Forms.Application.OpenForms.Cast<Form>());
            Exception failure = null;
            int next = 0;
            DateTime end = DateTime.Now.AddSeconds(30);
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !f.InvokeRequired && !seen.Contains(f));
                    if (DateTime.Now > end && form != null)
                    {
                        failure = failure ?? new TimeoutException(form.GetType().Name + " was left open: " + (form.GetType().Name == "MessageBoxForm" ? Field(form, "msgbox_text") : form.Text));
                        form.Close();
                        return;
                    }
                    if (form == null || next == handlers.Length)
                    {
                        return;
                    }
                    seen.Add(form);
                    Action<Form> handler = handlers[next++];
                    form.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            handler(form);
                        }
                        catch (Exception ex)
                        {
                            failure = failure ?? ex;
                        }
                        if (!form.IsDisposed && form.Visible)
                        {
                            form.Close();
                        }
                    }));
                };
                timer.Start();
                open();
            }
            failure = failure ?? WindowFailures.FirstOrDefault();
            WindowFailures.Clear();
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            Assert.Equal(handlers.Length, next);
        }

        /// <summary>A handler that answers a message box and keeps its text.</summary>
        public static Action<Form> Answer(DialogResult answer, List<string> texts = null)
        {
            return box =>
            {
                texts?.Add((string)Field(box, "msgbox_text"));
                box.DialogResult = answer;
            };
        }

        public static string LoggedText => string.Join("\n", Logged);

        /// <summary>
        /// Waits until the call popups have closed (after the call duration): Mono closes a modal
        /// popup only while no other thread's modal popup shows above it.
        /// </summary>
        public static void WaitForPopupsToClose()
        {
            Assert.True(Eventually(() => !System.Windows.Forms.Application.OpenForms.OfType<ShowCaller>().Any()));
        }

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
