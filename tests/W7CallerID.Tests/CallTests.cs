/*
 * Tests the running tray program's server by reaching its private members through Call and Field.
 * Each test saves modems, callers, receivers or email rows, reconnects the modems, and feeds a
 * phone or serial device modem text. It then polls with Eventually for the result: logged calls, a
 * popup, hang-up commands, web, receiver and mail deliveries. Constructor and Dispose both clear
 * the data. Dispose also reconnects the modems, so a test never inherits another test's lines. The
 * last two theories call the number parsers directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static W7CallerID.Tests.TrayProgram;

namespace W7CallerID.Tests
{
    /// <summary>
    /// Shares the "Program" collection with LicenceTests and LogServiceTests, so xUnit runs these
    /// classes one at a time; they share one server, one database and its static fields.
    /// </summary>
    [Collection("Program")]
    public class CallTests : IDisposable
    {
        public CallTests()
        {
            Assert.NotNull(Server);
            // Every test starts from emptied tables.
            ClearData();
        }

        public void Dispose()
        {
            // Popups are waited out before the data under them is cleared.
            WaitForPopupsToClose();
            ClearData();
            // Reconnecting after the clear lets go of the ports and phone links this test's modems
            // opened.
            Call(Server, "ConnectModems");
        }

        [Fact]
        public void BluetoothCallIsLoggedOnTheModemsLine_AnUnknownCallerIsAddedFirst()
        {
            // Caller id 7 owns 912345678, so a ring from that number must be logged against id 7
            // and not as a new caller.
            AddCaller(7, "912345678", "Ana", Jpeg(Color.Red));
            // Connect names the modem "Phone " plus port minus 47100, so 47101 gives the "Phone 1"
            // checked below.
            using (PlayedPhone phone = Connect("00:11:22:33:44:01", 47101))
            {
                phone.Ring("912345678");
                Assert.True(Eventually(() => LineOfCallFrom(7) == "Phone 1"), LoggedText);
                WaitForPopupsToClose();

                phone.Ring("934567890");
                // The unknown 934567890 gets a new caller row whose name is the number itself.
                Assert.True(Eventually(() => Database().logs.Any(l => l.caller.caller_number == "934567890")), LoggedText);
                Assert.Equal("934567890", Database().callers.Single(c => c.caller_number == "934567890").caller_name);
                // The second ring added no call to caller 7.
                Assert.Equal(1, Database().logs.Count(l => l.caller_id == 7));

                // A short read after a longer one holding a call is no second call.
                WaitForPopupsToClose();
                // One read holding both a RING and a +CLCC line with caller 7's quoted number
                // counts as one call.
                phone.Send("\r\nRING\r\n\r\n+CLCC: 1,1,4,0,0,\"912345678\",129\r\n");
                Assert.True(Eventually(() => Database().logs.Count(l => l.caller_id == 7) == 2), LoggedText);
                // Count splits on "AT\r", so its piece count minus one is how many times the
                // program has written it.
                int answers = Count(phone.Received, "AT\r");
                phone.Send("\r\nOK\r\n");
                // The program answers the lone OK with another AT, yet logs nothing new for it.
                Assert.True(Eventually(() => Count(phone.Received, "AT\r") > answers), LoggedText);
                Assert.Equal(2, Database().logs.Count(l => l.caller_id == 7));

                // Reconnecting, as saving the settings does, ends the old listener: the phone is
                // connected anew and its calls come on the line's new name.
                WaitForPopupsToClose();
                // Only one modem row exists, so this renames just this line.
                Sql("W7CallerID.sdf", "UPDATE modems SET name = @p0", "Kitchen");
                Call(Server, "ConnectModems");
                // AT+CGMM has now been sent twice, once by each connect, which shows the phone was
                // connected again.
                Assert.True(Eventually(() => Count(phone.Received, "AT+CGMM") == 2), LoggedText);
                phone.Ring("912345678");
                Assert.True(Eventually(() => Database().logs.Any(l => l.caller_id == 7 && l.line == "Kitchen")), LoggedText);
            }
        }

        [Fact]
        public void PopupShowsTheCallerAndItsHangUpHangsUp()
        {
            AddCaller(8, "912000008", "Bruno", Jpeg(Color.Red));
            using (PlayedPhone phone = Connect("00:11:22:33:44:02", 47102))
            {
                phone.Ring("912000008");
                ShowCaller popup = null;
                // The popup is found among the open ShowCaller forms by its number label; Text
                // reads labels through Invoke on the form's own thread.
                Assert.True(Eventually(() => (popup = System.Windows.Forms.Application.OpenForms.OfType<ShowCaller>().FirstOrDefault(f => Text(f, "numberLabel") == "912000008")) != null), LoggedText);
                Assert.Equal("Bruno", Text(popup, "nameLabel"));
                Assert.Equal("Phone 2", Text(popup, "lineLabel"));
                var picture = (Bitmap)((PictureBox)Field(popup, "picture")).Image;
                // Thresholds instead of exact red allow for JPEG's colour drift in the 200-pixel
                // picture.
                Assert.True(picture.GetPixel(100, 100).R > 200 && picture.GetPixel(100, 100).G < 60);

                // The click runs through Invoke so the button handler runs on the popup's UI
                // thread.
                popup.Invoke((MethodInvoker)(() => ((Button)Field(popup, "hangUpButton")).PerformClick()));
                // Each poll sends another RING before looking for the hang-up command AT+VTD=1
                // among what the phone received.
                Assert.True(Eventually(() => { phone.Send("\r\nRING\r\n"); return phone.Received.Contains("AT+VTD=1"); }), LoggedText);
            }
        }

        [Fact]
        public void BlockedCallerIsHungUpOnTheBluetoothLink()
        {
            // The final true saves the caller as blocked, so the program must send AT+VTD=1
            // without anyone pressing the popup's hang-up button.
            AddCaller(9, "912000009", "Blocked", Jpeg(Color.Blue), true);
            using (PlayedPhone phone = Connect("00:11:22:33:44:03", 47103))
            {
                phone.Ring("912000009");
                Assert.True(Eventually(() => phone.Received.Contains("AT+VTD=1")), LoggedText);
            }
        }

        [Fact]
        public void SerialModemCallIsReadFromItsTextAndLogged()
        {
            // After ClearData this is the only serial modem, so SerialPorts[0] is its port.
            FakeSerialDevice modem = ConnectSerial("HUAWEI1", "Line A");
            Thread.Sleep(5100); // calls come more than 5 s after the modem connected
            string text = "\r\nRING\r\n\r\nDATE = 1214\r\nTIME = 0930\r\nNMBR = 912345678\r\nCID\r\n";
            modem.Send(text);
            // FakeSerialDevice only answers reads and raises no DataReceived, so the handler is
            // called by hand with the port as sender.
            Call(Server, "serialPort_DataReceived", SerialPorts[0], null);
            Assert.True(Eventually(() => Database().logs.Any(l => l.caller.caller_number == "912345678" && l.line == "Line A")), LoggedText);
            // The debug log path joins "DebugLog", the line name and ".txt" with no separator.
            Assert.Contains("NMBR = 912345678", File.ReadAllText(DataFolder + @"\Logs" + @"\DebugLog" + "Line A" + ".txt"));

            // Reconnecting, as saving the settings does, lets go of the old port.
            SerialPort old = SerialPorts[0];
            Call(Server, "ConnectModems");
            // The port object from before ConnectModems was closed by the reconnect.
            Assert.False(old.IsOpen);
        }

        [Fact]
        public void SerialModemNumberWithoutCidLineIsLoggedAgainstTheKnownCaller()
        {
            AddCaller(12, "912345678", "Ana", Jpeg(Color.Red));
            FakeSerialDevice modem = ConnectSerial("HUAWEI3", "Line C");
            modem.Send("\r\nRING\r\n\r\nDATE = 1214\r\nTIME = 0930\r\nNMBR = 912345678\r\n");
            Call(Server, "serialPort_DataReceived", SerialPorts[0], null);
            // Without a CID line the known number still maps to caller 12 on Line C.
            Assert.True(Eventually(() => Database().logs.Any(l => l.caller_id == 12 && l.line == "Line C")), LoggedText);

            // A NAME = field names a new caller and leaves its number as it is.
            WaitForPopupsToClose();
            modem.Send("\r\nRING\r\n\r\nNMBR = 934567890\r\nNAME = Maria\r\n");
            Call(Server, "serialPort_DataReceived", SerialPorts[0], null);
            Assert.True(Eventually(() => Database().logs.Any(l => l.caller.caller_number == "934567890" && l.line == "Line C")), LoggedText);
            // The new caller takes the NAME field, Maria, as its name, and its number stays
            // 934567890.
            Assert.Equal("Maria", Database().callers.Single(c => c.caller_number == "934567890").caller_name);
        }

        [Fact]
        public void SerialModemHangUpWritesItsAtCommandsToItsPort()
        {
            FakeSerialDevice modem = ConnectSerial("HUAWEI2", "Line B");
            // Index 0 is the first saved modem, the only one here.
            Server.HangUp(0);
            Assert.True(Eventually(() => modem.Written.Contains("AT+VTD=?")), LoggedText);
            // The reset ATZ comes before every other command written.
            Assert.StartsWith("ATZ", modem.Written);
            // The static hangingUp flag for modem 0 must drop back to false once the hang-up is
            // done.
            Assert.True(Eventually(() => !((bool[])Field(typeof(W7CallerIDServer), "hangingUp"))[0]));
        }

        [Fact]
        public void ReceiversGetTheCall()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PopupLog));
            // The popup program appends to this file, so it is removed first to hold only this
            // call.
            File.Delete(PopupLog);
            var db = Database();
            db.receivers.AddObject(new receiver { name = "localhost", port = 47201, IsActive = true });
            // Placeholders: *TEL* is the number, *NUM* the line, *NOME* the name, *DUR* the
            // duration, *IMAGEM* the picture link.
            db.receivers.AddObject(new receiver { name = "http://localhost:47202/(WEB)?tel=*TEL*&line=*NUM*&name=*NOME*&dur=*DUR*&picture=*IMAGEM*", port = 8000, IsActive = true });
            // A "(Speak)" receiver starts the popup program with this text's words as its
            // arguments.
            db.receivers.AddObject(new receiver { name = "*TEL* \"*NOME*\" *DUR* (Speak)", port = 8000, IsActive = true });
            db.SaveChanges();
            AddCaller(10, "912000010", "Carla", Jpeg(Color.Red));
            var web = new HttpListener();
            web.Prefixes.Add("http://localhost:47202/");
            web.Start();
            // Accepting starts before the ring, so the program's request is waited for and not
            // refused.
            var request = web.BeginGetContext(null, null);
            using (var receiver = new RecordingReceiver(47201))
            using (PlayedPhone phone = Connect("00:11:22:33:44:04", 47104))
            {
                phone.Ring("912000010");
                Assert.True(Eventually(() => receiver.Calls.Count == 1), LoggedText);
                Assert.Equal("Carla", receiver.Calls[0].Name);
                Assert.Equal("Phone 4", receiver.Calls[0].Line);
                Assert.Equal(200, receiver.Calls[0].Image.Width);

                Assert.True(request.AsyncWaitHandle.WaitOne(20000));
                HttpListenerContext context = web.EndGetContext(request);
                context.Response.Close();
                Assert.Equal("912000010", context.Request.QueryString["tel"]);
                Assert.Equal("Carla", context.Request.QueryString["name"]);
                Assert.Equal("Phone 4", context.Request.QueryString["line"]);
                Assert.Equal("5000", context.Request.QueryString["dur"]);
                // The picture link ends in a file name built from the caller's number.
                Assert.EndsWith("/9120000100.jpg", context.Request.QueryString["picture"]);

                Assert.True(Eventually(() => File.Exists(PopupLog)), LoggedText);
                // The quotes keep the name one argument; the popup program joins its four
                // arguments with tabs.
                Assert.Equal("912000010\tCarla\t5000\t(Speak)", File.ReadAllText(PopupLog).Trim());

                // Each call's web request gets its answer, however many calls came before.
                for (int call = 0; call < 2; call++)
                {
                    request = web.BeginGetContext(null, null);
                    // uriCall waits for the listener's answer, so it runs on its own thread while
                    // the test accepts and closes the response.
                    var send = new Thread(() => Call(Server, "uriCall", receiver.Calls[0], "http://localhost:47202/(WEB)"));
                    send.Start();
                    // The loop sends calls 2 and 3, each needing its own BeginGetContext, checking
                    // that repeated calls are still answered.
                    Assert.True(request.AsyncWaitHandle.WaitOne(20000), "web call " + (call + 2));
                    web.EndGetContext(request).Response.Close();
                    send.Join();
                }
            }
            web.Stop();
        }

        [Fact]
        public void EachEmailsRowGetsTheCallWithThePictureInline()
        {
            var db = Database();
            // Both rows use one SMTP listener, so one ring must deliver two messages there.
            db.emails.AddObject(new email { smtp = "localhost", port = 47203, from = "w7@localhost", to = "one@localhost", password = "secret" });
            db.emails.AddObject(new email { smtp = "localhost", port = 47203, from = "w7@localhost", to = "two@localhost", password = "secret" });
            db.SaveChanges();
            AddCaller(11, "912000011", "Duarte", Jpeg(Color.Red));
            using (var smtp = new SmtpListener(47203))
            using (PlayedPhone phone = Connect("00:11:22:33:44:05", 47105))
            {
                phone.Ring("912000011");
                Assert.True(Eventually(() => smtp.Messages.Count == 2, 40), LoggedText);
                Assert.All(smtp.Messages, message =>
                {
                    Assert.Contains("Subject: W7CallerID 912000011", message);
                    Assert.Contains("cid:image", message);
                    // Header names are compared in lower case, since their case may vary.
                    Assert.Contains("content-id: <image>", message.ToLowerInvariant());
                    Assert.Contains("content-type: image/jpeg", message.ToLowerInvariant());
                });
                // Messages arrive in row order, the first going to one@localhost.
                Assert.Contains("To: one@localhost", smtp.Messages[0]);
            }
        }

        [Theory]
        [InlineData("912345678", "912345678")]
        [InlineData("351912345678", "912345678")]
        [InlineData("001912345678", "912345678")]
        [InlineData("11912345678", "912345678")]
        [InlineData("2123456789012", "2456789012")]
        [InlineData("21234567890", "1234567890")]
        [InlineData("93456789012", "956789012")]
        [InlineData("Anonymous", "p1QRGvtYI3I")]
        [InlineData("12", "2")]
        public void NormalizeNumberStripsPrefixesAndKeepsTenDigits(string number, string normalized)
        {
            // Each case gives a raw number and the exact result NormalizeNumber must return,
            // country and international prefixes such as 351 and 00 removed.
            Assert.Equal(normalized, Call(Server, "NormalizeNumber", number));
        }

        [Theory]
        [InlineData("\r\n+CLCC: 1,1,4,0,0,\"351912345678\",145\r\n", "912345678")]
        [InlineData("\r\nRING\r\n", "")]
        [InlineData("\r\n+CLCC: 1,1,4,0,0\r\n", "")]
        public void HandleNumbersTakesTheQuotedNumberOfAClccLine(string line, string number)
        {
            // The quoted number is taken and normalized, here losing 351; a RING or a +CLCC line
            // with no quoted number gives an empty string.
            Assert.Equal(number, Call(Server, "HandleNumbers", line));
        }

        /// <summary>
        /// The same path the popup program writes, since both run from this directory.
        /// </summary>
        private static string PopupLog => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "W7CallerIDPopup.txt");

        /// <summary>
        /// The server's static list of open serial ports, in the order ConnectModems opened them.
        /// </summary>
        private static List<SerialPort> SerialPorts => (List<SerialPort>)Field(typeof(W7CallerIDServer), "mySerialPort");

        private static string Text(Form form, string label) => (string)form.Invoke((Func<string>)(() => ((Label)Field(form, label)).Text));

        private static string LineOfCallFrom(int callerId) => Database().logs.Where(l => l.caller_id == callerId).Select(l => l.line).FirstOrDefault();

        /// <summary>
        /// Counts occurrences by splitting: "xAT\rAT\r" gives three pieces, so two.
        /// </summary>
        private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

        /// <summary>Saves an active Bluetooth modem for that phone and reconnects the modems.</summary>
        private static PlayedPhone Connect(string address, int port)
        {
            var phone = new PlayedPhone(port);
            var db = Database();
            // The Bluetooth address goes in the port column; ConnectModems then connects it.
            db.modems.AddObject(new modem { name = "Phone " + (port - 47100), port = address, BaudRate = 115200, IsActive = true });
            db.SaveChanges();
            Call(Server, "ConnectModems");
            return phone;
        }

        /// <summary>Saves an active serial modem, reconnects the modems and puts a device behind its port.</summary>
        private static FakeSerialDevice ConnectSerial(string port, string name)
        {
            var db = Database();
            db.modems.AddObject(new modem { name = name, port = port, BaudRate = 115200, IsActive = true, initString = "AT" });
            db.SaveChanges();
            Call(Server, "ConnectModems");
            // The fake device is attached only after ConnectModems, because the port object exists
            // only then; it replaces the port's stream and marks it open.
            return new FakeSerialDevice(SerialPorts[0]);
        }
    }
}
