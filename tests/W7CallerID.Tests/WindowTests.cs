/*
 * UI tests for the call log and contacts windows, run against a shared program and its database
 * through helpers imported from TrayProgram. Each test seeds callers and logs, opens a window from
 * the tray menu or builds a Callers form directly, then triggers the form's handlers by name and
 * checks grid columns, controls and stored rows. Windows opened from the menu and any dialogs they
 * raise are handed, as the test is written, to the lambdas that follow the action given to Modal.
 * Clearing the data on both creation and disposal makes each test start from an empty database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static W7CallerID.Tests.TrayProgram;

namespace W7CallerID.Tests
{
    /// <summary>
    /// xUnit never runs tests in the same collection in parallel, which these tests need because
    /// they share one running program and its database.
    /// </summary>
    [Collection("Program")]
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this check and the data reset run before
        /// every test.
        /// </summary>
        public WindowTests()
        {
            Assert.NotNull(Server);
            ClearData();
        }

        public void Dispose() => ClearData();

        [Fact]
        public void LogsListsFiltersTogglesPicturesOpensContactsAndDeletesAll()
        {
            // Ana gets a picture and Bruno none, which the picture column checks below depend on.
            AddCaller(1, "912345678", "Ana", Jpeg(Color.Red));
            AddCaller(2, "934567890", "Bruno", null);
            // Ana's call is three days old and Bruno's one minute old, so Bruno's row comes first
            // in the newest-first grid.
            AddLog(1, 1, DateTime.Now.AddDays(-3));
            AddLog(2, 2, DateTime.Now.AddMinutes(-1));
            Modal(() => ClickMenu("Change Number"), logs =>
            {
                var grid = Control<DataGridView>(logs, "logGrid");
                Assert.Equal(new[] { "934567890", "912345678" }, Column(grid, 0));
                Assert.Equal(new[] { "Bruno", "Ana" }, Column(grid, 1));
                Assert.Equal(new[] { "Line 2", "Line 1" }, Column(grid, 4));
                // Row 1 is Ana, whose picture is stored as bytes; row 0 is Bruno, who has none.
                Assert.IsType<byte[]>(grid[2, 1].Value);
                Assert.Null(grid[2, 0].Value);
                // Rendering the form once makes its painting code run, image cells included.
                logs.DrawToBitmap(new Bitmap(logs.Width, logs.Height), new Rectangle(Point.Empty, logs.Size));

                // With the date filter at "1", only Bruno's call from a minute ago stays; Ana's
                // three-day-old call drops out. LoggedText is shown if the check fails.
                Control<ComboBox>(logs, "dateBox").SelectedItem = "1";
                Assert.True(new[] { "934567890" }.SequenceEqual(Column(grid, 0)), LoggedText);
                // The date filter is cleared first so that only the phone filter applies:
                // "912345678" contains "2345" and "934567890" does not.
                Control<ComboBox>(logs, "dateBox").SelectedItem = "";
                Control<TextBox>(logs, "phone").Text = "2345";
                Call(logs, "phone_Keypress", null, new KeyPressEventArgs('\r'));
                Assert.Equal(new[] { "912345678" }, Column(grid, 0));

                // Clicking the picture cell twice toggles the row height from 25 to 200 and back.
                Call(logs, "grid_CellClick", grid, new DataGridViewCellEventArgs(2, 0));
                Assert.Equal(200, grid.Rows[0].Height);
                Call(logs, "grid_CellClick", grid, new DataGridViewCellEventArgs(2, 0));
                Assert.Equal(25, grid.Rows[0].Height);

                // Opening the row shows the contacts window, which the second lambda handles by
                // renaming Ana; on return the log grid shows the new name.
                Call(logs, "grid_OpenRow", grid, new DataGridViewCellEventArgs(0, 0));
                Assert.Equal(new[] { "Ana Maria" }, Column(grid, 1));

                // The Yes answer given to Modal confirms the delete, after which both the grid and
                // the logs table are empty.
                Call(logs, "deleteBtn_Click", null, EventArgs.Empty);
                Assert.Empty(Column(grid, 0));
                Assert.Equal(0, Database().logs.Count());
            }, contacts =>
            {
                // The contacts window opens filtered by the number of the opened log row.
                Assert.Equal("912345678", Control<TextBox>(contacts, "txtFilter").Text);
                Assert.Equal(new[] { "912345678" }, Column(Control<DataGridView>(contacts, "dgvResults"), 2));
                Call(contacts, "GVDoubleClick", null, new DataGridViewCellEventArgs(1, 0));
                Control<TextBox>(contacts, "txtName").Text = "Ana Maria";
                Call(contacts, "SaveCaller", null, EventArgs.Empty);
            }, Answer(DialogResult.Yes));
        }

        [Fact]
        public void ContactsListsSortsEditsAddsPicturesAndDeletes()
        {
            // Carlos has the only picture and the only log, which the picture and delete checks
            // below rely on.
            AddCaller(1, "912345678", "Carlos", Jpeg(Color.Red));
            AddCaller(2, "934567890", "Ana", null);
            AddCaller(3, "912000000", "Bruno", null);
            AddLog(1, 1, DateTime.Now);
            string picture = Picture(300, 200);
            var messages = new List<string>();
            OpenFileDialog files = null;
            Modal(() => ClickMenu("Receivers"), contacts =>
            {
                var grid = Control<DataGridView>(contacts, "dgvResults");
                // The grid starts sorted by number, and the id column and column 5 are hidden.
                Assert.Equal(new[] { "912000000", "912345678", "934567890" }, Column(grid, 2));
                Assert.False(grid.Columns[0].Visible);
                Assert.False(grid.Columns[5].Visible);
                // Renders the contacts window once so its painting code runs.
                contacts.DrawToBitmap(new Bitmap(contacts.Width, contacts.Height), new Rectangle(Point.Empty, contacts.Size));
                // A header click on column 1 sorts by name; the next click on column 2 restores
                // the number order that the row indexes below assume.
                Call(contacts, "GVHeaderClick", grid, new DataGridViewCellMouseEventArgs(1, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                Assert.Equal(new[] { "Ana", "Bruno", "Carlos" }, Column(grid, 1));
                Call(contacts, "GVHeaderClick", grid, new DataGridViewCellMouseEventArgs(2, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
                Assert.Equal(new[] { "912000000", "912345678", "934567890" }, Column(grid, 2));
                Control<TextBox>(contacts, "txtFilter").Text = "9123";
                Call(contacts, "KeyPressed", null, new KeyPressEventArgs('\r'));
                Assert.Equal(new[] { "912345678" }, Column(grid, 2));
                // The filter is cleared so that all three rows are back for the index-based steps.
                Control<TextBox>(contacts, "txtFilter").Text = "";
                Call(contacts, "KeyPressed", null, new KeyPressEventArgs('\r'));

                // The current cell is set to the row the event names. In number order, row 1 is
                // Carlos, who has a picture, and row 2 is Ana.
                grid.CurrentCell = grid[1, 1];
                Call(contacts, "GVClick", grid, new DataGridViewCellEventArgs(1, 1));
                Assert.NotNull(Control<PictureBox>(contacts, "picImage").Image);
                grid.CurrentCell = grid[1, 2];
                Call(contacts, "GVClick", grid, new DataGridViewCellEventArgs(1, 2));
                Assert.Equal("Ana", Control<TextBox>(contacts, "txtName").Text);
                Call(contacts, "GVDoubleClick", grid, new DataGridViewCellEventArgs(1, 2));
                // The double click switches to the second tab, where the caller is edited.
                Assert.Equal(1, Control<TabControl>(contacts, "tabMain").SelectedIndex);
                Control<TextBox>(contacts, "txtName").Text = "Ana Sousa";
                Control<TextBox>(contacts, "txtPhoneType").Text = "mobile";
                Control<CheckBox>(contacts, "cbBlock").Checked = true;
                Call(contacts, "SaveCaller", null, EventArgs.Empty);
                caller ana = Database().callers.Single(c => c.caller_id == 2);
                // Ana had no picture, so the saved image stays null.
                Assert.Equal(new object[] { "Ana Sousa", "mobile", true, null }, new object[] { ana.caller_name, ana.caller_phonetype, ana.caller_blocked, ana.caller_image });

                Call(contacts, "AddButton", null, EventArgs.Empty);
                Control<TextBox>(contacts, "txtName").Text = "Duarte";
                Control<TextBox>(contacts, "txtNumber").Text = "(912)345679";
                // The dialog is fetched before AddPicture so the dialog lambda passed to Modal can
                // fill it in.
                files = (OpenFileDialog)Field(contacts, "openImage");
                Call(contacts, "AddPicture", null, EventArgs.Empty);
                Call(contacts, "SaveCaller", null, EventArgs.Empty);
                caller duarte = Database().callers.Single(c => c.caller_name == "Duarte");
                // The number typed as "(912)345679" is stored as "912-345679", and the 300x200
                // picture is saved 200 pixels wide.
                Assert.Equal("912-345679", duarte.caller_number);
                Assert.Equal(200, Image.FromStream(new MemoryStream(duarte.caller_image)).Width);
                Assert.Contains("912-345679", Column(grid, 2));
                // This second new caller gets no picture, and it is saved with a null image.
                Call(contacts, "AddButton", null, EventArgs.Empty);
                Control<TextBox>(contacts, "txtNumber").Text = "(912)345680";
                Call(contacts, "SaveCaller", null, EventArgs.Empty);
                Assert.Null(Database().callers.Single(c => c.caller_number == "912-345680").caller_image);

                // Carlos's row is found by his number because the new callers shift the row order.
                grid.CurrentCell = grid[1, Column(grid, 2).ToList().IndexOf("912345678")];
                Call(contacts, "DeleteButton", null, EventArgs.Empty);
                Assert.False(Database().callers.Any(c => c.caller_id == 1));
                // Deleting Carlos also removes his log, the only one seeded.
                Assert.False(Database().logs.Any());
            }, dialog => ChooseFile(files, picture), Answer(DialogResult.Yes, messages));
            // The confirmation text is captured through the list given to Answer.
            Assert.Equal("Deseja realmente excluir Carlos e todos os seus registros?", messages.Single());
        }

        [Theory]
        [InlineData("")]
        [InlineData("(x)123456")]
        [InlineData("12345")]
        public void ANewNumberMustStartWithADigitAndHaveMoreThanFiveCharacters(string number)
        {
            // Each invalid number must be refused with a message and nothing stored; the same form
            // then accepts "2345678" and stores it as "234-5678".
            var messages = new List<string>();
            var contacts = new Callers("");
            Call(contacts, "AddButton", null, EventArgs.Empty);
            Control<TextBox>(contacts, "txtNumber").Text = number;
            Modal(() => Call(contacts, "SaveCaller", null, EventArgs.Empty), Answer(DialogResult.OK, messages));
            Assert.StartsWith("Favor digitar um telefone válido.", messages.Single());
            Assert.False(Database().callers.Any());
            Call(contacts, "AddButton", null, EventArgs.Empty);
            Control<TextBox>(contacts, "txtNumber").Text = "2345678";
            Call(contacts, "SaveCaller", null, EventArgs.Empty);
            Assert.Equal("234-5678", Database().callers.Single().caller_number);
            contacts.Dispose();
        }

        [Theory]
        [InlineData("021-9876-5432", "(021)9876-5432")]
        [InlineData("02187654321", "(021)876-54321")]
        [InlineData("5501234567", "123-4567")]
        [InlineData("0551234567", "123-4567")]
        [InlineData("11234567", "234567")]
        [InlineData("12", "2")]
        public void StandardizeNumberDropsPrefixesAndFormatsByLength(string number, string standardized)
        {
            using (var contacts = new Callers(""))
            {
                // Each row pairs an input with its expected form; for example, "5501234567" and
                // "0551234567" both become "123-4567".
                Assert.Equal(standardized, Call(contacts, "StandardizeNumber", number));
            }
        }

        [Theory]
        [InlineData(400, 200)]
        [InlineData(200, 400)]
        public void APictureIsScaledAndCroppedToItsCentred200x200Square(int width, int height)
        {
            // For 400x200 the red square spans x 100 to 300, so a centred 200x200 crop of the
            // scaled picture is all red.
            string picture = Picture(width, height);
            using (var contacts = new Callers(""))
            {
                var files = (OpenFileDialog)Field(contacts, "openImage");
                Modal(() => Call(contacts, "AddPicture", null, EventArgs.Empty), dialog => ChooseFile(files, picture));
                var cropped = (Bitmap)Control<PictureBox>(contacts, "picImage").Image;
                Assert.Equal(new Size(200, 200), cropped.Size);
                foreach (Point p in new[] { new Point(2, 2), new Point(197, 197), new Point(100, 100) })
                {
                    // The colour bounds leave room for blending at the edges while still ruling
                    // out the blue margins.
                    Assert.True(cropped.GetPixel(p.X, p.Y).R > 200 && cropped.GetPixel(p.X, p.Y).B < 60);
                }
            }
        }

        [Fact]
        public void AFileThatIsNoPictureLeavesThePictureEmpty()
        {
            // A text file given a picture extension must leave the picture box empty.
            string file = Path.Combine(DataHome, "text.picture");
            Directory.CreateDirectory(DataHome);
            File.WriteAllText(file, "no picture");
            using (var contacts = new Callers(""))
            {
                var files = (OpenFileDialog)Field(contacts, "openImage");
                Modal(() => Call(contacts, "AddPicture", null, EventArgs.Empty), dialog => ChooseFile(files, file));
                Assert.Null(Control<PictureBox>(contacts, "picImage").Image);
            }
        }

        /// <summary>A picture red in its centred square and blue outside it.</summary>
        private static string Picture(int width, int height)
        {
            // The size in the name keeps each theory case in its own file.
            string file = Path.Combine(DataHome, width + "x" + height + ".picture");
            using (var bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // For 400x200, side is 200 and the red square starts at (100, 0); for 200x400 it
                // starts at (0, 100).
                int side = Math.Min(width, height);
                g.Clear(Color.Blue);
                g.FillRectangle(Brushes.Red, (width - side) / 2, (height - side) / 2, side, side);
                Directory.CreateDirectory(DataHome);
                bitmap.Save(file, ImageFormat.Png);
            }
            return file;
        }

        /// <summary>
        /// Chooses the file in the open dialog, after a second in which it shows its folder: Mono's
        /// dialog hangs when it closes while its worker still draws the folder's thumbnails.
        /// </summary>
        private static void ChooseFile(OpenFileDialog files, string file)
        {
            // The loop keeps processing window messages for the whole second rather than blocking
            // the UI thread.
            DateTime end = DateTime.Now.AddSeconds(1);
            while (DateTime.Now < end)
            {
                System.Windows.Forms.Application.DoEvents();
            }
            ((ComboBox)Field(files, "fileNameComboBox")).Text = file;
            ((Button)Field(files, "openSaveButton")).PerformClick();
        }

        /// <summary>
        /// The values are copied into a list, so later changes to the grid leave a returned column
        /// unchanged.
        /// </summary>
        private static IEnumerable<object> Column(DataGridView grid, int index) => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[index].Value).ToList();

        private static void AddLog(int id, int callerId, DateTime time)
        {
            var db = Database();
            // The line text "Line " plus the id is what column 4 of the log grid is checked
            // against.
            db.logs.AddObject(new log { log_id = id, caller_id = callerId, log_time = time, line = "Line " + id });
            db.SaveChanges();
        }
    }
}
