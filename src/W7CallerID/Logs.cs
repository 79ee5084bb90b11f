/*
 * Shows logged calls in a grid filtered by age in days and a phone-number substring, and lets the
 * user open a caller, enlarge an image or delete every log. All loading goes through bindGridData,
 * which the constructor does not call; it runs when the day selection changes, on Enter in the
 * phone box, after a caller dialog closes and after deletion. Each load or delete opens its own
 * entity context from SystemHelper.GetConnectionString.
 */
using System;
using System.Windows.Forms;
using W7CallerID;
using System.Linq;
using NLog;
using Utilities;

namespace W7CallerID
{
#pragma warning disable 108,114
    /// <summary>
    /// Form listing the logged calls.
    /// </summary>
    public class Logs : System.Windows.Forms.Form
    {

        /// <summary>
        /// InitializeComponent must run first, since the placement reads the fixed designer size; a
        /// 1920x1040 working area on the screen at (0,0) puts the 457x437 form at (1463, 603).
        /// </summary>
        public Logs()
        {

            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            InitializeComponent();

            //Hide from taskbar
            ShowInTaskbar = false;

            //Position bottom right
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            System.Drawing.Rectangle rect = System.Windows.Forms.Screen.GetWorkingArea(new System.Drawing.Point(0, 0));
            this.Location = new System.Drawing.Point(rect.Right - Size.Width, rect.Bottom - Size.Height);

            //Null text
            dateBox.Text = "";
            
            //Event handler for enter key
            this.phone.KeyPress += phone_Keypress;
           
            //Event handler for image grid row
            this.logGrid.CellContentDoubleClick += grid_OpenRow;

            //Event handler for image grid row cell 1 click
            this.logGrid.CellClick += grid_CellClick;
        }

        #region Logging

		/// <summary>Logger instance.</summary>
		private static Logger Log = NLog.LogManager.GetCurrentClassLogger();

        #endregion Logging

        /// <summary>
        /// Header double-clicks give row -1 and are ignored; after the modal caller form closes,
        /// the grid is rebound so edits show, and errors are only logged.
        /// </summary>
        private void grid_OpenRow(object sender,DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
                return;

            //Assumes phone number is in this column
            string phonenumber = logGrid.Rows[e.RowIndex].Cells[0].Value.ToString();
            try
            {
                Callers callerFrm = new Callers(phonenumber);
                callerFrm.ShowDialog();
                //Refresh data
                bindGridData();

            }
            catch (Exception excep)
            {
                Log.Error("Error showing caller " + excep.Message);
            }
        }

        /// <summary>
        /// A non-numeric day entry throws before binding, so it is logged and the grid keeps its
        /// previous rows.
        /// </summary>
        private void bindGridData()
        {
            try
            {
                // An empty day box means 36500 days, about a century, so all logs pass; choosing 7
                // sets the cutoff to now minus seven days.
                int day = 36500;//default

                //convert to dates
                if (dateBox.Text != "")
                    day = Convert.ToInt32(dateBox.Text);


                //filters
                var DateDif = DateTime.Now.AddDays(-day);
                // An empty filter keeps every row, since any string contains the empty string.
                string PhoneFilter = "";
                if (phone.Text != "")
                    PhoneFilter = phone.Text;
                
                var db = new W7CallerIDEntities(SystemHelper.GetConnectionString());
                // The property names Phone, Name, Image, Date and Line must match the
                // DataPropertyName values set in InitializeComponent, because AutoGenerateColumns
                // is off.
                var q = from log in db.logs.Include("caller")
                        where log.log_time >= DateDif
                        && log.caller.caller_number.Contains(PhoneFilter)
                        orderby log.log_time descending
                        select new { Phone = log.caller.caller_number, Name = log.caller.caller_name, Image = log.caller.caller_image, Date = log.log_time, Line = log.line };

                //Bind
                logGrid.DataSource = q;
                logGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                logGrid.Refresh();

                //Define Image column
                DataGridViewImageColumn imageColumn = (DataGridViewImageColumn)this.logGrid.Columns[2];

                // Column indexes here follow the designer's AddRange order of phone, name, image,
                // date and line; user reordering changes only the display order.
                imageColumn.ImageLayout = DataGridViewImageCellLayout.Zoom;

                //Format
                this.logGrid.Columns[2].Width = 40;
                this.logGrid.Columns[0].Width = 100;
                this.logGrid.Columns[1].Width = 100;
                this.logGrid.Columns[3].Width = 120;
                this.logGrid.Columns[4].Width = 80;

                this.logGrid.Columns[0].HeaderText = "Phone Number";
                this.logGrid.Columns[1].HeaderText = "Caller Name";
                this.logGrid.Columns[2].HeaderText = "Image";
                this.logGrid.Columns[3].HeaderText = "Call Date";
                this.logGrid.Columns[4].HeaderText = "Call Line";

                //Row height
                DataGridViewRow row = this.logGrid.RowTemplate;
                // The row template sets the 25-pixel height that grid_CellClick restores when
                // shrinking an image.
                row.Height = 25;            


            }
            catch (Exception excep)
            {
                Log.Error(excep.Message);
            }
        }

        #region Events

        void dateBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            bindGridData();

        }
        #endregion Events

        
        #region Buttons

        /// <summary>
        /// enter key event handler
        /// </summary>
        void phone_Keypress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)//enter key
                bindGridData();
        }


        void Logs_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
   
        }

        /// <summary>
        /// Toggles on the row's current height: below 200 the row and the whole image column grow
        /// to 200, otherwise both return to the 25 and 40 pixels set in bindGridData; empty image
        /// cells are ignored.
        /// </summary>
        void grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            //Toggle between image full res or small image in grid
            if (e.ColumnIndex == 2 && e.RowIndex >= 0)
            {
                DataGridViewImageCell imageCell = (DataGridViewImageCell)this.logGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];

                if (imageCell.Value != null)
                {
                    if (logGrid.Rows[e.RowIndex].Height < 200)
                    {
                        //Full res
                        logGrid.Rows[e.RowIndex].Height = 200;
                        logGrid.Columns[e.ColumnIndex].Width = 200;
                    }

                    else
                    {
                        //small
                        imageCell.ImageLayout = DataGridViewImageCellLayout.Zoom;
                        logGrid.Rows[e.RowIndex].Height = 25;
                        logGrid.Columns[e.ColumnIndex].Width = 40;
                    }
                }            
            
            }
        
        }

        
        //Delete all logs button
        void deleteBtn_Click(object sender, EventArgs e)
        {

            DialogResult dlg = MessageBox.Show("Delete all logs",
                       "Are you sure ??", MessageBoxButtons.YesNo);
            // After confirmation every log is loaded and marked for deletion, then one SaveChanges
            // sends all the deletes before the grid reloads.
            if (dlg == DialogResult.Yes)
            {
                var db = new W7CallerIDEntities(SystemHelper.GetConnectionString());

                foreach (var log in db.logs)
                {
                    db.logs.DeleteObject(log);
                }

                //Save changes
                db.SaveChanges();
                db.Dispose();

                bindGridData();
            }
        }

        // Dispose designerComponents
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion Buttons

        #region Windows Forms Designer generated code
        /// <summary>
        /// The day list's empty entry maps to the no-limit default in bindGridData; equal minimum
        /// and maximum sizes keep the form fixed.
        /// </summary>
        void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Logs));
            this.logGrid = new System.Windows.Forms.DataGridView();
            this.phoneColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.nameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.imageColumn = new W7CallerID.PictureColumn();
            this.dateColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lineColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.phone = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.dateBox = new System.Windows.Forms.ComboBox();
            this.deleteBtn = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.logGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // logGrid
            // 
            this.logGrid.AllowUserToAddRows = false;
            this.logGrid.AllowUserToDeleteRows = false;
            this.logGrid.AllowUserToOrderColumns = true;
            this.logGrid.AllowUserToResizeColumns = false;
            this.logGrid.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.Aqua;
            this.logGrid.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.logGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.logGrid.AutoGenerateColumns = false;
            this.logGrid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.logGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.logGrid.Columns.AddRange(new DataGridViewColumn[] { this.phoneColumn, this.nameColumn, this.imageColumn, this.dateColumn, this.lineColumn });
            this.logGrid.Location = new System.Drawing.Point(0, 51);
            this.logGrid.Name = "logGrid";
            this.logGrid.ReadOnly = true;
            this.logGrid.RowHeadersVisible = false;
            this.logGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.logGrid.Size = new System.Drawing.Size(441, 349);
            this.logGrid.TabIndex = 0;
            // 
            // phoneColumn
            // 
            this.phoneColumn.DataPropertyName = "Phone";
            this.phoneColumn.HeaderText = "Phone";
            this.phoneColumn.Name = "phoneColumn";
            // 
            // nameColumn
            // 
            this.nameColumn.DataPropertyName = "Name";
            this.nameColumn.HeaderText = "Name";
            this.nameColumn.Name = "nameColumn";
            // 
            // imageColumn
            // 
            this.imageColumn.DataPropertyName = "Image";
            this.imageColumn.HeaderText = "Image";
            this.imageColumn.Name = "imageColumn";
            // 
            // dateColumn
            // 
            this.dateColumn.DataPropertyName = "Date";
            this.dateColumn.HeaderText = "Date";
            this.dateColumn.Name = "dateColumn";
            // 
            // lineColumn
            // 
            this.lineColumn.DataPropertyName = "Line";
            this.lineColumn.HeaderText = "Line";
            this.lineColumn.Name = "lineColumn";
            // 
            // phone
            // 
            this.phone.Location = new System.Drawing.Point(180, 24);
            this.phone.Name = "phone";
            this.phone.Size = new System.Drawing.Size(115, 20);
            this.phone.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold,
                System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Last";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(50, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(62, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "days";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(177, 7);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(38, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Phone";
            //
            // dateBox
            //
            this.dateBox.FormattingEnabled = true;
            this.dateBox.Items.AddRange(new object[] { "", "1", "7", "14", "30", "365" });
            this.dateBox.Location = new System.Drawing.Point(53, 24);
            this.dateBox.Name = "dateBox";
            this.dateBox.Size = new System.Drawing.Size(121, 21);
            this.dateBox.TabIndex = 1;
            this.dateBox.SelectedIndexChanged += dateBox_SelectedIndexChanged;
            // 
            // deleteBtn
            // 
            this.deleteBtn.Location = new System.Drawing.Point(342, 13);
            this.deleteBtn.Name = "deleteBtn";
            this.deleteBtn.Size = new System.Drawing.Size(87, 23);
            this.deleteBtn.TabIndex = 6;
            this.deleteBtn.Text = "Delete all logs";
            this.deleteBtn.UseVisualStyleBackColor = true;
            this.deleteBtn.Click += deleteBtn_Click;
            // 
            // Logs
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(441, 399);
            this.Controls.Add(this.deleteBtn);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.phone);
            this.Controls.Add(this.dateBox);
            this.Controls.Add(this.logGrid);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximumSize = new System.Drawing.Size(457, 437);
            this.MinimumSize = new System.Drawing.Size(457, 437);
            this.Name = "Logs";
            this.Text = "W7 CallerID Logs";
            ((System.ComponentModel.ISupportInitialize)(this.logGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion Windows Forms Designer generated code
        #region Windows Forms Designer generated code
        private System.ComponentModel.IContainer components = null;
        DataGridView logGrid;
        DataGridViewTextBoxColumn phoneColumn;
        DataGridViewTextBoxColumn nameColumn;
        PictureColumn imageColumn;
        DataGridViewTextBoxColumn dateColumn;
        DataGridViewTextBoxColumn lineColumn;
        TextBox phone;
        Label label1;
        Label label2;
        Label label3;
        ComboBox dateBox;
        Button deleteBtn;
        #endregion Windows Forms Designer generated code
    }
}
#pragma warning restore 108,114
