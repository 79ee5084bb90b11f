/*
 * Tests the licence flow: About and Register reached from the tray menu, rejected registration
 * keys, and the trial check on the CheckSettings path that restricts calls. Modal runs an action
 * that opens dialogs and passes them to the handlers that follow, which close them by calling
 * their button handlers. Every test clears the data before and after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static W7CallerID.Tests.TrayProgram;

namespace W7CallerID.Tests
{
    [Collection("Program")]
    public class LicenceTests : IDisposable
    {
        public LicenceTests()
        {
            Assert.NotNull(Server);
            ClearData();
        }

        public void Dispose() => ClearData();

        [Fact]
        public void AboutOpensFromTheMenuAndItsRegisterChoiceOpensRegister()
        {
            // The first run only closes About with OK; the second chooses Register from it and
            // reads its account box before cancelling.
            Modal(() => ClickMenu("About"), about => Call(about, "okButton_Click", null, EventArgs.Empty));
            string account = null;
            Modal(() => ClickMenu("About"), about => Call(about, "registerButton_Click", null, EventArgs.Empty), register =>
            {
                account = ((TextBox)Field(register, "accountBox")).Text;
                Call(register, "cancelButton_Click", null, EventArgs.Empty);
            });
            // The account shown is the server's MacAddress value.
            Assert.Equal(Field(typeof(W7CallerIDServer), "MacAddress"), account);
            // Cancelling Register leaves calls authorised.
            Assert.True((bool)Field(typeof(W7CallerIDServer), "AuthAndUpdate"));
        }

        [Fact]
        public void RegisterRefusesAnEmptyKeyAndAWrongOne()
        {
            var messages = new List<string>();
            // The account "not-a-mac" can match neither key.
            using (var register = new Register("not-a-mac"))
            {
                register.Show();
                foreach (string key in new[] { "", "00-11-22" })
                {
                    ((TextBox)Field(register, "keyBox")).Text = key;
                    Modal(() => Call(register, "registerButton_Click", null, EventArgs.Empty), Answer(DialogResult.OK, messages));
                    // Neither the empty key nor a short one gets a result back to the caller.
                    Assert.False(register.ValueFromParent);
                }
            }
            Assert.Equal(new[] { "Invalid key for this account.", "Invalid key for this account." }, messages);
            // A refused key is never written to settings.
            Assert.Null(Database().settings.Single().key);
        }

        [Fact]
        public void PastTheTrialWithoutAValidKeyRegisterShowsAtStartAndCallsAreRestricted()
        {
            // The trial age is read from this picture's last write time, so moving it back 31 days
            // ends the trial.
            string picture = DataFolder + @"\noname.jpg";
            DateTime written = File.GetLastWriteTime(picture);
            try
            {
                // With a recent file no dialog opens and calls stay authorised.
                Modal(() => Call(Server, "CheckSettings"));
                Assert.True((bool)Field(typeof(W7CallerIDServer), "AuthAndUpdate"));

                File.SetLastWriteTime(picture, DateTime.Now.AddDays(-31));
                Modal(() => Call(Server, "CheckSettings"), register => Call(register, "cancelButton_Click", null, EventArgs.Empty));
                Assert.False((bool)Field(typeof(W7CallerIDServer), "AuthAndUpdate"));

                var db = Database();
                db.modems.AddObject(new modem { name = "Line C", port = "HUAWEI3", BaudRate = 115200, IsActive = true, initString = "AT" });
                db.SaveChanges();
                Call(Server, "ConnectModems");
                var port = ((List<System.IO.Ports.SerialPort>)Field(typeof(W7CallerIDServer), "mySerialPort"))[0];
                // Sent after the expiry, this ring shows a restricted popup with an unknown number
                // and writes no log row.
                new FakeSerialDevice(port).Send("\r\nRING\r\n\r\nNMBR = 912345678\r\n");
                Call(Server, "serialPort_DataReceived", port, null);
                Assert.True(Eventually(() => System.Windows.Forms.Application.OpenForms.OfType<ShowCaller>().Any(f =>
                    (string)f.Invoke((Func<string>)(() => ((Label)Field(f, "nameLabel")).Text + "/" + ((Label)Field(f, "numberLabel")).Text)) == "Restricted attempt - Version Trial Expired/Unknown")));
                Assert.False(Database().logs.Any());
            }
            finally
            {
                WaitForPopupsToClose();
                File.SetLastWriteTime(picture, written);
                SetField(typeof(W7CallerIDServer), "AuthAndUpdate", true);
                ClearData();
                Call(Server, "ConnectModems");
            }
        }
    }
}
