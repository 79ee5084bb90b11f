/*
 * Two tests. The first hosts the program's Service1 on net.tcp port 8000 and checks its replies
 * directly. It then has the shared tray program send a caller there through SendToReceiver and
 * checks that no message starting with SendToReceiver was logged. The second launches the tray
 * program through the Media Center add-in on its own thread, clicks Exit in the tray menu, and
 * expects Launch to return and the window to be disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Microsoft.MediaCenter.Hosting;
using WcfService;
using Xunit;
using static W7CallerID.Tests.TrayProgram;

namespace W7CallerID.Tests
{
    /// <summary>
    /// The "Program" collection shares one tray program and runs after "Start" and before "Exit".
    /// </summary>
    [Collection("Program")]
    public class ReceiverServiceTests
    {
        [Fact]
        public void Service1GivesTheCallersNameBackToTheTrayProgramsSend()
        {
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 1000000 };
            binding.ReaderQuotas.MaxArrayLength = 1000000;
            // Hosted by type, so Service1 objects are created by WCF rather than passed in.
            var host = new ServiceHost(typeof(Service1));
            host.AddServiceEndpoint(typeof(IService), binding, "net.tcp://localhost:8000");
            // Opened on a throwaway thread for the reason given on OnItsOwnThread.
            OnItsOwnThread(host.Open);
            try
            {
                IService receiver = Client<IService>("net.tcp://localhost:8000");
                Assert.Equal("Ana", receiver.Call(new CallerID { Name = "Ana", Number = "912345678" }));
                // Service1 answers Logs with null and accepts HangUp without a reply to check.
                Assert.Null(receiver.Logs("", ""));
                receiver.HangUp(0);

                int logged = Logged.Count;
                // SendToReceiver is reached by reflection, with the host and the port passed as
                // strings.
                OnItsOwnThread(() => Call(Server, "SendToReceiver", new CallerID { Name = "Ana", Number = "912345678" }, "localhost", "8000"));
                Assert.DoesNotContain(Logged, message => message.StartsWith("SendToReceiver"));
            }
            finally
            {
                // Closed in finally so port 8000 is free for later tests even when an assertion
                // fails.
                OnItsOwnThread(host.Close);
            }
        }
    }

    /// <summary>
    /// Runs last because Exit ends the tray program that every other collection uses.
    /// </summary>
    [Collection("Exit")]
    public class AddInTests
    {
        /// <summary>
        /// The add-in starts a tray program of its own in this process, as Media Center's host
        /// would; its Exit menu item ends it and so ends Launch.
        /// </summary>
        [Fact]
        public void LaunchSetsSingleInstanceAndRunsTheTrayProgramUntilItsExit()
        {
            // Exit disposes every open form, so earlier popups must be gone first.
            ClearData();
            // Exit closes every open window, and Mono hangs closing a popup of another thread.
            WaitForPopupsToClose();
            var host = new AddInHost();
            var addIn = new MyAddIn();
            addIn.Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
            // Launch blocks until the tray program ends, so it runs on its own thread.
            var launch = new Thread(() => addIn.Launch(host));
            launch.Start();
            W7CallerIDServer program = null;
            // The add-in's window is found through OpenForms, and program captures it once it
            // appears.
            Assert.True(Eventually(() => (program = System.Windows.Forms.Application.OpenForms.OfType<W7CallerIDServer>().FirstOrDefault()) != null));
            Assert.True(host.ApplicationContext.SingleInstance);
            var icon = (NotifyIcon)Field(program, "notifyIcon1");
            // Clicked on the window's own thread through Invoke, since the menu belongs to it;
            // index 4 is the Exit item.
            program.Invoke((MethodInvoker)(() => icon.ContextMenu.MenuItems[4].PerformClick()));
            // Launch must return within 20 seconds of the click.
            Assert.True(launch.Join(20000));
            Assert.True(program.IsDisposed);
            addIn.Uninitialize();
        }
    }
}
