/*
 * A contact editor over the caller table, reached through an Entity Framework context. The
 * constructor docks the form at the bottom-right of the screen, hooks the grid and filter events,
 * pre-fills the filter with the number passed in and loads the list. Selecting a row copies the
 * BindingSource's current caller into the detail tab. SaveCaller then either writes the edits back
 * into that tracked entity or, after AddButton sets the static newNumber flag, normalises the
 * number and inserts a new row through a separate context. Deleting removes the caller's log rows
 * and the caller in one save.
 */
using System;
using System.Data;
using System.Data.Entity.Core.Objects;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NLog;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using Utilities;

namespace W7CallerID
{
    public partial class Callers : Form
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public static int RowID = 0;
        /// <summary>
        /// Static, so one value is shared by every open Callers form; AddButton sets it and only a
        /// successful insert in SaveCaller clears it, so an invalid number leaves the detail tab in
        /// add mode.
        /// </summary>
        private static Boolean newNumber = false;
        /// <summary>
        /// Entities bound to the grid are tracked by this context, which is why editing their
        /// properties and calling SaveChanges persists edits without an explicit attach.
        /// </summary>
        protected W7CallerIDEntities W7Content;
        protected BindingSource bsCallers;

        #region Init

        public Callers(string number)
        {
            ShowInTaskbar = false;
            InitializeComponent();
            W7Content = new W7CallerIDEntities(SystemHelper.GetConnectionString());
            bsCallers = new BindingSource();
            StartPosition = FormStartPosition.Manual;
            // The working area is that of the screen containing (0,0), minus the taskbar; with a
            // 1920x1040 area and the fixed 457x437 form size the form lands at (1463, 603).
            Rectangle workingArea = Screen.GetWorkingArea(new Point(0, 0));
            Location = new Point(workingArea.Right - Size.Width, workingArea.Bottom - Size.Height);
            txtFilter.KeyPress += KeyPressed;
            dgvResults.CellClick += GVClick;
            dgvResults.CellContentDoubleClick += GVDoubleClick;
            dgvResults.ColumnHeaderMouseClick += GVHeaderClick;
            // Set before LoadList so the first query is already filtered to the given number; an
            // empty or null number shows all callers.
            txtFilter.Text = number;
            LoadList();
        }

        private void RefreshData(object sender, EventArgs e)
        {
            // Rebinds the unfiltered list sorted by number, ignoring the filter box.
            var callers = W7Content.callers.OrderBy(c => c.caller_number);
            bsCallers.DataSource = callers;
            dgvResults.DataSource = bsCallers;
        }

        #endregion Init

        #region Carrega dados

        private void LoadList()
        {
            var phoneFilter = "";
            if (txtFilter.Text != "")
                phoneFilter = txtFilter.Text;

            // Contains becomes a substring match, so the empty default filter matches every
            // number; the query runs when the BindingSource enumerates it.
            var callers = W7Content.callers.Where(c => c.caller_number.Contains(phoneFilter)).OrderBy(c => c.caller_number);
            bsCallers.DataSource = callers;
            dgvResults.DataSource = bsCallers;
            dgvResults.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvResults.Refresh();
            
            // Force column as Image
            DataGridViewImageColumn img = (DataGridViewImageColumn)dgvResults.Columns[3];
            img.ImageLayout = DataGridViewImageCellLayout.Zoom;
            
            // Hide unused columns
            dgvResults.Columns[0].Visible = false; // caller_id
            dgvResults.Columns[5].Visible = false; // caller_phonetype

            dgvResults.Columns[1].Width = 120;  //name
            dgvResults.Columns[2].Width = 90;   //number
            dgvResults.Columns[3].Width = 80;   //image
            dgvResults.Columns[4].Width = 60;   //blocked
            dgvResults.Columns[5].Width = 70;

            dgvResults.Columns[1].HeaderText = "Nome";
            dgvResults.Columns[2].HeaderText = "Número";
            dgvResults.Columns[3].HeaderText = "Imagem";
            dgvResults.Columns[4].HeaderText = "Bloqueado";
            dgvResults.Columns[5].HeaderText = "Últ Hr Lig";
            
            // Increase row height for images
            DataGridViewRow row = dgvResults.RowTemplate;
            // Thirty pixels is the collapsed height that GVClick restores when it shrinks an
            // enlarged image row.
            row.Height = 30;
        }

        /// <summary>
        /// Re-queries rather than sorting the bound rows, using the filter text as currently typed
        /// even if Enter was never pressed; clicks on headers other than name and number change
        /// nothing.
        /// </summary>
        private void GVHeaderClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            var phoneFilter = "";
            if (txtFilter.Text != "")
                phoneFilter = txtFilter.Text;
            
            // Sort by name
            if(e.ColumnIndex == 1)
            {
                var callers = W7Content.callers.Where(c => c.caller_number.Contains(phoneFilter)).OrderBy(c => c.caller_name);
                bsCallers.DataSource = callers;
                dgvResults.DataSource = bsCallers;
            }
            
            // Sort by number
            if(e.ColumnIndex == 2)
            {
                var callers = W7Content.callers.Where(c => c.caller_number.Contains(phoneFilter)).OrderBy(c => c.caller_number);
                bsCallers.DataSource = callers;
                dgvResults.DataSource = bsCallers;
            }
        }

        #endregion Carrega dados

        #region Controls

        private void GVClick(object sender, DataGridViewCellEventArgs e)
        {
            // Runs for every cell click, so the detail fields always track the selected row even
            // when the image toggle below does nothing.
            PopulateFields();
            // Image
            if (e.ColumnIndex == 3 && e.RowIndex > -1)
            {
                DataGridViewImageCell cell = (DataGridViewImageCell)dgvResults.Rows[e.RowIndex].Cells[e.ColumnIndex];
                if (cell.Value != null)
                {
                    // Toggles one row between 200 and 30 pixels; the column width is shared by all
                    // rows, so enlarging one image widens the column for the whole grid. Cells
                    // with no image are ignored.
                    if(dgvResults.Rows[e.RowIndex].Height < 200)
                    {
                        dgvResults.Rows[e.RowIndex].Height = 200;
                        dgvResults.Columns[e.ColumnIndex].Width = 200;
                    }
                    else
                    {
                        cell.ImageLayout = DataGridViewImageCellLayout.Zoom;
                        dgvResults.Rows[e.RowIndex].Height = 30;
                        dgvResults.Columns[e.ColumnIndex].Width = 80;
                    } 
                }
            }
        }

        private void GVDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Index 1 is the detail tab.
            tabMain.SelectedIndex = 1;
            PopulateFields();
        }

        private void PopulateFields()
        {
            // The grid is bound to bsCallers, so Current follows the selected row; with an empty
            // list Current is null and the fields keep their old values.
            if (bsCallers.Current != null)
            {
                var caller = bsCallers.Current as caller;
                lblRowID.Text = caller.caller_id.ToString();
                txtName.Text = caller.caller_name;
                txtNumber.Text = caller.caller_number;
                cbBlock.Checked = caller.caller_blocked;
                txtPhoneType.Text = caller.caller_phonetype;
                if(caller.caller_image != null)
                    picImage.Image = GetImage(caller.caller_image);
                else
                    picImage.Image = null;
            }
        }
        private void KeyPressed(object sender, KeyPressEventArgs e)
        {
            // Character 13 is Enter, which applies the filter.
            if (e.KeyChar == (char)13)
            {
                LoadList();
            }
        }

        #endregion Controls

        #region Add Callers

        private void SaveCaller(object sender, EventArgs e)
        {
            
            // Edit path: copies the detail fields into the currently selected entity and saves
            // through the shared context; it assumes a row is selected.
            if (!newNumber)
            {
                // Alter existing caller
                var selectedCaller = bsCallers.Current as caller;
                // Writes back the id that PopulateFields stored in the hidden text box.
                selectedCaller.caller_id = Convert.ToInt32(lblRowID.Text);
                selectedCaller.caller_name = txtName.Text;
                selectedCaller.caller_number = txtNumber.Text;
                selectedCaller.caller_blocked = cbBlock.Checked;
                selectedCaller.caller_phonetype = txtPhoneType.Text;
                // A missing picture leaves the stored image unchanged instead of clearing it.
                if (picImage.Image != null)
                    selectedCaller.caller_image = ImageToByteArray(picImage.Image);
                W7Content.SaveChanges();
                tabMain.SelectedIndex = 0;
                dgvResults.Refresh();
            }
            else
            {
                // Add new caller
                var callerNumber = txtNumber.Text.Replace("(", "").Replace(")", "");
                if(callerNumber != "" && Char.IsDigit(callerNumber,0) && callerNumber.Length > 5)
                {
                    WcfService.CallerID caller = new WcfService.CallerID();
                    callerNumber = StandardizeNumber(callerNumber);
                    caller.Number = callerNumber;
                    caller.Name = txtName.Text;
                    if (picImage.Image != null)
                    {
                        // The picture is scaled to 200x200 regardless of its current size before
                        // being stored.
                        Size imgSize = new Size(200, 200);
                        caller.Image = new Bitmap(picImage.Image, imgSize);
                    }
                    
                    AddCaller(caller);
                    // AddCaller saved through its own context, so this one is refreshed with store
                    // values and the list re-queried before the new row can appear.
                    W7Content.Refresh(RefreshMode.StoreWins,W7Content.callers);
                    LoadList();
                    newNumber = false;
                    txtNumber.ReadOnly = true;
                    tabMain.SelectedIndex = 0;
                }
                else
                {
                    MessageBox.Show("Favor digitar um telefone válido.\nSomente números que o celular reconheça.", "Inválido");
                }
            }
        }
        
        #endregion

        #region Image Handling
        private void AddPicture(object sender, EventArgs e)
        {
            // The first Bitmap is opened only to read the dimensions. The image is then scaled so
            // its shorter side is 200 and centre-cropped to 200x200. For 800x600: width =
            // round(160000/600) = 267, height 200, start x = round(67/2) = 34, giving crop
            // rectangle (34, 0, 200, 200). A square image takes the else branch and starts at (0,
            // 0).
            DialogResult result = openImage.ShowDialog();
            if (result == DialogResult.OK)
            {
                string file = openImage.FileName;
                try
                {
                    var imgCropped = new Bitmap(file);
                    int imgHeight = imgCropped.Height;
                    int imgWidth = imgCropped.Width;
                    imgCropped.Dispose();
                    Point startPoint;
                    // Resize to 200px for smaller dimension
                    if(imgWidth > imgHeight)
                    {
                        imgWidth = (int)Math.Round((float)(imgWidth * 200) / imgHeight);
                        imgHeight = 200;
                        startPoint = new Point((int)Math.Round((float)(imgWidth - imgHeight) / 2), 0);
                    }
                    else
                    {
                        imgHeight = (int)Math.Round((float)(imgHeight * 200) / imgWidth);
                        imgWidth = 200;
                        startPoint = new Point(0, (int)Math.Round((float)(imgHeight - imgWidth) / 2) );
                    }
                    var size = new Size(imgWidth, imgHeight);
                    Image img = Image.FromFile(file);
                    var bitmap = new Bitmap(img, size);
                    // Crop to 200x200 square (from center)
                    Rectangle cropRect = new Rectangle(startPoint, new Size(200, 200));
                    Bitmap target = CropImage(bitmap, cropRect);
                    img.Dispose();
                    bitmap.Dispose();
                    picImage.Image = target;
                }
                catch (Exception ex)
                {
                    // An unreadable file is only logged; the current picture stays as it was.
                    logger.Error(ex.Message);
                }
            }
        }

        private byte[] ImageToByteArray(Image imageIn) {
            MemoryStream ms = new MemoryStream();
            // Stored images are always re-encoded as JPEG.
            imageIn.Save(ms, ImageFormat.Jpeg);
            byte[] imgBytes = ms.ToArray();
            return imgBytes;
        }
                                                    
        private Image GetImage(byte[] imgBytes) {
            // The stream is left open because GDI+ needs the source stream for as long as the
            // returned image is in use.
            MemoryStream ms = new MemoryStream(imgBytes);
            return Image.FromStream(ms);
        }
										
        public Bitmap CropImage(Bitmap source, Rectangle section) {
            // Copies the given section of the source to the origin of a new bitmap of the
            // section's size; parts of the section lying outside the source stay transparent.
            Bitmap bitmap = new Bitmap(section.Width, section.Height);
            Graphics g = Graphics.FromImage(bitmap);
            g.DrawImage(source, 0, 0, section, GraphicsUnit.Pixel);
            g.Dispose();
            return bitmap;
        }

        #endregion Image Handling
        
        #region Script Util
        
        private void AddButton(object sender, EventArgs e)
        {
            // Puts the detail tab into add mode: the number becomes editable and the text fields
            // and picture are cleared for the new entry.
            txtNumber.ReadOnly = false;
            tabMain.SelectedIndex = 1;
            newNumber = true;
            txtName.Text = string.Empty;
            txtNumber.Text = string.Empty;
            txtPhoneType.Text = string.Empty;
            picImage.Image = null;
        }
        
        // Cadastra número de telefone se ele não existir na tabela de callers
        private int AddCaller(WcfService.CallerID caller)
        {
            // Uses a short-lived context of its own. SingleOrDefault yields 0 when no row has this
            // number, which triggers the insert, and throws if several rows share it. An existing
            // number is not updated; its id is simply returned.
            var w7Db = new W7CallerIDEntities(SystemHelper.GetConnectionString());
            int callerId = (from c in w7Db.callers
                            where c.caller_number == caller.Number
                            select c.caller_id).SingleOrDefault();
            if (callerId == 0)
            {
                var sqlceCaller = new caller();
                sqlceCaller.caller_number = caller.Number;
                sqlceCaller.caller_name = caller.Name;
                if (caller.Image != null)
                    sqlceCaller.caller_image = ImageToByteArray(caller.Image);
                // The new id comes from the NextId helper over caller_id and is assigned before
                // AddObject.
                callerId = w7Db.callers.NextId(c => c.caller_id);
                sqlceCaller.caller_id = callerId;
                w7Db.callers.AddObject(sqlceCaller);
                w7Db.SaveChanges();
            }
            w7Db.Dispose();

            return callerId;
        }

        private string StandardizeNumber(string sNumber)
        {
            // Try to standardize the telephone number
            try
            {
                // TrimStart removes every leading '1', not just one. The 550/055 prefixes are then
                // dropped. A value left shorter than three characters makes Substring throw; the
                // catch logs it and the partly trimmed value is returned.
                sNumber = sNumber.TrimStart(new char[] { '1' });
                if (sNumber.Substring(0, 3) == "550")
                    sNumber = sNumber.Substring(3, sNumber.Length - 3);
                if (sNumber.Substring(0, 3) == "055")
                    sNumber = sNumber.Substring(3, sNumber.Length - 3);
                string ddd = string.Empty;

                // Numbers longer than 10 characters become "(ddd)" plus a 4-4 or 3-4 split, e.g.
                // "021 9876 5432" becomes "(021)9876-5432". Shorter ones get a dash after three
                // digits, e.g. "9876543" becomes "987-6543". Text outside the regex match is kept
                // as is.
                if(sNumber.Length > 10)
                {
                    if (sNumber.Length > 11)
                        sNumber = Regex.Replace(sNumber, @"\(?([0-9]{3})\)?([ .-]?)([0-9]{4})\2([0-9]{4})", "($1)$3-$4");
                    else
                        sNumber = Regex.Replace(sNumber, @"\(?([0-9]{3})\)?([ .-]?)([0-9]{3})\2([0-9]{4})", "($1)$3-$4");
                
                    ddd = sNumber.Substring(sNumber.Length - 10, 10);
                }
                else
                {
                    sNumber = Regex.Replace(sNumber, @"([0-9]{3})([-]?)([0-9]{4})", "$1-$3");
                }
            }
            catch(Exception ex)
            {
                logger.Error("Error: " + ex.Message);
            }
            
            return sNumber;
        }

        #endregion

        #region Delete caller
        private void DeleteButton(object sender, EventArgs e)
        {
            if (bsCallers.Current != null)
            {
                var selectedCaller = bsCallers.Current as caller;
                
                DialogResult result;
                result = MessageBox.Show("Deseja realmente excluir " + selectedCaller.caller_name + " e todos os seus registros?",
                                        "Confirmação", MessageBoxButtons.YesNo);
                if(result == DialogResult.Yes)
                {
                    // The caller's log rows are marked for deletion together with the caller, so
                    // one SaveChanges removes both; LoadList then rebinds the grid without them.
                    var logList = from c in W7Content.logs
                                  where c.caller_id == selectedCaller.caller_id
                                  select c;
                    foreach(var log in logList)
                    {
                        W7Content.logs.DeleteObject(log);
                    }
                    W7Content.callers.DeleteObject(selectedCaller);
                    W7Content.SaveChanges();
                    LoadList();
                }
            }
        }
        
        #endregion

    }
}
