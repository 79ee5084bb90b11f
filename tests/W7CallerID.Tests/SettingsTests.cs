/*
 * Tests of the Settings window and its helpers, driven by reflection through TrayProgram's Call,
 * Field, SetField, Control and Modal. The constructor seeds one modem, one receiver and one email
 * row and has the shared tray program reconnect. Dispose clears the tables, puts the stored
 * duration and the static callDurationStatic back to 5, and reconnects again, so each test starts
 * from the same state. The tests cover saving edited grids, row validation, the serial terminal,
 * importing Google contacts from a text file, SaveCaller's merge of new and known numbers, and
 * NormalizePhoneNumber.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static W7CallerID.Tests.TrayProgram;

namespace W7CallerID.Tests
{
    [Collection("Program")]
    public class SettingsTests : IDisposable
    {
        public SettingsTests()
        {
            // Touching Server forces the Lazy to start the tray program, which copies the database
            // template, before the database is used.
            Assert.NotNull(Server);
            ClearData();
            var db = Database();
            // The modem's port holds a Bluetooth address string, not a serial port name.
            db.modems.AddObject(new modem { name = "Phone 6", port = "00:11:22:33:44:06", BaudRate = 9600, IsActive = true, speech = false });
            db.receivers.AddObject(new receiver { name = "localhost", port = 8000, IsActive = true });
            db.emails.AddObject(new email { smtp = "smtp.localhost", port = 587, from = "w7@localhost", to = "one@localhost" });
            db.SaveChanges();
            // Makes the tray program reload the rows just seeded.
            Call(Server, "ConnectModems");
        }

        public void Dispose()
        {
            ClearData();
            // The settings table's hash column holds the call duration as text, as the duration
            // assertion in the first test shows.
            Sql("W7CallerID.sdf", "UPDATE settings SET hash = @p0", "5");
            // callDurationStatic is static, so a test's saved duration would otherwise carry over
            // to later tests.
            SetField(typeof(W7CallerIDServer), "callDurationStatic", 5);
            Call(Server, "ConnectModems");
        }

        [Fact]
        public void SettingsShowsAndSavesTheModemsReceiversEmailsAndDuration_ThenTheProgramReconnects()
        {
            // Modal opens Settings through the tray menu, and the handler runs inside that
            // window's message loop.
            Modal(() => ClickMenu("Settings"), settings =>
            {
                var bluetooth = Control<DataGridView>(settings, "bluetoothGrid");
                // The Bluetooth grid's cells are name, address, IsActive and speech, in that
                // order.
                Assert.Equal(new object[] { "Phone 6", "00:11:22:33:44:06", true, false }, bluetooth.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                var receivers = Control<DataGridView>(settings, "receiversGrid");
                Assert.Equal(new object[] { "localhost", 8000, true }, receivers.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                Assert.True(receivers.Columns[1].ReadOnly);
                var emails = Control<DataGridView>(settings, "emailsGrid");
                Assert.Equal("one@localhost", emails.Rows[0].Cells["to"].Value);

                // A DataGridView indexer takes the column first, then the row: here column 0 of
                // row 0, the name.
                bluetooth[0, 0].Value = "Phone six";
                // Column 2 is the receiver's IsActive.
                receivers[2, 0].Value = false;
                emails.Rows[0].Cells["smtp"].Value = "mail.localhost";
                Control<ComboBox>(settings, "durationComboBox").SelectedIndex = 0;
                // Invoked directly with a null sender; saving hides the window, as the next line
                // checks.
                Call(settings, "saveButton_Click", null, EventArgs.Empty);
                Assert.False(settings.Visible);
            });
            modem saved = Database().modems.Single();
            // The baud rate comes back as 115200 although 9600 was seeded.
            Assert.Equal(new object[] { "Phone six", "00:11:22:33:44:06", 115200, true }, new object[] { saved.name, saved.port, saved.BaudRate, saved.IsActive });
            Assert.False(Database().receivers.Single().IsActive);
            Assert.Equal("mail.localhost", Database().emails.Single().smtp);
            string duration = Database().settings.Single().hash;
            Assert.Equal(Convert.ToInt32(duration), Field(typeof(W7CallerIDServer), "callDurationStatic"));
            // After saving, the tray program has reconnected: its one modem carries the new name,
            // and ReceiverList is empty because the only receiver is now inactive.
            Assert.Equal("Phone six", ((System.Collections.IList)Field(typeof(W7CallerIDServer), "Modems")).Cast<modules.ModemEntry>().Single().Name);
            Assert.Empty((System.Collections.IList)Field(typeof(W7CallerIDServer), "ReceiverList"));

            // Reopened and closed with closeButton: closing without saving leaves the stored name
            // unchanged.
            Modal(() => ClickMenu("Settings"), settings => Call(settings, "closeButton_Click", null, EventArgs.Empty));
            Assert.Equal("Phone six", Database().modems.Single().name);
        }

        [Fact]
        public void ReceiverAndEmailRowsKeepTheirRules()
        {
            // Shown without Modal, on the test thread, so its handlers can be called directly and
            // synchronously.
            using (var settings = new Settings())
            {
                settings.Show();
                var receivers = Control<DataGridView>(settings, "receiversGrid");
                Call(settings, "receiversGrid_CellBeginEdit", receivers, new DataGridViewCellCancelEventArgs(0, 0));
                // The seeded receiver still shows port 8000 after editing of its row begins.
                Assert.Equal(8000, receivers[1, 0].Value);

                // Typing row 0's name "localhost" into row 1 sets an error text on row 1, checked
                // by its exact value.
                Call(settings, "receiversGrid_CellValidating", receivers, Validating(0, 1, "localhost"));
                Assert.Equal("5872", receivers.Rows[1].ErrorText);
                // Ending the edit clears that row's error text.
                Call(settings, "receiversGrid_CellEndEdit", receivers, new DataGridViewCellEventArgs(0, 1));
                Assert.Equal("", receivers.Rows[1].ErrorText);

                var db = Database();
                // Adds eight more receivers, nine in all, and three more emails, four in all. A
                // new Settings window then loads them.
                for (int i = 2; i <= 9; i++)
                {
                    db.receivers.AddObject(new receiver { name = "receiver" + i, port = 8000, IsActive = true });
                }
                db.emails.AddObject(new email { to = "two@localhost" });
                db.emails.AddObject(new email { to = "three@localhost" });
                db.emails.AddObject(new email { to = "four@localhost" });
                db.SaveChanges();
            }
            using (var settings = new Settings())
            {
                settings.Show();
                var receivers = Control<DataGridView>(settings, "receiversGrid");
                var refused = Validating(1, 0, "8000");
                Call(settings, "receiversGrid_CellValidating", receivers, refused);
                // With nine receivers stored, validating row 0's port is cancelled and the row
                // gets an error text.
                Assert.True(refused.Cancel);
                Assert.Equal("5722", receivers.Rows[0].ErrorText);
                var emails = Control<DataGridView>(settings, "emailsGrid");
                refused = Validating(0, 0, "smtp.localhost");
                // With four emails stored, validating row 0's smtp cell is cancelled in the same
                // way.
                Call(settings, "emailsGrid_CellValidating", emails, refused);
                Assert.True(refused.Cancel);
                Assert.Equal("5496", emails.Rows[0].ErrorText);
            }
        }

        [Fact]
        public void TerminalSendsTheTypedLineShowsRepliesAndDisconnects()
        {
            using (var settings = new Settings())
            {
                settings.Show();
                var messages = new List<string>();
                // With no cell selected, Connect shows a message box; it is answered OK and its
                // text is kept.
                Control<DataGridView>(settings, "bluetoothGrid").CurrentCell = null;
                Modal(() => Call(settings, "connectButton_Click", null, EventArgs.Empty), Answer(DialogResult.OK, messages));
                Assert.Equal("52485294", messages.Single());

                var port = new SerialPort("ttyModem");
                var modem = new FakeSerialDevice(port);
                // serialPort is static, so the test's port is set on the Settings type itself.
                SetField(typeof(Settings), "serialPort", port);
                Control<TabControl>(settings, "settingsTabControl").SelectedIndex = 2;
                var terminal = Control<TextBox>(settings, "terminalTextBox");
                terminal.Text = "ATI";
                // A carriage return sends the typed line followed by CRLF to the port.
                Call(settings, "terminalTextBox_KeyPress", terminal, new KeyPressEventArgs('\r'));
                Assert.Equal("ATI\r\n", modem.Written);

                modem.Send("\r\nOK\r\n");
                // DataReceived runs on a background thread here, as a serial port raises that
                // event off the window's thread.
                var reader = new Thread(() => Call(settings, "serialPort_DataReceived", port, null)) { IsBackground = true };
                reader.Start();
                // The reader ends while the window's thread waits for it, as closing the port waits.
                Assert.True(reader.Join(5000));
                // DoEvents pumps the window's messages so that updates posted to it can reach the
                // terminal box; the box's text is the failure message.
                Assert.True(Eventually(() => { System.Windows.Forms.Application.DoEvents(); return terminal.Text == "ATI\r\nOK\r\n"; }), terminal.Text);

                Call(settings, "disconnectButton_Click", null, EventArgs.Empty);
                // Disconnecting closes the port and enables Connect again.
                Assert.False(port.IsOpen);
                Assert.True(Control<Button>(settings, "connectButton").Enabled);
            }
        }

        [Fact]
        public void GoogleImportAddsACallerPerNumberWithItsPictureAndRenamesKnownOnes_AMissingUserIsRefused()
        {
            // Filipe already has a picture before the import.
            AddCaller(23, "913000023", "Filipe", Jpeg(Color.Blue));
            using (var picture = new Bitmap(300, 200))
            {
                using (Graphics g = Graphics.FromImage(picture))
                {
                    g.Clear(Color.Red);
                }
                // Saved as a PNG under the file name that Eva's contact line refers to.
                picture.Save("eva.picture", ImageFormat.Png);
            }
            // Each line holds a name, a picture file and then type=number pairs; "Nobody" has no
            // numbers at all.
            File.WriteAllLines("google-contacts.txt", new[]
            {
                "Eva|eva.picture|http://schemas.google.com/g/2005#mobile=912000021|http://schemas.google.com/g/2005#home=212000022",
                "Filipe Novo||http://schemas.google.com/g/2005#work=913000023",
                "Nobody|",
            });
            var messages = new List<string>();
            using (var settings = new Settings())
            {
                settings.Show();
                Control<TextBox>(settings, "googleUserTextBox").Text = "user@localhost";
                // The first click, with a user set, yields the first text in messages; the second
                // click, with an empty user, yields "Invalid credentials".
                Modal(() => Call(settings, "googleImportButton_Click", null, EventArgs.Empty), Answer(DialogResult.OK, messages));
                Control<TextBox>(settings, "googleUserTextBox").Text = "";
                Modal(() => Call(settings, "googleImportButton_Click", null, EventArgs.Empty), Answer(DialogResult.OK, messages));
            }
            Assert.Equal(new[] { "6022", "Invalid credentials" }, messages);
            caller eva = Database().callers.Single(c => c.caller_number == "912000021");
            Assert.Equal("Eva", eva.caller_name);
            // The phone type kept is the part of the pair before the "=".
            Assert.Equal("http://schemas.google.com/g/2005#mobile", eva.caller_phonetype);
            // Masking with 0xF0F0F0 drops alpha and the low four bits of each channel, so small
            // color changes from re-encoding still match.
            Assert.Equal(Color.Red.ToArgb() & 0xF0F0F0, ((Bitmap)Image.FromStream(new MemoryStream(eva.caller_image))).GetPixel(50, 50).ToArgb() & 0xF0F0F0);
            Assert.Equal("Eva", Database().callers.Single(c => c.caller_number == "212000022").caller_name);
            Assert.Equal("Filipe Novo", Database().callers.Single(c => c.caller_number == "913000023").caller_name);
            // Three callers: Eva's two numbers and the renamed Filipe; Nobody adds none.
            Assert.Equal(3, Database().callers.Count());
        }

        [Fact]
        public void SaveCallerAddsANewNumberAndRenamesAKnownOneGivingItAPictureOnlyWhenItHasNone()
        {
            // Gil has a picture, Hugo has none, and 913000032 is unknown.
            AddCaller(30, "913000030", "Gil", Jpeg(Color.Blue));
            var db = Database();
            db.callers.AddObject(new caller { caller_id = 31, caller_number = "913000031", caller_name = "Hugo" });
            db.SaveChanges();
            byte[] red = Jpeg(Color.Red);
            using (var settings = new Settings())
            {
                Call(settings, "SaveCaller", new caller { caller_number = "913000030", caller_name = "Gil Vaz", caller_image = red });
                Call(settings, "SaveCaller", new caller { caller_number = "913000031", caller_name = "Hugo", caller_image = red });
                Call(settings, "SaveCaller", new caller { caller_number = "913000032", caller_name = "Ines" });
            }
            caller gil = Database().callers.Single(c => c.caller_id == 30);
            Assert.Equal("Gil Vaz", gil.caller_name);
            // Gil is renamed but keeps his blue picture, because he already had one.
            Assert.NotEqual(red, gil.caller_image);
            Assert.Equal(red, Database().callers.Single(c => c.caller_id == 31).caller_image);
            // The new number gets the next id, 32.
            Assert.Equal("Ines", Database().callers.Single(c => c.caller_id == 32).caller_name);
        }

        /// <summary>
        /// Each row pairs an input number with the result expected from NormalizePhoneNumber.
        /// </summary>
        [Theory]
        [InlineData("223456494789", "223456554789")]
        [InlineData("22345658012", "22345662612")]
        [InlineData("2346646", "2346692")]
        [InlineData("112", "2")]
        public void NormalizePhoneNumberReplacesByLength(string number, string normalized)
        {
            using (var settings = new Settings())
            {
                Assert.Equal(normalized, Call(settings, "NormalizePhoneNumber", number));
            }
        }

        private static DataGridViewCellValidatingEventArgs Validating(int column, int row, object value)
        {
            // The event args' constructor is not public, so it is built through Activator with
            // NonPublic flags; the arguments are column, row and value.
            return (DataGridViewCellValidatingEventArgs)Activator.CreateInstance(typeof(DataGridViewCellValidatingEventArgs), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { column, row, value }, null);
        }
    }
}
