/*
 * Runs as a hidden tray application that listens for caller ID on serial modems and on Bluetooth
 * hands-free links. It looks each number up in a local SQL Server Compact database, logs the call,
 * shows a popup, and forwards the call to the configured receivers and email accounts. The
 * constructor prepares the database and settings, opens a WCF endpoint on TCP port 8887, builds
 * the tray menu and calls ConnectModems, which gives every active modem an index: serial modems
 * take the first indexes and Bluetooth modems the rest. That index ties together the static lists
 * mySerialPort, Modems, _SerialData and lastTime and the two hang-up flag arrays.
 * serialPort_DataReceived and ListenBluetooth both parse a number, pass it through
 * CheckPhoneNumber and AddCallerToDataBase, and then start caller_CallReceived, the receiver
 * threads and SendEmail. Hang-up requests go through Hang, and a two-minute timer runs
 * ResetModems.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using WcfService;
using W7CallerID.modules;
using InTheHand.Net.Sockets;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using System.ServiceModel;
using NLog;
using System.ServiceModel.Channels;
using System.Data.SqlServerCe;
using System.Configuration;
using System.ServiceModel.Description;
using System.Net.Mail;
using System.Net;
using System.Management;
using Utilities;

namespace W7CallerID
{

    /// <summary>
    /// The form itself is never shown: OnLoad hides it, and all interaction goes through the tray
    /// icon, the per-call popups and the WCF service. Most state is static so that the nested
    /// CallerIdService and static helpers such as Hang and hangupwait can reach it.
    /// </summary>
    public class W7CallerIDServer : System.Windows.Forms.Form
    {
        /// <summary>
        /// One NLog logger shared by instance methods, static helpers and the nested service;
        /// caught exceptions in this class are reported through it, mostly as message text only.
        /// </summary>
        static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Indexed by modem index. Serial modems get an opened port. Bluetooth modems get an
        /// unopened SerialPort that carries only the port name, so indexes still line up with
        /// Modems. ConnectModems replaces the whole list on each reload.
        /// </summary>
        private static List<System.IO.Ports.SerialPort> mySerialPort = new List<System.IO.Ports.SerialPort>();
        /// <summary>
        /// Text received from each serial modem, accumulated across DataReceived events until a
        /// caller ID block can be cut out of it. It is cleared after a CID line or after a number
        /// is reported.
        /// </summary>
        private static  List<string> _SerialData = new List<string>();
        private static string path;
        /// <summary>
        /// Long-lived entity context created in the constructor and used by the menu handlers,
        /// ConnectModems, ResetModems and SendEmail. CheckPhoneNumber, AddCallerToDataBase and Hang
        /// open their own contexts instead.
        /// </summary>
        protected W7CallerIDEntities W7Content;
        protected string initCallerId;
        /// <summary>
        /// One ModemEntry per active modem, in the same index order as mySerialPort.
        /// serialPort_DataReceived matches a port name against it to find the index, and hangupwait
        /// and caller_CallReceived read the init string from it.
        /// </summary>
        static List<ModemEntry> Modems = new List<ModemEntry>();
        /// <summary>
        /// Active receivers, refreshed by ConnectModems. The receiver name decides how a call is
        /// forwarded: a name containing "(WEB)" is a URL template, "(Speak)" marks an argument
        /// template for the popup program, and anything else is a host name for a WCF call.
        /// </summary>
        private static List<receiver> ReceiverList = new List<receiver>();
        /// <summary>
        /// Account identifier set by CheckSettings, either from the stored settings row or from a
        /// local network adapter address. It is copied into each reported CallerID and handed to
        /// the Register dialog.
        /// </summary>
        private static string MacAddress = "";
        /// <summary>
        /// Key value copied into each CallerID. It is taken from the settings row, recomputed with
        /// DatabaseIndex after the Register dialog returns true, or cleared when it returns false.
        /// </summary>
        private static string key = "";
        /// <summary>
        /// When false, calls are still popped up, forwarded and emailed, but with placeholder name,
        /// number and line, and nothing is written to the database. The Register result sets it,
        /// and ShowRegister forces it back to true within 30 days of the start date.
        /// </summary>
        private static Boolean AuthAndUpdate = true;
        /// <summary>
        /// Set when CheckSettings, ConnectModems or ResetModems hits an exception.
        /// </summary>
        private static bool hasError = false;
        /// <summary>
        /// True while hangupwait is sending its command sequence for that modem index, so repeated
        /// requests for the same index are ignored. The array covers indexes 0 to 9.
        /// </summary>
        private static bool[] hangingUp = new bool[10];
        /// <summary>
        /// Hang-up requests for Bluetooth modems. Hang sets the flag, and the ListenBluetooth loop
        /// consumes and clears it after its next read. The array covers indexes 0 to 14.
        /// </summary>
        private static bool[] hangUp = new bool[15];
        /// <summary>
        /// Current Bluetooth client per modem index. ConnectModems swaps in a new dictionary, and
        /// each listener compares its own snapshot against this field by reference to learn that it
        /// has been replaced.
        /// </summary>
        private static Dictionary<int, BluetoothClient> bluetoothClients = new Dictionary<int, BluetoothClient>();
        /// <summary>
        /// Time of the last CID line seen per modem index. A CID line that arrives within 5 seconds
        /// of the previous one does not produce a number.
        /// </summary>
        private static List<DateTime> lastTime= new List<DateTime>();
        /// <summary>
        /// True only when the Debug app setting is exactly "YES". It gates the logging of Bluetooth
        /// errors, which are otherwise swallowed without a trace.
        /// </summary>
        private static bool Debug = false;
        /// <summary>
        /// Call duration in seconds, default 5, loaded from the settings hash column. It is passed
        /// to ShowCaller and into CallerID.Duration, sets how many ATA commands the Bluetooth loop
        /// sends, and is multiplied by 1000 for the *DUR* placeholder.
        /// </summary>
        private static int callDurationStatic = 5;
        /// <summary>
        /// A System.Timers timer, so Elapsed fires on a thread-pool thread. It fires every 120000
        /// ms, that is every two minutes, to resend modem init commands.
        /// </summary>
        private static System.Timers.Timer reloadTimer =new System.Timers.Timer();

        /// <summary>
        /// Stays true while the program runs. OnExitClick and Dispose clear it so that Bluetooth
        /// listener loops stop at their next check.
        /// </summary>
        private bool exitProgram = true;
        static readonly Guid _guid = new Guid("11111111-1111-1111-1111-111111111111");

        private NotifyIcon notifyIcon1;
        private ContextMenu contextMenu;

        /// <summary>
        /// Windows Forms and the tray icon need a single-threaded apartment. Application.Run keeps
        /// the message loop alive until OnExitClick calls Application.Exit.
        /// </summary>
        [STAThread]
        public static void Main() 
        {
            Application.Run(new W7CallerIDServer());
        }

        /// <summary>
        /// Startup order matters. The database file must exist before InicilizeDataBase creates the
        /// settings table, and CheckSettings reads that table. W7Content must exist before
        /// ConnectModems uses it, and noname.jpg must exist before any call loads it as the default
        /// picture.
        /// </summary>
        public W7CallerIDServer()
        {
            string strData = String.Format("{0} {1}:\t Open Correctly", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString());
            _logger.Info(strData);

            // Ends the first other process whose name contains this text, before anything else
            // runs.
            KillProcess("w7ab.vshost");

            // A missing key yields null, which is not "YES", so Debug stays false.
            if (System.Configuration.ConfigurationManager.AppSettings["Debug"] == "YES")
            {
                Debug = true;
            }
            else
            {
                Debug = false;
            }

            try
            {
                string fileDB = "";
                string fileMD = "";
                // When the database is missing from the common documents folder but the bundled
                // template exists next to the program, the template is copied into place with
                // overwrite on. Any failure is only logged and startup continues.
                bool dbExists = SystemHelper.FileExistsInCommonDocuments(@"W7CallerID.sdf", out fileDB);
                bool mdExists = SystemHelper.FileExistsInAppDirectory(@"W7CallerID.md", out fileMD);
                if (!dbExists && mdExists)
                {
                    System.IO.File.Copy(fileMD, fileDB, true);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Erro ao actualizar BD: " + ex.Message);
            }
            
            // Must run before CheckSettings. On a database without the logs.line column, it adds
            // that column and creates the settings table that CheckSettings reads.
            InicilizeDataBase();
            try
            {
                string dbFile = SystemHelper.GetConfigFilePath();
                // Shrink reclaims unused space in the database file at every start; a failure is
                // only logged.
                SqlCeEngine en = new SqlCeEngine(dbFile);
                en.Shrink();
            }
            catch (Exception ex)
            {
                _logger.Error("Erro ao reduzir a BD: " + ex.Message);
            }
            
            CheckSettings();
            try
            {
                // The 10,000,000-byte limits bound the size of Logs replies, which can hold up to
                // 1000 rows, each with a caller image. Security mode None turns off both transport
                // and message security on this endpoint.
                NetTcpBinding tcpBinding = new NetTcpBinding();
                tcpBinding.MaxBufferSize = 10000000;
                tcpBinding.MaxBufferPoolSize = 10000000;
                tcpBinding.MaxReceivedMessageSize = 10000000;
                tcpBinding.ReaderQuotas.MaxArrayLength = 10000000;
                tcpBinding.Security.Mode = SecurityMode.None;
                // Passing the type lets WCF create the single CallerIdService instance that its
                // ServiceBehavior asks for. The empty base-address list works because the endpoint
                // below has an absolute address.
                ServiceHost myservice = new ServiceHost(typeof(CallerIdService), new Uri[0]);
                // Clients reach the service over net.tcp on port 8887 of the local machine, under
                // the path CallerID. If Open fails, only the error is logged and the tray app runs
                // without the service.
                myservice.AddServiceEndpoint(typeof(WcfService.IService), tcpBinding, "net.tcp://localhost:8887/CallerID");
                myservice.Open();
            }
            catch (Exception ex)
            {
                _logger.Error("Erro ao iniciar WCF: " + ex.Message);
            }
            
            W7Content = new W7CallerIDEntities(SystemHelper.GetConnectionString());            
            // Per-user data folder that holds the default caller picture; the Logs subfolder is
            // created below it.
            string pathdados = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\W7CallerID";
            if (!Directory.Exists(pathdados))
            {
                Directory.CreateDirectory(pathdados);
            }
            // The default picture comes from an embedded resource and is written only when the
            // file is absent. Its file creation time later serves as the start date in
            // GetActiveSinceDate, so deleting the file gives a new date at the next start.
            string noname = pathdados + @"\noname.jpg";
            if (!File.Exists(noname))
            {
                Assembly _assembly = Assembly.GetExecutingAssembly();
                Stream _imageStream = _assembly.GetManifestResourceStream("W7CallerID.noname.jpg");
                Image img = Image.FromStream(_imageStream, false, false);
                img.Save(noname, System.Drawing.Imaging.ImageFormat.Jpeg);
            }

            // Folder for the raw per-line serial logs written by serialPort_DataReceived.
            path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\W7CallerID\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Each menu item maps to one handler: "Change Number" opens the Logs form and
            // "Receivers" opens the Callers form.
            contextMenu = new ContextMenu();
            contextMenu.MenuItems.Add("Change Number", new EventHandler(OnLogsClick));
            contextMenu.MenuItems.Add("Receivers", new EventHandler(OnCallersClick));
            contextMenu.MenuItems.Add("Settings", new EventHandler(OnSettingsClick));
            contextMenu.MenuItems.Add("About", new EventHandler(OnAboutClick));
            contextMenu.MenuItems.Add("Exit", new EventHandler(OnExitClick));

            // The icon is loaded from the current working directory at 40x40. This step has no try
            // block, so a missing file makes the constructor throw and the application does not
            // start.
            Icon ic = new Icon("LogoGalvaNix-Multisite-SocialMedia-2.ico", 40, 40);
            notifyIcon1 = new NotifyIcon();
            notifyIcon1.Text = "W7CallerID";
            notifyIcon1.Icon = ic;
            notifyIcon1.ContextMenu = contextMenu;
            notifyIcon1.Visible = true;
            // ConnectModems runs once the tray icon is visible, and then the timer starts its
            // two-minute cycle.
            ConnectModems();
            reloadTimer.Elapsed += new System.Timers.ElapsedEventHandler(reloadTimer_Elapsed);
            reloadTimer.Interval = 120000;
            reloadTimer.Enabled = true;
        }

        /// <summary>
        /// Shows the registration dialog and applies its result. The day count is taken from
        /// noname.jpg's creation time. Example: if that file is 10 days old and the dialog returns
        /// false, key is cleared but AuthAndUpdate is set back to true because days is at most 30.
        /// At 40 days, the same answer leaves AuthAndUpdate false.
        /// </summary>
        public void ShowRegister(object sender, EventArgs e)
        {
            Register r = new Register(MacAddress);
            r.ShowDialog();
            AuthAndUpdate = r.ValueFromParent;
            TimeSpan timeDiff = DateTime.Now - GetActiveSinceDate();
            double days = timeDiff.TotalDays;

            if (AuthAndUpdate)
            {
                key = MacAddress.DatabaseIndex();
            }
            else
            {
                key = string.Empty;
            }

            if (days <= 30)
            {
                AuthAndUpdate = true;
            }
        }

        /// <summary>
        /// When About returns ValueFromParent true, the handler goes straight into ShowRegister.
        /// Any exception in either dialog closes the whole application.
        /// </summary>
        private void OnAboutClick(Object o, EventArgs e)
        {
            try
            {
                About help = new About();
                help.ShowDialog();
                if (help.ValueFromParent)
                {
                    ShowRegister(o, e);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(" OnAboutClick -> " + ex.Message);
                OnExitClick(o, e);
            }
            
        }

        /// <summary>
        /// Opens the receivers dialog modally; as with the other menu handlers, a failure exits the
        /// application.
        /// </summary>
        private void OnCallersClick(Object o, EventArgs e)
        {
            try
            {
                Callers callers = new Callers("");
                callers.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.Error(" OnCallersClick -> " + ex.Message);
                OnExitClick(o, e);
            }            
        }

        /// <summary>
        /// Opens the Logs dialog from the "Change Number" menu item; a failure exits the
        /// application.
        /// </summary>
        private void OnLogsClick(Object o, EventArgs e)
        {
            try
            {
                Logs l = new Logs();
                l.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.Error(" OnLogsClick -> " + ex.Message);
                OnExitClick(o, e);
            }            
        }

        /// <summary>
        /// Runs on its own thread for each call, so the listener is not blocked while the popup is
        /// open. ShowCaller gets the modem's serial port, init string and the call duration. If the
        /// popup closes with ValueFromParent true, the line is hung up unless a hang-up for that
        /// index is already running. For Bluetooth modems, the port handed over is the unopened
        /// placeholder.
        /// </summary>
        private void caller_CallReceived(WcfService.CallerID cid, int ModemID)
        {
            try
            {
                ShowCaller sc = new ShowCaller(cid, ModemID, mySerialPort[ModemID], Modems[ModemID].InitString(), callDurationStatic);
                sc.ShowDialog();
                if (sc.ValueFromParent)
                {
                    if (!hangingUp[ModemID])
                    {
                        HangUp(ModemID);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Concat(" caller_CallReceived -> ", e.Message));
            }            
        }

        /// <summary>
        /// Closes the serial ports, shows Settings, then reloads the duration and reconnects
        /// everything. The first loop counts the active modems in the database to decide how many
        /// ports, by index, to close. ValueFromParent is read before ShowDialog, so it reflects the
        /// dialog's state right after construction. When it is false, the application exits
        /// instead, with the ports already closed.
        /// </summary>
        private void OnSettingsClick(Object o, EventArgs e)
        {
            try
            {
                int t = 0;
                var a = from b in W7Content.modems
                        where b.IsActive == true
                        select b;

                foreach (var m in a)
                {
                    if (mySerialPort.Count > 0 && mySerialPort[t] != null)
                    {
                        mySerialPort[t].Close();
                    }
                    t++;
                }

                Settings s = new Settings();
                if (s.ValueFromParent)
                {
                    // Stopping the timer means no new ResetModems run starts while the ports are
                    // being rebuilt.
                    reloadTimer.Stop();
                    s.ShowDialog();

                    // Each settings row overwrites the value, so the last row read decides the
                    // duration. A non-numeric hash makes Convert throw, and the catch exits the
                    // application.
                    foreach (var c in W7Content.settings)
                    {
                        callDurationStatic = Convert.ToInt32(c.hash);
                    }

                    ConnectModems();
                    reloadTimer.Start();
                }
                else
                {
                    OnExitClick(o, e);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("OnSettingsClick" + ex.Message);
                OnExitClick(o, e);
            }

            
        }

        /// <summary>
        /// Hiding the form before the base OnLoad keeps both the window and the taskbar button from
        /// appearing; only the tray icon remains.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            Visible = false;
            ShowInTaskbar = false;

            base.OnLoad(e);
        }

        /// <summary>
        /// Clearing exitProgram first lets the Bluetooth listener threads leave their loops;
        /// Application.Exit then ends the message loop started in Main.
        /// </summary>
        private void OnExitClick(Object o, EventArgs e)
        {
            exitProgram = false;
            Application.Exit();
        }

        /// <summary>
        /// Disposing the tray icon removes it from the notification area, and clearing exitProgram
        /// stops the listener loops.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                exitProgram = false;
                notifyIcon1.Dispose();
            }

            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Runs on a SerialPort worker thread whenever data arrives, so one caller ID block may
        /// come in several pieces. Text is accumulated per modem in _SerialData, and each known
        /// layout is tried on the whole buffer. Any exception is logged and the buffer is kept for
        /// the next event. That includes a block whose closing newline has not arrived yet, because
        /// IndexOf then returns -1 and Substring throws.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int CorrectModem = 0;
            var Serial = (SerialPort)sender;
            string _name = "";
            // Finds the modem index by port name. With no match, the index stays 0 and data is
            // read from modem 0's port. With duplicate port names, the last entry wins.
            foreach (ModemEntry m in Modems)
            {
                if (Serial.PortName == m.Port)
                {
                    CorrectModem = m.Id();
                    _name = m.Name;
                }
            }

            try
            {
                string indata = mySerialPort[CorrectModem].ReadExisting();
                _SerialData[CorrectModem] = _SerialData[CorrectModem] + indata;

                // The raw text is appended to a DebugLog file named after the modem in the Logs
                // folder on every event, before any parsing and whatever the Debug setting.
                using (StreamWriter stream = System.IO.File.AppendText(path + @"\DebugLog" + _name + @".txt"))
                {
                    Log(indata, stream);
                    stream.Close();
                }

                string num = string.Empty;
                string caller = string.Empty;
                string test = string.Empty;

                // Layout with a DDN header. The +5 skips "NMBR=", and the length runs to the next
                // newline. Example: in "DDN:\nNMBR=912345678\n", NMBR sits at 5, the text starts
                // at 10 and the newline is at 19, giving 19-5-5 = 9 characters, "912345678". Only
                // caller is set here, so this block alone does not report a call.
                if (_SerialData[CorrectModem].Contains("DDN:"))
                {
                    test = _SerialData[CorrectModem].Replace("NAME=NOT DELIVERED", "");

                    caller = test.Substring(test.IndexOf("NMBR") + 5, test.IndexOf("\n", test.IndexOf("NMBR")) - test.IndexOf("NMBR") - 5);
                    caller = caller.Trim();

                    double d;
                    // The caller text is normalised only when it parses as a number; a name is
                    // left as it is.
                    if (double.TryParse(caller, out d))
                    {
                        caller = NormalizeNumber(caller);
                    }
                }

                // Layout with spaced fields, where +7 skips "NMBR = ". A literal "NMBR=NONE" is
                // removed first so that IndexOf finds the spaced field. This sets num, which
                // triggers the report below.
                if (_SerialData[CorrectModem].Contains("NMBR ="))
                {
                    test = _SerialData[CorrectModem].Replace("NMBR=NONE", "");
                    num = test.Substring(test.IndexOf("NMBR") + 7, test.IndexOf("\n", test.IndexOf("NMBR")) - test.IndexOf("NMBR") - 7);
                    num = num.Trim();
                    num = NormalizeNumber(num);
                }

                // Same spaced layout for the name; the result replaces any caller text found
                // above.
                if (_SerialData[CorrectModem].Contains("NAME ="))
                {
                    test = _SerialData[CorrectModem].Replace("NAME=NOT DELIVERED", "");
                    caller = test.Substring(test.IndexOf("NAME") + 7, test.IndexOf("\n", test.IndexOf("NAME")) - test.IndexOf("NAME") - 7);
                    caller = caller.Trim();
                }
                
                // Compact CID layout. Every letter O in the buffer is turned into a zero before
                // the number is cut out, and NUL characters are stripped. Inside the 5-second
                // window nothing is parsed, but the buffer is still cleared and lastTime updated,
                // so each repeat restarts the window.
                if (_SerialData[CorrectModem].Contains("CID"))
                {
                    if (DateTime.Now > lastTime[CorrectModem].AddSeconds(5))
                    {
                        test = _SerialData[CorrectModem].Replace(@"O", "0");
                        num = test.Substring(test.IndexOf("NMBR") + 7, test.IndexOf("\n", test.IndexOf("NMBR")) - test.IndexOf("NMBR") - 7);
                        num = num.Trim().Replace("\0", "");
                        num = NormalizeNumber(num);
                        caller = num;
                    }

                    _SerialData[CorrectModem] = string.Empty;
                    lastTime[CorrectModem] = DateTime.Now;
                }

                // A non-empty num is what turns the parsed text into a reported call. From here
                // the flow matches the Bluetooth path in ListenBluetooth.
                if (num != string.Empty)
                {
       
                    WcfService.CallerID cid = new WcfService.CallerID();
                    cid.Id = CorrectModem;
                    cid.Host = Environment.MachineName;
                    cid.Mac = MacAddress;
                    cid.Key = key;
                    cid.Duration = callDurationStatic;

                    // When AuthAndUpdate is true, the parsed values are used, and CheckPhoneNumber
                    // may replace the name and image from the caller table and hang up a blocked
                    // number. Otherwise fixed placeholder text is sent.
                    if (AuthAndUpdate)
                    {
                        cid.Name = caller;
                        cid.Number = num;
                        cid.Line = _name;
                        cid = CheckPhoneNumber(cid, CorrectModem);
                    }
                    else
                    {
                        cid.Name = "Restricted attempt - Version Trial Expired";
                        cid.Number = "Unknown";
                        cid.Line = "Unknown";
                    }

                    // Cleared again so the same block is not reported on the next DataReceived
                    // event.
                    _SerialData[CorrectModem] = string.Empty;

                    // Callers without a stored picture get noname.jpg scaled to 200x200. The image
                    // loaded from the file is disposed afterwards, because Image.FromFile holds
                    // the file until then.
                    if (cid.Image == null)
                    {
                        Size size = new Size(200, 200);
                        Image noname = Image.FromFile(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\W7CallerID\noname.jpg");
                        cid.Image = new Bitmap(noname, size);
                        noname.Dispose();
                    }

                    if (AuthAndUpdate)
                    {
                        AddCallerToDataBase(cid, CorrectModem);
                    }   
                    
                    // Each thread start, here and for the receivers, is followed by a 200 ms pause
                    // that blocks this event thread.
                    Thread ts = new Thread(delegate() { caller_CallReceived(cid, CorrectModem); });
                    ts.Start();
                    Thread.Sleep(200);

                    // The receiver name picks the route: "(WEB)" sends a web request, "(Speak)"
                    // starts the popup program, and anything else is treated as a host for a WCF
                    // call on the receiver's port.
                    foreach (var a in ReceiverList)
                    {
                        ThreadStart forward;
                        if (a.name.Contains("(WEB)")) { forward = new ThreadStart(delegate() { uriCall(cid, a.name); }); }
                        else if (a.name.Contains("(Speak)")) { forward = new ThreadStart(delegate() { popupCall(cid, a.name); }); }
                        else { forward = new ThreadStart(delegate() { SendToReceiver(cid, a.name, a.port.ToString()); }); }
                        Thread myThread = new Thread(forward);
                        myThread.Start();
                        Thread.Sleep(200);
                    }

                    // Email is sent on this thread only after all popup and receiver threads have
                    // been started.
                    SendEmail(cid);
                }

            }
            catch (Exception ex)
            {
                _logger.Error(" serialPort_DataReceived -> " + ex.Message);
            }

        }

        /// <summary>
        /// Looks up the number in the caller table with a fresh context. A match replaces the name,
        /// even with a null stored name, and a stored picture is scaled to 200x200. A blocked
        /// caller also triggers a hang-up on this modem unless one is already running. Errors are
        /// logged, and the CallerID comes back with whatever was set before the error.
        /// </summary>
        private WcfService.CallerID CheckPhoneNumber(WcfService.CallerID cid, int CorrectModem)
        {
            W7CallerIDEntities database;
            try
            {
                database = new W7CallerIDEntities(SystemHelper.GetConnectionString());

                var r = from d in database.callers where d.caller_number == cid.Number orderby d.caller_number select d;
                if (r.Count() > 0)
                {
                    caller _r = r.First();
                    if (_r != null)
                    {
                        if (_r.caller_blocked)
                        {
                            if (!hangingUp[CorrectModem])
                            {
                                HangUp(CorrectModem);
                            }
                        }
                        cid.Name = _r.caller_name;

                        if (_r.caller_image != null)
                        {
                            Size size = new Size(200, 200);
                            cid.Image = new Bitmap(byteArrayToImage(_r.caller_image), size);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("CheckPhoneNumber " + e.Message);
            }

            return cid;
        }

        /// <summary>
        /// Writes one logs row for the call and links it to the caller found or created by
        /// FindCallerIDInDatabase. The row id is the value NextId returns for log_id plus the modem
        /// index: if NextId gives 120, a call on modem 2 is stored as 122. Any failure is logged
        /// and the call goes unrecorded.
        /// </summary>
        private void AddCallerToDataBase(WcfService.CallerID c, int CorrectModem)
        {
            try
            {
                int callerId = FindCallerIDInDatabase(c);
                W7CallerIDEntities database = new W7CallerIDEntities(SystemHelper.GetConnectionString());
                log logToSave = new log();
                int id = (database.logs.NextId(x => x.log_id) + CorrectModem);
                logToSave.log_id = id;
                logToSave.log_time = DateTime.Now;
                logToSave.caller_id = callerId;
                logToSave.line = c.Line;
                database.logs.AddObject(logToSave);
                database.SaveChanges();
            }
            catch (Exception e)
            {
                _logger.Error("AddCallerToDataBase " + e.Message);
            }
        }

        /// <summary>
        /// Returns the caller_id for an exact number match; 0 from SingleOrDefault means no match.
        /// Then a caller row is created with the current number and name, using the id NextId gives
        /// for caller_id. Two rows sharing the number make SingleOrDefault throw, and that
        /// exception reaches the catch in AddCallerToDataBase.
        /// </summary>
        private int FindCallerIDInDatabase(WcfService.CallerID CallerID)
        {
            W7CallerIDEntities database;
            int callerId;
            database = new W7CallerIDEntities(SystemHelper.GetConnectionString());
            var callerIds = from d in database.callers
                            where d.caller_number == CallerID.Number
                            select d.caller_id;

            callerId = callerIds.SingleOrDefault<int>();

            if (callerId == 0)
            {
                caller cal = new caller();
                cal.caller_number = CallerID.Number;
                cal.caller_name = CallerID.Name;

                var id = database.callers.NextId(x => x.caller_id);
                cal.caller_id = id;
                database.callers.AddObject(cal);
                database.SaveChanges();
                callerId = id;
            }
            return callerId;
        }

        /// <summary>
        /// Builds a new channel for every call to net.tcp host:port, with no path and no security.
        /// It sends the CallerID, then closes the proxy and the factory. Its 1,000,000-byte limits
        /// are a tenth of those on this application's own endpoint. A receiver that cannot be
        /// reached only produces a logged error.
        /// </summary>
        private void SendToReceiver(WcfService.CallerID c, string host, string port)
        {
            try
            {
                NetTcpBinding tcpBinding = new NetTcpBinding();
                tcpBinding.MaxBufferSize = 1000000;
                tcpBinding.MaxBufferPoolSize = 1000000;
                tcpBinding.MaxReceivedMessageSize = 1000000;
                tcpBinding.ReaderQuotas.MaxArrayLength = 1000000;
                tcpBinding.Security.Mode = SecurityMode.None;
                ChannelFactory<WcfService.IService> factory = new ChannelFactory<WcfService.IService>(tcpBinding, "net.tcp://" + host + ":" + port);
                WcfService.IService proxy = factory.CreateChannel();
                proxy.Call(c);
                ((ICommunicationObject)proxy).Close();
                factory.Close();
            }
            catch (Exception e)
            {
                _logger.Error("SendToReceiver " + e.Message);
            }
        }

        /// <summary>
        /// Sends one message per row of the emails table, from that row's sender account through
        /// its SMTP host and port. SSL is on, and the row's sender and password serve as
        /// credentials. When a picture exists, it is attached as a JPEG with content id "image", so
        /// the img tag pointing at cid:image shows it inline. A failing row is logged and the next
        /// row is still tried.
        /// </summary>
        private void SendEmail(WcfService.CallerID c)
        {
            string dt;
            foreach (var a in W7Content.emails)
            {
                try
                {
                    MailMessage msg = new MailMessage();
                    msg.From = new MailAddress(a.from, "W7CallerID");
                    msg.To.Add(a.to);
                    // Timestamp prefix shared by both views of the message.
                    dt = String.Format("{0} {1}: \t", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString());
                    AlternateView plainView = AlternateView.CreateAlternateViewFromString(dt + "<b>LINE: </b>" + c.Line + " <b>NUMBER: </b>" + c.Number + " <b>NAME: </b>" + c.Name, null, "text/plain");
                    AlternateView htmlView = null;
                    if (c.Image != null)
                    {
                        htmlView = AlternateView.CreateAlternateViewFromString(dt + "<b><BR>LINE</b>:" + c.Line + "<b><BR>NUMBER: </b> " + c.Number + "<b><BR>NAME: </b>" + c.Name + "<BR><img src=\"cid:image\">", null, "text/html");

                    }
                    else
                    {
                        htmlView = AlternateView.CreateAlternateViewFromString(dt + "<b><BR>LINE</b>:" + c.Line + "<b><BR>NUMBER: </b> " + c.Number + "<b><BR>NAME: </b>" + c.Name, null, "text/html");
                    }

                    string Folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\galvanix";
                    if (!Directory.Exists(Folder))
                    {
                        Directory.CreateDirectory(Folder);
                    }

                    if (c.Image != null)
                    {
                        // The stream is rewound after saving so that LinkedResource reads the JPEG
                        // from its start.
                        MemoryStream MS = new MemoryStream();
                        c.Image.Save(MS, ImageFormat.Jpeg);
                        MS.Position = 0;
                        LinkedResource img = new LinkedResource(MS, "image/jpeg");
                        img.ContentId = "image";
                        htmlView.LinkedResources.Add(img);
                    }

                    msg.Subject = "W7CallerID " + c.Number;
                    msg.AlternateViews.Add(plainView);
                    msg.AlternateViews.Add(htmlView);
                    SmtpClient SmtpServer = new SmtpClient(a.smtp, (int)a.port);
                    SmtpServer.EnableSsl = true;
                    SmtpServer.Credentials = new System.Net.NetworkCredential(a.from, a.password);
                    SmtpServer.Send(msg);
                }
                catch (Exception e)
                {
                    _logger.Error("SendEmail " + e.Message);
                }
            }
        }

        /// <summary>
        /// Public entry for hanging up a line by modem index; it does nothing while a hang-up is
        /// already running on that index.
        /// </summary>
        public void HangUp(int ModemID)
        {
            if (!hangingUp[ModemID])
            {
                Hang(ModemID);
            }
        }

        /// <summary>
        /// One-time schema upgrade keyed on a single check. If logs has no line column, the column
        /// is added and the settings table is created in the same step. A database that already has
        /// the column is left untouched. Errors here are caught neither in this method nor in the
        /// constructor.
        /// </summary>
        private void InicilizeDataBase()
        {
            var connectionString = SystemHelper.GetConfigFilePath();

            using (var connection = new System.Data.SqlServerCe.SqlCeConnection(connectionString))
            {
                connection.Open();

                if (!DoesFieldExist(connection, "line"))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = "ALTER TABLE logs ADD line varchar(50)";
                        command.ExecuteNonQuery();
                        command.CommandText = "CREATE TABLE settings([setting_id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,[account] varchar(255),[key] varchar(50),[hash] varchar(5),[activedate] DATETIME )";
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Checks INFORMATION_SCHEMA for the named column on the logs table only. The name is bound
        /// as a parameter, and ExecuteScalar returns null when no row matches.
        /// </summary>
        static bool DoesFieldExist(System.Data.SqlServerCe.SqlCeConnection connection, string field)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'logs' AND COLUMN_NAME = @column";
                command.Parameters.AddWithValue("@column", field);
                var result = command.ExecuteScalar();
                return result != null;
            }
        }

        /// <summary>
        /// Settles the account identity, the key and the registration state at startup. The first
        /// settings row supplies account and key. The account counts as supported when its key
        /// equals DatabaseIndex of any local adapter address; otherwise MacAddress falls back to
        /// this machine's address. With no settings row, a new row is written with this machine's
        /// address, the default duration and the current time as its active date.
        /// </summary>
        private void CheckSettings()
        {
            bool supportedAccount = false;            
            string myMacAddress = string.Empty;
            List<string> macAddresses = SystemHelper.GetMacAddresses(ref myMacAddress);
            MacAddress = myMacAddress;
            W7CallerIDEntities database = new W7CallerIDEntities(SystemHelper.GetConnectionString());

            var result = database.settings.Select(x => x);
            if (result.Count() > 0)
            {
                setting s = result.First();
                MacAddress = s.account;
                key = s.key;
                foreach (string macAddress in macAddresses)
                {
                    if (s.key == macAddress.DatabaseIndex())
                    {
                        supportedAccount = true;
                    }
                }
            }

            if (!supportedAccount)
            {
                MacAddress = myMacAddress;
            }
            try
            {
                var result1 = database.settings.Select(x => x);
                if (result1.Count() > 0)
                {
                    setting s = result1.First();
                    if (s != null)
                    {
                        // The hash column holds the duration in seconds as text. A non-numeric
                        // value throws into the catch and skips the date and registration steps.
                        callDurationStatic = Convert.ToInt32(s.hash);
                        // The active date is moved back to noname.jpg's creation time when that
                        // time is earlier; the change stays in the context and is not saved here.
                        // Example: a stored date 10 days ago and a file created 40 days ago give
                        // days = 40, so an unsupported account sees the Register dialog.
                        if (GetActiveSinceDate() <= s.activedate)
                        {
                            s.activedate = GetActiveSinceDate();
                        }
                        TimeSpan timeDiff = DateTime.Now - s.activedate;
                        double days = timeDiff.TotalDays;
                        key = s.key;
                        if (!supportedAccount && days > 30)
                        {
                            Register r = new Register(MacAddress);
                            r.ShowDialog();
                            AuthAndUpdate = r.ValueFromParent;
                            if (AuthAndUpdate)
                            {
                                key = MacAddress.DatabaseIndex();
                            }
                            else
                            {
                                key = string.Empty;
                            }
                        }
                    }
                }
                else
                {
                    setting set = new setting();
                    set.account = MacAddress;
                    set.hash = callDurationStatic.ToString();
                    set.activedate = DateTime.Now;
                    database.settings.AddObject(set);
                    database.SaveChanges();
                }
            }
            catch (Exception e)
            {
                _logger.Error("CheckSettings " + e.Message);
                hasError = true;
            }
        }

        /// <summary>
        /// The creation time of the default picture serves as the start date for the 30-day checks.
        /// A missing file gives the default time .NET reports, far in the past, so the day count
        /// comes out very large.
        /// </summary>
        private DateTime GetActiveSinceDate()
        {
            FileInfo f = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\W7CallerID\noname.jpg");
            return f.CreationTime;
        }

        /// <summary>
        /// Classifies the modem index by walking the active modems in the same two groups
        /// ConnectModems uses, serial ones first, and counting. Example: with two serial modems and
        /// one Bluetooth modem, index 2 is reached only in the second loop, so the flag for
        /// ListenBluetooth is set. Index 0 or 1 queues hangupwait on the thread pool instead. The
        /// mapping holds only while both queries return rows in the same order as in ConnectModems.
        /// </summary>
        private static void Hang(int ModemID)
        {
            bool isBluetooth = false;
            W7CallerIDEntities database;
            database = new W7CallerIDEntities(SystemHelper.GetConnectionString());
            int count = 0;
            var result = from d in database.modems
                         where d.IsActive == true && d.port.Contains("HUAWEI")
                         select d;

            foreach (modem mRes in result)
            {
                if (count == ModemID)
                {
                    isBluetooth = false;
                }
                count++;
            }

            var result2 = from d in database.modems
                          where d.IsActive == true && d.port.Contains("HUAWEI") == false
                          select d;

            foreach (modem mRes in result2)
            {
                if (count == ModemID)
                {
                    isBluetooth = true;
                }
                count++;
            }

            if (!isBluetooth)
            {
                WaitCallback myDelegate = new WaitCallback(delegate(object o) { hangupwait(ModemID); });
                ThreadPool.QueueUserWorkItem(myDelegate);
            }
            else
            {
                hangUp[ModemID] = true;
            }
        }
 
        /// <summary>
        /// Scans every process whose name contains the text and shows its main module name in a
        /// message box for each match; returns true if any process matched.
        /// </summary>
        private bool IsWindowOpen(string windowName)
        {
            bool ret = false;
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName.Contains(windowName))
                {
                    string pf = process.MainModule.ModuleName;
                    MessageBox.Show(pf);
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true when another process runs under the current process's name.
        /// </summary>
        private bool isAlreadyRunning(string name)
        {
            Process currentProcess = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (process.Id != currentProcess.Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Kills only the first matching process other than the current one and returns true; false
        /// means nothing matched.
        /// </summary>
        public static bool KillProcess(string name)
        {
            foreach (Process proc in Process.GetProcesses())
            {
                if (Process.GetCurrentProcess().Id != proc.Id && proc.ProcessName.Contains(name))
                {
                    proc.Kill();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the external popup program with the receiver name as its argument template. When
        /// a picture exists, it is saved as a JPEG to the Screenshot folder, or to a popup folder
        /// under the common documents when that setting is empty. The file is named from the number
        /// plus the modem index: 912345678 on modem 2 gives 9123456782.jpg. The duration
        /// placeholder gets milliseconds, so 5 becomes 5000.
        /// </summary>
        void popupCall(WcfService.CallerID c, string uri)
        {
            try
            {
                string path = string.Empty;
                if (System.Configuration.ConfigurationManager.AppSettings["Screenshot"] == "")
                {
                    path = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments) + @"\popup";
                }
                else
                {
                    path = System.Configuration.ConfigurationManager.AppSettings["Screenshot"];
                }

                string pathname = string.Empty;

                if (c.Image != null)
                {
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    pathname = c.Number + c.Id + ".jpg";
                    path = path + @"\" + pathname;
                    c.Image.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                }

                // Text values are quoted-argument escaped. *IMAGEM* gets only the file name,
                // without the folder.
                uri = uri.Replace(@"*TEL*", EscapeArgument(c.Number));
                uri = uri.Replace(@"*NUM*", EscapeArgument(c.Line));
                uri = uri.Replace(@"*NOME*", EscapeArgument(c.Name));
                uri = uri.Replace(@"*DUR*", (c.Duration * 1000).ToString());
                uri = uri.Replace(@"*IMAGEM*", EscapeArgument(pathname));


                // No shell is used, so the executable name is resolved by the normal process
                // search. CreateNoWindow ends up true because the later assignment wins.
                ProcessStartInfo info = new ProcessStartInfo();
                info.CreateNoWindow = false;
                info.UseShellExecute = false;
                info.FileName = @"W7CallerIDPopup.exe";
                info.CreateNoWindow = true;
                info.Arguments = uri;

                Process.Start(info);
            }
            catch (Exception ex)
            {
                _logger.Error("popupCall " + ex.Message);
            }
        }

        /// <summary>
        /// Escapes a value for Windows command-line parsing without adding quotes. Backslashes
        /// before a quote are doubled and the quote itself is escaped; trailing backslashes are
        /// doubled so that a closing quote in the template stays a quote. Examples: a"b becomes
        /// a\"b, a\"b becomes a\\\"b, and C:\x\ becomes C:\x\\. Null or empty values come back
        /// unchanged, and since spaces are not protected, the template has to quote the placeholder
        /// for such a value to stay one argument.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(value, @"(\\+)$", "$1$1");
        }

        /// <summary>
        /// Requests the receiver name used as a URL template. Placeholders get URL-escaped values,
        /// with a null name treated as empty, and the duration in milliseconds. *IMAGEM* gets a
        /// localhost address built from the machine name and the saved picture's file name. The
        /// response body is ignored; an error status throws and is logged.
        /// </summary>
        void uriCall(WcfService.CallerID c, string uri)
        {
            try
            {
                string path = string.Empty;
                if (System.Configuration.ConfigurationManager.AppSettings["Screenshot"] == "")
                {
                    path = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments) + @"\popup";
                }
                else
                {
                    path = System.Configuration.ConfigurationManager.AppSettings["Screenshot"];
                }

                string pathname = string.Empty;

                if (c.Image != null)
                {
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    pathname = c.Number + c.Id + ".jpg";
                    path = path + @"\" + pathname;
                    c.Image.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                }

                uri = uri.Replace(@"*TEL*", Uri.EscapeDataString(c.Number));
                uri = uri.Replace(@"*NUM*", Uri.EscapeDataString(c.Line));
                uri = uri.Replace(@"*NOME*", Uri.EscapeDataString(c.Name ?? ""));
                uri = uri.Replace(@"*DUR*", (c.Duration * 1000).ToString());
                uri = uri.Replace(@"*IMAGEM*", "http://localhost/" + Environment.MachineName + "/" + pathname);
                System.Net.WebRequest req = System.Net.WebRequest.Create(uri);
                System.Net.WebResponse resp = req.GetResponse();
                resp.Close();
            }
            catch (Exception ex)
            {
                _logger.Error("uriCall " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. ResetModems is moved to a new thread so the handler
        /// returns at once, which means a new run can start while an earlier one is still going.
        /// </summary>
        void reloadTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Thread thread1 = new Thread(() =>
            {
                ResetModems();
            });
            thread1.Start();
        }

        /// <summary>
        /// Keeps one Bluetooth hands-free connection to a phone open, using portNumber as the
        /// device address, and feeds its call reports into the same call pipeline as the serial
        /// modems. The outer loop reconnects after any drop or failure, waiting 5 seconds after a
        /// failed attempt. Both loops end when the program exits.
        /// </summary>
        private void ListenBluetooth(string portNumber, string ModemName, int ModemID)
        {
            // ConnectModems closes this listener's client and starts new listeners in its place.
            Dictionary<int, BluetoothClient> clients = bluetoothClients;
            try
            {
                // The comparison is by reference: once ConnectModems swaps in a new dictionary,
                // this snapshot no longer matches and no reconnect is tried.
                while (exitProgram && clients == bluetoothClients)
                {
                    var address = BluetoothAddress.Parse(portNumber);
                    var service = BluetoothService.Handsfree;
                    var ep = new BluetoothEndPoint(address, service);
                    BluetoothClient cli = new BluetoothClient();
                    // The client is registered under the dictionary's lock, the same object
                    // ConnectModems locks while it closes old clients.
                    lock (clients) clients[ModemID] = cli;
                    try
                    {
                        cli.Connect(ep);
                        Stream stream = cli.GetStream();

                        Byte[] data = new Byte[1024];
                        Byte[] readbuffer = new Byte[200];
                        int bytes = 0;
                        String responseData = String.Empty;

                        // Opening handshake: AT, AT+CLCC=1, AT+CGMI and AT+CGMM, each followed by
                        // one blocking read of at most 200 bytes whose reply is not inspected.
                        responseData = "AT\x000D";
                        data = System.Text.Encoding.ASCII.GetBytes(responseData);
                        stream.Write(data, 0, data.Length);
                        stream.Read(readbuffer, 0, readbuffer.Length);
                        responseData = System.Text.Encoding.ASCII.GetString(readbuffer, 0, readbuffer.Length);
                        responseData = "AT+CLCC=1\x000D";
                        data = System.Text.Encoding.ASCII.GetBytes(responseData);
                        stream.Write(data, 0, data.Length);
                        stream.Read(readbuffer, 0, readbuffer.Length);
                        responseData = System.Text.Encoding.ASCII.GetString(readbuffer, 0, readbuffer.Length);
                        responseData = "AT+CGMI\x000D";
                        data = System.Text.Encoding.ASCII.GetBytes(responseData);
                        stream.Write(data, 0, data.Length);
                        stream.Read(readbuffer, 0, readbuffer.Length);
                        responseData = System.Text.Encoding.ASCII.GetString(readbuffer, 0, readbuffer.Length);
                        responseData = "AT+CGMM\x000D";
                        data = System.Text.Encoding.ASCII.GetBytes(responseData);
                        stream.Write(data, 0, data.Length);
                        stream.Read(readbuffer, 0, readbuffer.Length);
                        responseData = System.Text.Encoding.ASCII.GetString(readbuffer, 0, readbuffer.Length);
                        // modemInit marks that a number has just been reported; tempblockDuration
                        // counts the ATA commands still to send for it.
                        bool modemInit = false;
                        int tempblockDuration = 10;

                        while (exitProgram && clients == bluetoothClients)
                        {
                            try
                            {
                                // Blocking read of up to 200 bytes. A read error or a zero-byte
                                // read leaves the inner loop, closes the client and lets the outer
                                // loop reconnect.
                                bytes = stream.Read(readbuffer, 0, readbuffer.Length);
                            }
                            catch (Exception e)
                            {
                                if (Debug)
                                {
                                    _logger.Error(" BLE" + ModemName + "-> " + e.Message);
                                }
                                break;
                            }

                            if (!(bytes > 0))
                                break;

                            responseData = System.Text.Encoding.ASCII.GetString(readbuffer, 0, bytes);
                            // HandleNumbers returns an empty string unless the chunk holds a +CLCC
                            // reply. The number doubles as the caller name until CheckPhoneNumber
                            // finds a stored one.
                            var number = HandleNumbers(responseData);
                            string caller = number;
                            if (number != string.Empty)
                            {
                                // Each reported number restarts the countdown at
                                // callDurationStatic.
                                tempblockDuration = callDurationStatic;

                                try
                                {
                                    modemInit = true;
                                    WcfService.CallerID cid = new WcfService.CallerID();
                                    cid.Id = ModemID;
                                    cid.Host = Environment.MachineName;
                                    cid.Mac = MacAddress;
                                    cid.Key = key;
                                    cid.Duration = callDurationStatic;

                                    if (AuthAndUpdate)
                                    {
                                        cid.Name = caller;
                                        cid.Number = number;
                                        cid.Line = ModemName;
                                        cid = CheckPhoneNumber(cid, ModemID);
                                    }
                                    else
                                    {
                                        cid.Name = "Restricted attempt - Version Trial Expired";
                                        cid.Number = "Unknown";
                                        cid.Line = "Unknown";
                                    }

                                    if (cid.Image == null)
                                    {
                                        Size size = new Size(200, 200);
                                        Image noname = Image.FromFile(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\W7CallerID\noname.jpg");
                                        cid.Image = new Bitmap(noname, size);
                                        noname.Dispose();
                                    }

                                    if (AuthAndUpdate)
                                    {
                                        AddCallerToDataBase(cid, ModemID);
                                    }  
                                    
                                    Thread ts = new Thread(delegate() { caller_CallReceived(cid, ModemID); });
                                    ts.Start();
                                    Thread.Sleep(200);

                                    foreach (var a in ReceiverList)
                                    {
                                        ThreadStart forward;
                                        if (a.name.Contains("(WEB)")) { forward = new ThreadStart(delegate() { uriCall(cid, a.name); }); }
                                        else if (a.name.Contains("(Speak)")) { forward = new ThreadStart(delegate() { popupCall(cid, a.name); }); }
                                        else { forward = new ThreadStart(delegate() { SendToReceiver(cid, a.name, a.port.ToString()); }); }
                                        Thread myThread = new Thread(forward);
                                        myThread.Start();
                                        Thread.Sleep(200);
                                    }

                                    SendEmail(cid);
                                }
                                catch (Exception e)
                                {
                                    if (Debug)
                                    {
                                        _logger.Error("BLE" + ModemName + "-> " + e.Message);
                                    }
                                }
                            }
                            // An OK anywhere in the chunk is answered with a plain AT.
                            if (responseData.Contains("OK"))
                            {
                                string sendInput = "AT\x000D";
                                data = System.Text.Encoding.ASCII.GetBytes(sendInput);
                                stream.Write(data, 0, data.Length);
                            }
                            // From the pass that reports a number, each pass waits one second and
                            // sends ATA, the standard answer command, until the countdown reaches
                            // zero. A pass happens only after a read returns. So with
                            // callDurationStatic at 5, at most five ATA commands go out, paced by
                            // incoming data plus one second each.
                            if (modemInit && tempblockDuration > 0)
                            {
                                tempblockDuration--;
                                System.Threading.Thread.Sleep(1000);
                                string sendInput = "ATA\x000D";
                                data = System.Text.Encoding.ASCII.GetBytes(sendInput);
                                stream.Write(data, 0, data.Length);
                            }
                            // A RING stops the ATA countdown. This check comes after the ATA step,
                            // so the pass that sees RING has already sent one ATA.
                            if (responseData.Contains("RING"))
                            {
                                modemInit = false;
                            }
                            // Serves a hang-up request from Hang by sending AT+VTD=1, cancelling
                            // the countdown and clearing the flag. A request is therefore acted on
                            // only when data next arrives.
                            if (hangUp[ModemID])
                            {
                                string sendInput = "AT+VTD=1\x000D";
                                data = System.Text.Encoding.ASCII.GetBytes(sendInput);
                                stream.Write(data, 0, data.Length);
                                modemInit = false;
                                hangUp[ModemID] = false;
                            }
                        }
                        try
                        {
                            cli.Close();
                        }
                        catch (Exception e)
                        {
                            if (Debug)
                            {
                                _logger.Error("BLE" + ModemName + "-> " + e.Message);
                            }                            
                        }
                    }
                    catch (Exception e)
                    {
                        if (Debug)
                        {
                            _logger.Error("BLE" + ModemName + "-> " + e.Message);
                        }
                        
                        // After a failed connect or handshake, the client is closed and the thread
                        // waits 5 seconds before the outer loop retries.
                        try
                        {
                            cli.Close();
                            System.Threading.Thread.Sleep(5000);
                        }
                        catch (Exception e1)
                        {
                            if (Debug)
                            {
                                _logger.Error("BLE" + ModemName + "-> " + e1.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Debug)
                {
                    _logger.Error(" ListenBluetooth -> " + e.Message);
                }
            }
        }

        /// <summary>
        /// The MemoryStream is left open because GDI+ needs the source stream for as long as the
        /// image lives.
        /// </summary>
        private Image byteArrayToImage(byte[] byteArrayIn)
        {
            MemoryStream ms = new MemoryStream(byteArrayIn);
            return Image.FromStream(ms);
        } 

        /// <summary>
        /// Normalises a number. Leading 1 characters are stripped, then a leading 351 and then a
        /// leading 001 are removed. Numbers longer than 10 characters are cut to their last 10
        /// after a prefix collapse; shorter ones only have a leading "Anonymous" replaced by a
        /// fixed token. Example: "351912345678" loses 351 and returns "912345678". Strings under 3
        /// characters make Substring throw, and the catch returns the value as trimmed so far.
        /// </summary>
        private string NormalizeNumber(string num)
        {
            try
            {
                num = num.TrimStart('1');
                if (num.Substring(0, 3) == "351")
                {
                    num = num.Substring(3, num.Length - 3);
                }
                if (num.Substring(0, 3) == "001")
                {
                    num = num.Substring(3, num.Length - 3);
                }
                if (num.Length > 10)
                {
                    // Above 11 characters, a leading 2 followed by three digits 1-9 becomes a
                    // single 2, so "2123456789012" gives "2456789012". At exactly 11, three
                    // leading digits 3-9 become 9; otherwise the string keeps its last 10, so
                    // "02345678901" gives "2345678901". When a collapse leaves fewer than 10
                    // characters, Substring throws and the catch returns the collapsed string.
                    if (num.Length > 11)
                    {
                        num = Regex.Replace(num, @"^2[1-9]{3}", "2");

                    }
                    else
                    {
                        num = Regex.Replace(num, @"^[3-9]{3}", "9");
                    }
                    num = num.Substring(num.Length - 10, 10);
                }
                else
                {
                    num = Regex.Replace(num, @"^Anonymous", "p1QRGvtYI3I");
                }

            }
            catch (Exception ex)
            {
                _logger.Error("NormalizeNumber " + ex.Message);
            }

            return num;
        }

        /// <summary>
        /// Designer-style setup that sets the client size, the form icon from the form's resources
        /// and the form name.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(W7CallerIDServer));
            this.SuspendLayout();
            // 
            // W7CallerIDServer
            // 
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "W7CallerIDServer";
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Writes a timestamp header line and then the message, and flushes; an empty message
        /// writes nothing.
        /// </summary>
        public static void Log(string logMessage, TextWriter w)
        {
            if (logMessage != string.Empty)
            {
                w.WriteLine(" Data: " + DateTime.Now.ToString() + Environment.NewLine);
                w.WriteLine(logMessage);
                w.Flush();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread queued by Hang. hangingUp is set first, so new requests for
        /// this index are ignored until the finally block clears it. Nine commands follow, each
        /// with the port's NewLine and a 500 ms pause, 1000 ms after the last one, about 5 seconds
        /// in all. Then the port is closed, reopened and sent the init string plus AT+VTD=1. If a
        /// step throws and the port is still open, it is reopened and sent the init string plus
        /// PHS=2 instead.
        /// </summary>
        static void hangupwait(int i)
        {
            hangingUp[i] = true;

            try
            {
                mySerialPort[i].WriteLine("ATZ");
                System.Threading.Thread.Sleep(500);
                mySerialPort[i].WriteLine("ati");
                System.Threading.Thread.Sleep(500);
                mySerialPort[i].WriteLine("AT+GMM");
                System.Threading.Thread.Sleep(500);
                mySerialPort[i].WriteLine("AT+MS=?");
                System.Threading.Thread.Sleep(500);
                mySerialPort[i].WriteLine("AT+GCAP");
                System.Threading.Thread.Sleep(500);
                mySerialPort[i].WriteLine("AT&V");
                System.Threading.Thread.Sleep(500);
                mySerialPort[i].WriteLine("AT&F");
                System.Threading.Thread.Sleep(500);
                mySerialPort[i].WriteLine("AT+VTD=?");
                System.Threading.Thread.Sleep(500);
                mySerialPort[i].WriteLine("AT");
                System.Threading.Thread.Sleep(1000);
                if (mySerialPort[i].IsOpen)
                {
                    mySerialPort[i].Close();
                    mySerialPort[i].Open();
                    mySerialPort[i].WriteLine(Modems[i].InitString() + "AT+VTD=1\x000D");
                }
            }
            catch (Exception e)
            {
                if (mySerialPort[i].IsOpen)
                {
                    mySerialPort[i].Close();
                    mySerialPort[i].Open();
                    mySerialPort[i].WriteLine(Modems[i].InitString() + "PHS=2\x000D");
                }
                _logger.Error("HangUpDelegate " + e.Message);
            }
            finally
            {
                hangingUp[i] = false;
            }
        }

        /// <summary>
        /// Rebuilds every modem and receiver connection from the database. A fresh Bluetooth
        /// dictionary is installed before the old clients are closed under the old dictionary's
        /// lock. Every serial port is closed and the list replaced. Serial modems open first at 8N1
        /// with no handshake and 500 ms timeouts, taking indexes from 0; Bluetooth modems follow
        /// with their listener threads. An error opening one serial port is logged and the loop
        /// continues; other errors abort the rebuild.
        /// </summary>
        private void ConnectModems()
        {
            try
            {
                // StoreWins reloads the receiver rows from the database, overwriting any values
                // held in this context.
                W7Content.Refresh(RefreshMode.StoreWins, W7Content.receivers);
                ReceiverList.Clear();
                Dictionary<int, BluetoothClient> oldClients = bluetoothClients;
                bluetoothClients = new Dictionary<int, BluetoothClient>();
                lock (oldClients) foreach (BluetoothClient client in oldClients.Values) client.Close();

                foreach (receiver r in W7Content.receivers)
                {
                    if (r.IsActive)
                    {
                        ReceiverList.Add(r);
                    }
                }

                // On the first call Modems is empty, so the modem rows are not refreshed; later
                // calls clear the list and reload the modem rows from the store.
                if (Modems.Count > 0)
                {
                    Modems.Clear();
                    W7Content.Refresh(RefreshMode.StoreWins, W7Content.modems);
                }
                foreach (SerialPort port in mySerialPort) port.Close();
                mySerialPort = new List<SerialPort>();
                int ModemIndex = 0;

                var result = from b in W7Content.modems where b.IsActive == true && b.port.Contains("HUAWEI") select b;
                foreach (modem p in result)
                {
                    lastTime.Add(DateTime.Now);
                    if (mySerialPort.Count > ModemIndex)
                    {
                        if (mySerialPort[ModemIndex] != null)
                        {
                            mySerialPort[ModemIndex].Close();
                        }
                    }
                    else
                    {
                        mySerialPort.Add(new System.IO.Ports.SerialPort());
                    }

                    _SerialData.Add("");
                    // Every serial port shares serialPort_DataReceived, which tells them apart by
                    // port name.
                    mySerialPort[ModemIndex].DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);

                    ModemEntry ms = new ModemEntry();
                    ms.Port = p.port;
                    ms.Name = p.name;
                    ms.SetId(ModemIndex);
                    ms.SetInitString(p.initString);
                    Modems.Add(ms);

                    if (!mySerialPort[ModemIndex].IsOpen)
                    {
                        try
                        {
                            mySerialPort[ModemIndex].PortName = p.port;
                            mySerialPort[ModemIndex].BaudRate = p.BaudRate;
                            mySerialPort[ModemIndex].Parity = System.IO.Ports.Parity.None;
                            mySerialPort[ModemIndex].DataBits = 8;
                            mySerialPort[ModemIndex].StopBits = System.IO.Ports.StopBits.One;
                            mySerialPort[ModemIndex].Handshake = System.IO.Ports.Handshake.None;
                            mySerialPort[ModemIndex].ReadTimeout = 500;
                            mySerialPort[ModemIndex].WriteTimeout = 500;
                            mySerialPort[ModemIndex].Open();

                            // The stored init string is sent alone and then as a prefix to three
                            // further commands, with 100, 200 and 400 ms pauses. WriteLine adds
                            // the port's NewLine after each explicit carriage return.
                            mySerialPort[ModemIndex].WriteLine(p.initString + "\x000D");
                            System.Threading.Thread.Sleep(100);
                            mySerialPort[ModemIndex].WriteLine(p.initString + "WCMS=0\x000D");
                            System.Threading.Thread.Sleep(200);
                            mySerialPort[ModemIndex].WriteLine(p.initString + "WOPEN=1\x000D");
                            System.Threading.Thread.Sleep(400);
                            mySerialPort[ModemIndex].WriteLine(p.initString + "WUCALLPRO=0\x000D");
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Erro ao ligar o modem -> " + e.Message);
                        }
                    }
                    ModemIndex++;
                }

                var result2 = from b in W7Content.modems where b.IsActive == true && b.port.Contains("HUAWEI") == false select b;

                foreach (modem modem in result2)
                {
                    lastTime.Add(DateTime.Now);
                    _SerialData.Add("");
                    ModemEntry ms = new ModemEntry();
                    ms.Port = modem.port;
                    ms.Name = modem.name;
                    ms.SetId(ModemIndex);
                    ms.SetInitString(modem.initString);
                    Modems.Add(ms);
                    // The unopened SerialPort, holding only the port name, keeps the indexes
                    // aligned with Modems, so mySerialPort[ModemID] stays valid for Bluetooth
                    // indexes.
                    mySerialPort.Add(new System.IO.Ports.SerialPort());
                    mySerialPort[ModemIndex].PortName = modem.port;
                    // ModemIndex is copied into modemId so the thread keeps this modem's index
                    // while ModemIndex keeps growing.
                    int modemId = ModemIndex;
                    Thread listenThread = new Thread(delegate() { ListenBluetooth(modem.port, modem.name, modemId); });
                    listenThread.Start();
                    System.Threading.Thread.Sleep(200);
                    ModemIndex++;
                }

            }
            catch(Exception ex)
            {
                _logger.Error("ConnectModems " + ex.Message);
                hasError = true;
            }
        }

        /// <summary>
        /// Runs every two minutes from the timer on its own thread and resends init commands to the
        /// serial modems only. It walks them in ConnectModems order, so i matches their indexes.
        /// Modems whose init string is "BLE" are closed, reconfigured and reopened before two
        /// commands. The others get the init string plus "=0" and "FCLASS=1" without being
        /// reopened. A failure on one modem is logged and the next modem is still tried.
        /// </summary>
        private void ResetModems()
        {
            try
            {
                int i = 0;
                var result = from b in W7Content.modems where b.IsActive == true && b.port.Contains("HUAWEI") select b;

                foreach (modem modem in result)
                {
                    if (modem.initString == "BLE")
                    {
                        try
                        {
                            mySerialPort[i].Close();
                            System.Threading.Thread.Sleep(100);
                            mySerialPort[i].PortName = modem.port;
                            mySerialPort[i].BaudRate = modem.BaudRate;
                            mySerialPort[i].Parity = System.IO.Ports.Parity.None;
                            mySerialPort[i].DataBits = 8;
                            mySerialPort[i].StopBits = System.IO.Ports.StopBits.One;
                            mySerialPort[i].Handshake = System.IO.Ports.Handshake.None;
                            mySerialPort[i].ReadTimeout = 500;
                            mySerialPort[i].WriteTimeout = 500;
                            mySerialPort[i].Open();

                            mySerialPort[i].WriteLine(modem.initString + "WCMS=0");
                            System.Threading.Thread.Sleep(100);
                            mySerialPort[i].WriteLine(modem.initString + "WOPEN=1");
                        }
                        catch (Exception e)
                        {
                            _logger.Error("ResetModems " + e.Message);
                        }
                        i++;
                        continue;
                    }
                    try
                    {
                        mySerialPort[i].WriteLine(modem.initString + "=0");
                        System.Threading.Thread.Sleep(100);
                        mySerialPort[i].WriteLine(modem.initString + "FCLASS=1");
                    }
                    catch (Exception e)
                    {
                        _logger.Error("ResetModems " + e.Message);
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("ResetModems " + ex.Message);
                hasError = true;
            }
        }

        /// <summary>
        /// Extracts the number from a +CLCC reply as the text between the first two double quotes
        /// in the chunk, then normalises it. Example: +CLCC: 1,1,4,0,0,"912345678",129 gives
        /// 912345678. Without a closing quote, Substring throws, the empty catch swallows it, and
        /// the empty result means no call.
        /// </summary>
        private string HandleNumbers(string responseData)
        {

            string caller = string.Empty;

            if (responseData.Contains("+CLCC:"))
            {
                try
                {
                    caller = responseData.Substring(responseData.IndexOf("\"") + 1, responseData.IndexOf(@"""", responseData.IndexOf("\"") + 1) - responseData.IndexOf("\"") - 1);
                    caller = caller.Trim().Replace("\"", "");
                    caller = NormalizeNumber(caller);
                }
                catch
                {
                }
            }

            return caller;
        }

        /// <summary>
        /// One service instance serves all clients, and Multiple concurrency lets their calls run
        /// in parallel. Logs opens its own context per call, and HangUp works on the static hang-up
        /// state.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private class CallerIdService : WcfService.IService
        {
            /// <summary>
            /// Returns up to 1000 logged calls, newest first, each with its caller row's name,
            /// number and image. days counts back from now, and an empty value means 36500 days.
            /// phoneFilter is text the number must contain, and an empty value means 351. Example:
            /// days "7" with an empty filter returns the last week's calls whose number contains
            /// 351. A non-numeric days throws back to the client.
            /// </summary>
            public List<WcfService.Log> Logs(string days, string phoneFilter)
            {
                int dayInt = 36500;
                if (days !="")
                {
                    dayInt = Convert.ToInt32(days);
                }

                DateTime DateDif = DateTime.Now.AddDays(-dayInt);

                string Filter = "351";
                if (phoneFilter != "")   
                {
                    Filter = phoneFilter;
                }

                var database = new W7CallerIDEntities(SystemHelper.GetConnectionString());
                var r = from d in database.logs.Include("caller")
                        where d.log_time >= DateDif && d.caller.caller_number.Contains(Filter)
                        orderby d.log_time descending
                        select new WcfService.Log()
                        {
                            Date = d.log_time,
                            Name = d.caller.caller_name,
                            Phone = d.caller.caller_number,
                            Image = d.caller.caller_image,
                            Line = d.line
                        };

                return r.Take(1000).ToList();
            }

            public string Call(WcfService.CallerID CallerID)
            {
                return string.Empty;
            }

            /// <summary>
            /// Lets a remote client hang up a line by modem index, with the same in-progress guard
            /// as the instance HangUp.
            /// </summary>
            public void HangUp(int ModemID)
            {
                if (!W7CallerIDServer.hangingUp[ModemID])
                {
                    W7CallerIDServer.Hang(ModemID);
                }
            }

        }

    }

}
