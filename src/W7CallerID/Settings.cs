/*
 * Lets the user choose and configure serial modems and Bluetooth devices, talk to a modem through
 * a simple terminal, edit e-mail and receiver rows, set a call duration option, and import
 * contacts from Google or Outlook into the callers table. The constructor fills the modem and
 * Bluetooth grids from saved modem records. When none are saved, it falls back to live detection
 * through a WMI query, serial port probing and Bluetooth discovery. It binds the e-mail and
 * receiver grids straight to one Entity Framework context that lives as long as the form. Save
 * rewrites every modem record from the two grids and commits that context, while contact imports
 * go through SaveCaller, which opens a fresh context for each caller. The terminal port, port
 * name, last received text and the ValueFromParent flag are static fields, so every Settings
 * instance shares them and they survive hiding the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Google.Contacts;
using Google.GData.Client;
using NLog;
using Outlook = Microsoft.Office.Interop.Outlook;
using W7CallerID.modules;

namespace W7CallerID
{
    /// <summary>
    /// Settings window for modems, Bluetooth devices, the modem terminal, receivers, e-mails,
    /// contact import and the call duration option. Save and Close hide the form rather than close
    /// it.
    /// </summary>
    public class Settings : Form
    {
        private IContainer components;
        private Button saveButton;
        private TabControl settingsTabControl;
        private TabPage modemsTabPage;
        private Button closeButton;
        private TabPage receiversTabPage;
        private Label receiversHintLabel;
        private TabPage terminalTabPage;
        private Button disconnectButton;
        private Button connectButton;
        private TextBox terminalTextBox;
        private Label terminalHintLabel;
        private DataGridView modemsGrid;
        private Button refreshButton;
        private TabPage emailsTabPage;
        private DataGridView emailsGrid;
        /// <summary>
        /// Modem grid cells are used by position everywhere: 0 name, 1 port, 2 init string, 3
        /// active, 4 speech. DetectDevices, LoadSavedModems, saveButton_Click and
        /// connectButton_Click all index these cells, so reordering the columns in
        /// InitializeComponent changes what each cell means.
        /// </summary>
        private DataGridViewTextBoxColumn modemNameColumn;
        private DataGridViewTextBoxColumn modemPortColumn;
        private DataGridViewComboBoxColumn modemInitStringColumn;
        private DataGridViewCheckBoxColumn modemActiveColumn;
        private DataGridViewCheckBoxColumn modemSpeechColumn;
        private TabPage contactsTabPage;
        private Button outlookImportButton;
        private Label googlePasswordLabel;
        private Label googleUserLabel;
        private TextBox googlePasswordTextBox;
        private TextBox googleUserTextBox;
        private Button googleImportButton;
        private DataGridView receiversGrid;
        /// <summary>
        /// Receiver columns are bound by DataPropertyName to name, port and IsActive. BindGrids
        /// makes column 1 read-only and receiversGrid_CellBeginEdit writes it instead.
        /// </summary>
        private DataGridViewTextBoxColumn receiverNameColumn;
        private DataGridViewTextBoxColumn receiverPortColumn;
        private DataGridViewCheckBoxColumn receiverActiveColumn;
        private GroupBox googleGroupBox;
        private GroupBox outlookGroupBox;
        private TabPage bluetoothTabPage;
        private DataGridView bluetoothGrid;
        /// <summary>
        /// Bluetooth grid cells by position: 0 name, 1 device address (stored as the modem record's
        /// port), 2 active, 3 speech. The same positional rule as the modem grid applies.
        /// </summary>
        private DataGridViewTextBoxColumn bluetoothNameColumn;
        private DataGridViewTextBoxColumn bluetoothAddressColumn;
        private DataGridViewCheckBoxColumn bluetoothActiveColumn;
        private DataGridViewCheckBoxColumn bluetoothSpeechColumn;
        private TabPage generalTabPage;
        private ComboBox durationComboBox;
        private Label durationLabel;
        private GroupBox durationGroupBox;

        public static Google.GData.Contacts.ContactsService GContactService = null;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Port name from the last Connect attempt. The failure message in connectButton_Click
        /// shows it, so after an early failure it can still hold the name from an earlier attempt.
        /// </summary>
        private static string portName = "";
        /// <summary>
        /// Whole terminal text as of the last received chunk. The Enter handler strips it from the
        /// box text to find what the user typed, then resets it to empty.
        /// </summary>
        private static string lastReceivedText = "";
        /// <summary>
        /// Terminal port opened by Connect. Being static, one port is shared by all instances;
        /// Disconnect and Form_Closing close it.
        /// </summary>
        private static SerialPort serialPort;
        /// <summary>
        /// Context created in the constructor and kept for the form's life. The e-mail and receiver
        /// grids are bound to its sets, and Save commits all its pending changes.
        /// </summary>
        protected W7CallerIDEntities W7Content;
        /// <summary>
        /// Backs ValueFromParent and starts true. The constructor sets it false when nothing is
        /// saved or found; Save and Close set it true.
        /// </summary>
        private static bool valueFromParent = true;

        /// <summary>
        /// Disposes the designer container when disposing and one exists, then lets the base Form
        /// dispose its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds every control, with names, captions and fonts taken from the string table by
        /// number. Save, Connect, Disconnect and the terminal box start disabled, and the
        /// constructor enables what it needs. The column order added here to the modem and
        /// Bluetooth grids fixes the cell indexes the rest of the class relies on.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Settings));
            this.saveButton = new Button();
            this.settingsTabControl = new TabControl();
            this.modemsTabPage = new TabPage();
            this.refreshButton = new Button();
            this.modemsGrid = new DataGridView();
            this.modemNameColumn = new DataGridViewTextBoxColumn();
            this.modemPortColumn = new DataGridViewTextBoxColumn();
            this.modemInitStringColumn = new DataGridViewComboBoxColumn();
            this.modemActiveColumn = new DataGridViewCheckBoxColumn();
            this.modemSpeechColumn = new DataGridViewCheckBoxColumn();
            this.bluetoothTabPage = new TabPage();
            this.bluetoothGrid = new DataGridView();
            this.bluetoothNameColumn = new DataGridViewTextBoxColumn();
            this.bluetoothAddressColumn = new DataGridViewTextBoxColumn();
            this.bluetoothActiveColumn = new DataGridViewCheckBoxColumn();
            this.bluetoothSpeechColumn = new DataGridViewCheckBoxColumn();
            this.terminalTabPage = new TabPage();
            this.terminalHintLabel = new Label();
            this.disconnectButton = new Button();
            this.connectButton = new Button();
            this.terminalTextBox = new TextBox();
            this.receiversTabPage = new TabPage();
            this.receiversGrid = new DataGridView();
            this.receiverNameColumn = new DataGridViewTextBoxColumn();
            this.receiverPortColumn = new DataGridViewTextBoxColumn();
            this.receiverActiveColumn = new DataGridViewCheckBoxColumn();
            this.receiversHintLabel = new Label();
            this.emailsTabPage = new TabPage();
            this.emailsGrid = new DataGridView();
            this.contactsTabPage = new TabPage();
            this.googlePasswordLabel = new Label();
            this.googleUserLabel = new Label();
            this.googlePasswordTextBox = new TextBox();
            this.googleUserTextBox = new TextBox();
            this.googleImportButton = new Button();
            this.googleGroupBox = new GroupBox();
            this.outlookGroupBox = new GroupBox();
            this.outlookImportButton = new Button();
            this.generalTabPage = new TabPage();
            this.durationGroupBox = new GroupBox();
            this.durationLabel = new Label();
            this.durationComboBox = new ComboBox();
            this.closeButton = new Button();
            this.settingsTabControl.SuspendLayout();
            this.modemsTabPage.SuspendLayout();
            ((ISupportInitialize)(this.modemsGrid)).BeginInit();
            this.bluetoothTabPage.SuspendLayout();
            ((ISupportInitialize)(this.bluetoothGrid)).BeginInit();
            this.terminalTabPage.SuspendLayout();
            this.receiversTabPage.SuspendLayout();
            ((ISupportInitialize)(this.receiversGrid)).BeginInit();
            this.emailsTabPage.SuspendLayout();
            ((ISupportInitialize)(this.emailsGrid)).BeginInit();
            this.contactsTabPage.SuspendLayout();
            this.outlookGroupBox.SuspendLayout();
            this.generalTabPage.SuspendLayout();
            this.durationGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // saveButton
            // 
            this.saveButton.Enabled = false;
            this.saveButton.Location = new Point(96, 293);
            this.saveButton.Name = StringResources.StringTable.GetString(1922);
            this.saveButton.Size = new Size(75, 23);
            this.saveButton.TabIndex = 1;
            this.saveButton.Text = StringResources.StringTable.GetString(1946);
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new EventHandler(this.saveButton_Click);
            // 
            // settingsTabControl
            // 
            this.settingsTabControl.Controls.Add(this.modemsTabPage);
            this.settingsTabControl.Controls.Add(this.bluetoothTabPage);
            this.settingsTabControl.Controls.Add(this.terminalTabPage);
            this.settingsTabControl.Controls.Add(this.receiversTabPage);
            this.settingsTabControl.Controls.Add(this.emailsTabPage);
            this.settingsTabControl.Controls.Add(this.contactsTabPage);
            this.settingsTabControl.Controls.Add(this.generalTabPage);
            this.settingsTabControl.Location = new Point(0, 3);
            this.settingsTabControl.Name = StringResources.StringTable.GetString(1958);
            this.settingsTabControl.SelectedIndex = 0;
            this.settingsTabControl.Size = new Size(425, 284);
            this.settingsTabControl.TabIndex = 4;
            // 
            // modemsTabPage
            // 
            this.modemsTabPage.Controls.Add(this.refreshButton);
            this.modemsTabPage.Controls.Add(this.modemsGrid);
            this.modemsTabPage.Location = new Point(4, 22);
            this.modemsTabPage.Name = StringResources.StringTable.GetString(1998);
            this.modemsTabPage.Padding = new Padding(3);
            this.modemsTabPage.Size = new Size(417, 258);
            this.modemsTabPage.TabIndex = 0;
            this.modemsTabPage.Text = StringResources.StringTable.GetString(2026);
            this.modemsTabPage.UseVisualStyleBackColor = true;
            // 
            // refreshButton
            // 
            this.refreshButton.Location = new Point(174, 229);
            this.refreshButton.Name = StringResources.StringTable.GetString(2040);
            this.refreshButton.Size = new Size(75, 23);
            this.refreshButton.TabIndex = 11;
            this.refreshButton.Text = StringResources.StringTable.GetString(2064);
            this.refreshButton.UseVisualStyleBackColor = true;
            this.refreshButton.Click += new EventHandler(this.refreshButton_Click);
            // 
            // modemsGrid
            // 
            this.modemsGrid.AllowUserToAddRows = false;
            this.modemsGrid.AllowUserToDeleteRows = false;
            this.modemsGrid.AllowUserToResizeColumns = false;
            this.modemsGrid.AllowUserToResizeRows = false;
            this.modemsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.modemsGrid.Columns.AddRange(new DataGridViewColumn[] {
                this.modemNameColumn,
                this.modemPortColumn,
                this.modemInitStringColumn,
                this.modemActiveColumn,
                this.modemSpeechColumn});
            this.modemsGrid.Location = new Point(3, 6);
            this.modemsGrid.Name = StringResources.StringTable.GetString(2076);
            this.modemsGrid.RowHeadersWidth = 10;
            this.modemsGrid.Size = new Size(408, 213);
            this.modemsGrid.TabIndex = 10;
            // 
            // modemNameColumn
            // 
            this.modemNameColumn.HeaderText = StringResources.StringTable.GetString(2116);
            this.modemNameColumn.Name = StringResources.StringTable.GetString(2128);
            this.modemNameColumn.Width = 175;
            // 
            // modemPortColumn
            // 
            this.modemPortColumn.FillWeight = 90F;
            this.modemPortColumn.HeaderText = StringResources.StringTable.GetString(2150);
            this.modemPortColumn.Name = StringResources.StringTable.GetString(2162);
            this.modemPortColumn.Width = 45;
            // 
            // modemInitStringColumn
            // 
            this.modemInitStringColumn.AutoComplete = false;
            this.modemInitStringColumn.HeaderText = StringResources.StringTable.GetString(2184);
            this.modemInitStringColumn.Items.AddRange(new object[] {
                StringResources.StringTable.GetString(2222),
                StringResources.StringTable.GetString(2244),
                StringResources.StringTable.GetString(2266),
                StringResources.StringTable.GetString(2286),
                StringResources.StringTable.GetString(2302),
                StringResources.StringTable.GetString(2324)});
            this.modemInitStringColumn.Name = StringResources.StringTable.GetString(2340);
            this.modemInitStringColumn.Resizable = DataGridViewTriState.True;
            this.modemInitStringColumn.SortMode = DataGridViewColumnSortMode.Automatic;
            // 
            // modemActiveColumn
            // 
            this.modemActiveColumn.HeaderText = StringResources.StringTable.GetString(2362);
            this.modemActiveColumn.Name = StringResources.StringTable.GetString(2378);
            this.modemActiveColumn.Resizable = DataGridViewTriState.True;
            this.modemActiveColumn.SortMode = DataGridViewColumnSortMode.Automatic;
            this.modemActiveColumn.Width = 38;
            // 
            // modemSpeechColumn
            // 
            this.modemSpeechColumn.HeaderText = StringResources.StringTable.GetString(2404);
            this.modemSpeechColumn.Name = StringResources.StringTable.GetString(2420);
            this.modemSpeechColumn.Resizable = DataGridViewTriState.True;
            this.modemSpeechColumn.SortMode = DataGridViewColumnSortMode.Automatic;
            this.modemSpeechColumn.Width = 45;
            // 
            // bluetoothTabPage
            // 
            this.bluetoothTabPage.Controls.Add(this.bluetoothGrid);
            this.bluetoothTabPage.Location = new Point(4, 22);
            this.bluetoothTabPage.Name = StringResources.StringTable.GetString(2436);
            this.bluetoothTabPage.Padding = new Padding(3);
            this.bluetoothTabPage.Size = new Size(417, 258);
            this.bluetoothTabPage.TabIndex = 5;
            this.bluetoothTabPage.Text = StringResources.StringTable.GetString(2464);
            this.bluetoothTabPage.UseVisualStyleBackColor = true;
            // 
            // bluetoothGrid
            // 
            this.bluetoothGrid.AllowUserToAddRows = false;
            this.bluetoothGrid.AllowUserToDeleteRows = false;
            this.bluetoothGrid.AllowUserToResizeColumns = false;
            this.bluetoothGrid.AllowUserToResizeRows = false;
            this.bluetoothGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.bluetoothGrid.Columns.AddRange(new DataGridViewColumn[] {
                this.bluetoothNameColumn,
                this.bluetoothAddressColumn,
                this.bluetoothActiveColumn,
                this.bluetoothSpeechColumn});
            this.bluetoothGrid.Location = new Point(4, 4);
            this.bluetoothGrid.Name = StringResources.StringTable.GetString(2486);
            this.bluetoothGrid.RowHeadersWidth = 10;
            this.bluetoothGrid.Size = new Size(410, 251);
            this.bluetoothGrid.TabIndex = 0;
            // 
            // bluetoothNameColumn
            // 
            this.bluetoothNameColumn.HeaderText = StringResources.StringTable.GetString(2532);
            this.bluetoothNameColumn.Name = StringResources.StringTable.GetString(2544);
            this.bluetoothNameColumn.Width = 188;
            // 
            // bluetoothAddressColumn
            // 
            this.bluetoothAddressColumn.HeaderText = StringResources.StringTable.GetString(2558);
            this.bluetoothAddressColumn.Name = StringResources.StringTable.GetString(2576);
            // 
            // bluetoothActiveColumn
            // 
            this.bluetoothActiveColumn.HeaderText = StringResources.StringTable.GetString(2594);
            this.bluetoothActiveColumn.Name = StringResources.StringTable.GetString(2610);
            this.bluetoothActiveColumn.Resizable = DataGridViewTriState.True;
            this.bluetoothActiveColumn.SortMode = DataGridViewColumnSortMode.Automatic;
            this.bluetoothActiveColumn.Width = 55;
            // 
            // bluetoothSpeechColumn
            // 
            this.bluetoothSpeechColumn.HeaderText = StringResources.StringTable.GetString(2626);
            this.bluetoothSpeechColumn.Name = StringResources.StringTable.GetString(2642);
            this.bluetoothSpeechColumn.Width = 55;
            // 
            // terminalTabPage
            // 
            this.terminalTabPage.Controls.Add(this.terminalHintLabel);
            this.terminalTabPage.Controls.Add(this.disconnectButton);
            this.terminalTabPage.Controls.Add(this.connectButton);
            this.terminalTabPage.Controls.Add(this.terminalTextBox);
            this.terminalTabPage.Location = new Point(4, 22);
            this.terminalTabPage.Name = StringResources.StringTable.GetString(2660);
            this.terminalTabPage.Size = new Size(417, 258);
            this.terminalTabPage.TabIndex = 2;
            this.terminalTabPage.Text = StringResources.StringTable.GetString(2686);
            this.terminalTabPage.UseVisualStyleBackColor = true;
            // 
            // terminalHintLabel
            // 
            this.terminalHintLabel.AutoSize = true;
            this.terminalHintLabel.Font = new Font(StringResources.StringTable.GetString(2710), 6.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.terminalHintLabel.ForeColor = SystemColors.HotTrack;
            this.terminalHintLabel.Location = new Point(3, 11);
            this.terminalHintLabel.Name = StringResources.StringTable.GetString(2754);
            this.terminalHintLabel.Size = new Size(355, 24);
            this.terminalHintLabel.TabIndex = 4;
            this.terminalHintLabel.Text = StringResources.StringTable.GetString(2770);
            // 
            // disconnectButton
            // 
            this.disconnectButton.Enabled = false;
            this.disconnectButton.Location = new Point(250, 232);
            this.disconnectButton.Name = StringResources.StringTable.GetString(3112);
            this.disconnectButton.Size = new Size(75, 23);
            this.disconnectButton.TabIndex = 2;
            this.disconnectButton.Text = StringResources.StringTable.GetString(3144);
            this.disconnectButton.UseVisualStyleBackColor = true;
            this.disconnectButton.Click += new EventHandler(this.disconnectButton_Click);
            // 
            // connectButton
            // 
            this.connectButton.Enabled = false;
            this.connectButton.Location = new Point(91, 232);
            this.connectButton.Name = StringResources.StringTable.GetString(3156);
            this.connectButton.Size = new Size(75, 23);
            this.connectButton.TabIndex = 1;
            this.connectButton.Text = StringResources.StringTable.GetString(3190);
            this.connectButton.UseVisualStyleBackColor = true;
            this.connectButton.Click += new EventHandler(this.connectButton_Click);
            // 
            // terminalTextBox
            // 
            this.terminalTextBox.Enabled = false;
            this.terminalTextBox.Font = new Font(StringResources.StringTable.GetString(3204), 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.terminalTextBox.Location = new Point(0, 45);
            this.terminalTextBox.Multiline = true;
            this.terminalTextBox.Name = StringResources.StringTable.GetString(3248);
            this.terminalTextBox.ScrollBars = ScrollBars.Vertical;
            this.terminalTextBox.Size = new Size(414, 181);
            this.terminalTextBox.TabIndex = 3;
            // 
            // receiversTabPage
            // 
            this.receiversTabPage.Controls.Add(this.receiversGrid);
            this.receiversTabPage.Controls.Add(this.receiversHintLabel);
            this.receiversTabPage.Location = new Point(4, 22);
            this.receiversTabPage.Name = StringResources.StringTable.GetString(3282);
            this.receiversTabPage.Padding = new Padding(3);
            this.receiversTabPage.Size = new Size(417, 258);
            this.receiversTabPage.TabIndex = 1;
            this.receiversTabPage.Text = StringResources.StringTable.GetString(3318);
            this.receiversTabPage.UseVisualStyleBackColor = true;
            // 
            // receiversGrid
            // 
            this.receiversGrid.AutoGenerateColumns = false;
            this.receiversGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.receiversGrid.Columns.AddRange(new DataGridViewColumn[] {
                this.receiverNameColumn,
                this.receiverPortColumn,
                this.receiverActiveColumn});
            this.receiversGrid.Location = new Point(3, 45);
            this.receiversGrid.Name = StringResources.StringTable.GetString(3336);
            this.receiversGrid.Size = new Size(408, 207);
            this.receiversGrid.TabIndex = 15;
            // 
            // receiverNameColumn
            // 
            this.receiverNameColumn.DataPropertyName = "name";
            this.receiverNameColumn.HeaderText = "name";
            this.receiverNameColumn.Name = "receiverNameColumn";
            // 
            // receiverPortColumn
            // 
            this.receiverPortColumn.DataPropertyName = "port";
            this.receiverPortColumn.HeaderText = "port";
            this.receiverPortColumn.Name = "receiverPortColumn";
            // 
            // receiverActiveColumn
            // 
            this.receiverActiveColumn.DataPropertyName = "IsActive";
            this.receiverActiveColumn.HeaderText = "IsActive";
            this.receiverActiveColumn.Name = "receiverActiveColumn";
            // 
            // receiversHintLabel
            // 
            this.receiversHintLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.receiversHintLabel.ForeColor = SystemColors.HotTrack;
            this.receiversHintLabel.Location = new Point(27, 3);
            this.receiversHintLabel.Name = StringResources.StringTable.GetString(3364);
            this.receiversHintLabel.Size = new Size(361, 39);
            this.receiversHintLabel.TabIndex = 9;
            this.receiversHintLabel.Text = StringResources.StringTable.GetString(3380);
            this.receiversHintLabel.TextAlign = ContentAlignment.TopCenter;
            // 
            // emailsTabPage
            // 
            this.emailsTabPage.Controls.Add(this.emailsGrid);
            this.emailsTabPage.Location = new Point(4, 22);
            this.emailsTabPage.Name = StringResources.StringTable.GetString(3718);
            this.emailsTabPage.Padding = new Padding(3);
            this.emailsTabPage.Size = new Size(417, 258);
            this.emailsTabPage.TabIndex = 3;
            this.emailsTabPage.Text = StringResources.StringTable.GetString(3732);
            this.emailsTabPage.UseVisualStyleBackColor = true;
            // 
            // emailsGrid
            // 
            this.emailsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.emailsGrid.Location = new Point(9, 7);
            this.emailsGrid.Name = StringResources.StringTable.GetString(3748);
            this.emailsGrid.Size = new Size(397, 245);
            this.emailsGrid.TabIndex = 0;
            // 
            // contactsTabPage
            // 
            this.contactsTabPage.Controls.Add(this.googlePasswordLabel);
            this.contactsTabPage.Controls.Add(this.googleUserLabel);
            this.contactsTabPage.Controls.Add(this.googlePasswordTextBox);
            this.contactsTabPage.Controls.Add(this.googleUserTextBox);
            this.contactsTabPage.Controls.Add(this.googleImportButton);
            this.contactsTabPage.Controls.Add(this.googleGroupBox);
            this.contactsTabPage.Controls.Add(this.outlookGroupBox);
            this.contactsTabPage.Location = new Point(4, 22);
            this.contactsTabPage.Name = StringResources.StringTable.GetString(3778);
            this.contactsTabPage.Size = new Size(417, 258);
            this.contactsTabPage.TabIndex = 4;
            this.contactsTabPage.Text = StringResources.StringTable.GetString(3804);
            this.contactsTabPage.UseVisualStyleBackColor = true;
            // 
            // googlePasswordLabel
            // 
            this.googlePasswordLabel.AutoSize = true;
            this.googlePasswordLabel.Font = new Font(StringResources.StringTable.GetString(3838), 6.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.googlePasswordLabel.Location = new Point(59, 78);
            this.googlePasswordLabel.Name = StringResources.StringTable.GetString(3882);
            this.googlePasswordLabel.Size = new Size(47, 12);
            this.googlePasswordLabel.TabIndex = 5;
            this.googlePasswordLabel.Text = StringResources.StringTable.GetString(3898);
            // 
            // googleUserLabel
            // 
            this.googleUserLabel.AutoSize = true;
            this.googleUserLabel.Font = new Font(StringResources.StringTable.GetString(3918), 6.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.googleUserLabel.Location = new Point(59, 39);
            this.googleUserLabel.Name = StringResources.StringTable.GetString(3962);
            this.googleUserLabel.Size = new Size(52, 12);
            this.googleUserLabel.TabIndex = 4;
            this.googleUserLabel.Text = StringResources.StringTable.GetString(3978);
            // 
            // googlePasswordTextBox
            // 
            this.googlePasswordTextBox.Location = new Point(62, 94);
            this.googlePasswordTextBox.Name = StringResources.StringTable.GetString(4000);
            this.googlePasswordTextBox.Size = new Size(162, 20);
            this.googlePasswordTextBox.TabIndex = 3;
            // 
            // googleUserTextBox
            // 
            this.googleUserTextBox.Location = new Point(62, 55);
            this.googleUserTextBox.Name = StringResources.StringTable.GetString(4034);
            this.googleUserTextBox.Size = new Size(162, 20);
            this.googleUserTextBox.TabIndex = 2;
            // 
            // googleImportButton
            // 
            this.googleImportButton.Font = new Font(StringResources.StringTable.GetString(4060), 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.googleImportButton.Image = ((Image)(resources.GetObject(StringResources.StringTable.GetString(4104))));
            this.googleImportButton.Location = new Point(259, 39);
            this.googleImportButton.Name = StringResources.StringTable.GetString(4144);
            this.googleImportButton.Size = new Size(72, 72);
            this.googleImportButton.TabIndex = 1;
            this.googleImportButton.UseVisualStyleBackColor = true;
            this.googleImportButton.Click += new EventHandler(this.googleImportButton_Click);
            // 
            // googleGroupBox
            // 
            this.googleGroupBox.Font = new Font(StringResources.StringTable.GetString(4172), 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.googleGroupBox.Location = new Point(53, 26);
            this.googleGroupBox.Name = StringResources.StringTable.GetString(4216);
            this.googleGroupBox.Size = new Size(312, 96);
            this.googleGroupBox.TabIndex = 6;
            this.googleGroupBox.TabStop = false;
            this.googleGroupBox.Text = StringResources.StringTable.GetString(4238);
            // 
            // outlookGroupBox
            // 
            this.outlookGroupBox.Controls.Add(this.outlookImportButton);
            this.outlookGroupBox.Font = new Font(StringResources.StringTable.GetString(4252), 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.outlookGroupBox.Location = new Point(53, 139);
            this.outlookGroupBox.Name = StringResources.StringTable.GetString(4296);
            this.outlookGroupBox.Size = new Size(312, 96);
            this.outlookGroupBox.TabIndex = 7;
            this.outlookGroupBox.TabStop = false;
            this.outlookGroupBox.Text = StringResources.StringTable.GetString(4318);
            // 
            // outlookImportButton
            // 
            this.outlookImportButton.Font = new Font(StringResources.StringTable.GetString(4336), 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.outlookImportButton.Image = ((Image)(resources.GetObject(StringResources.StringTable.GetString(4380))));
            this.outlookImportButton.Location = new Point(206, 15);
            this.outlookImportButton.Name = StringResources.StringTable.GetString(4422);
            this.outlookImportButton.Size = new Size(72, 72);
            this.outlookImportButton.TabIndex = 0;
            this.outlookImportButton.UseVisualStyleBackColor = true;
            this.outlookImportButton.Click += new EventHandler(this.outlookImportButton_Click);
            // 
            // generalTabPage
            // 
            this.generalTabPage.Controls.Add(this.durationGroupBox);
            this.generalTabPage.Location = new Point(4, 22);
            this.generalTabPage.Name = StringResources.StringTable.GetString(4452);
            this.generalTabPage.Size = new Size(417, 258);
            this.generalTabPage.TabIndex = 6;
            this.generalTabPage.Text = StringResources.StringTable.GetString(4472);
            this.generalTabPage.UseVisualStyleBackColor = true;
            // 
            // durationGroupBox
            // 
            this.durationGroupBox.Controls.Add(this.durationLabel);
            this.durationGroupBox.Controls.Add(this.durationComboBox);
            this.durationGroupBox.Font = new Font(StringResources.StringTable.GetString(4486), 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.durationGroupBox.Location = new Point(52, 73);
            this.durationGroupBox.Name = StringResources.StringTable.GetString(4530);
            this.durationGroupBox.Size = new Size(312, 96);
            this.durationGroupBox.TabIndex = 7;
            this.durationGroupBox.TabStop = false;
            // 
            // durationLabel
            // 
            this.durationLabel.AutoSize = true;
            this.durationLabel.Location = new Point(91, 18);
            this.durationLabel.Name = StringResources.StringTable.GetString(4552);
            this.durationLabel.Size = new Size(101, 13);
            this.durationLabel.TabIndex = 0;
            this.durationLabel.Text = StringResources.StringTable.GetString(4568);
            // 
            // durationComboBox
            // 
            this.durationComboBox.FormattingEnabled = true;
            this.durationComboBox.Items.AddRange(new object[] {
                StringResources.StringTable.GetString(4602),
                StringResources.StringTable.GetString(4608),
                StringResources.StringTable.GetString(4616),
                StringResources.StringTable.GetString(4624)});
            this.durationComboBox.Location = new Point(94, 44);
            this.durationComboBox.Name = StringResources.StringTable.GetString(4632);
            this.durationComboBox.Size = new Size(121, 21);
            this.durationComboBox.TabIndex = 1;
            // 
            // closeButton
            // 
            this.closeButton.Location = new Point(264, 293);
            this.closeButton.Name = StringResources.StringTable.GetString(4662);
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.TabIndex = 4;
            this.closeButton.Text = StringResources.StringTable.GetString(4690);
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new EventHandler(this.closeButton_Click);
            // 
            // Settings
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(422, 321);
            this.Controls.Add(this.settingsTabControl);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.saveButton);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject(StringResources.StringTable.GetString(4706))));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = StringResources.StringTable.GetString(4730);
            this.Text = StringResources.StringTable.GetString(4750);
            this.settingsTabControl.ResumeLayout(false);
            this.modemsTabPage.ResumeLayout(false);
            ((ISupportInitialize)(this.modemsGrid)).EndInit();
            this.bluetoothTabPage.ResumeLayout(false);
            ((ISupportInitialize)(this.bluetoothGrid)).EndInit();
            this.terminalTabPage.ResumeLayout(false);
            this.terminalTabPage.PerformLayout();
            this.receiversTabPage.ResumeLayout(false);
            ((ISupportInitialize)(this.receiversGrid)).EndInit();
            this.emailsTabPage.ResumeLayout(false);
            ((ISupportInitialize)(this.emailsGrid)).EndInit();
            this.contactsTabPage.ResumeLayout(false);
            this.contactsTabPage.PerformLayout();
            this.outlookGroupBox.ResumeLayout(false);
            this.generalTabPage.ResumeLayout(false);
            this.durationGroupBox.ResumeLayout(false);
            this.durationGroupBox.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Reads and writes the static valueFromParent, so the flag belongs to the class rather
        /// than to one form.
        /// </summary>
        public bool ValueFromParent
        {
            get { return valueFromParent; }
            set { valueFromParent = value; }
        }

        /// <summary>
        /// Handlers are attached only after InitializeComponent has created the controls. The form
        /// is then placed at the bottom-right corner of the working area of the screen holding
        /// point (0,0), and the device grids are loaded before binding the others.
        /// </summary>
        public Settings()
        {
            ShowInTaskbar = false;
            InitializeComponent();
            W7Content = new W7CallerIDEntities(Utilities.SystemHelper.GetConnectionString());
            terminalTextBox.KeyPress += new KeyPressEventHandler(terminalTextBox_KeyPress);
            emailsGrid.CellValidating += new DataGridViewCellValidatingEventHandler(emailsGrid_CellValidating);
            emailsGrid.CellEndEdit += new DataGridViewCellEventHandler(emailsGrid_CellEndEdit);
            receiversGrid.CellValidating += new DataGridViewCellValidatingEventHandler(receiversGrid_CellValidating);
            receiversGrid.CellEndEdit += new DataGridViewCellEventHandler(receiversGrid_CellEndEdit);
            receiversGrid.CellBeginEdit += new DataGridViewCellCancelEventHandler(receiversGrid_CellBeginEdit);
            // Closing fires only on a real close; Save and Close just hide the form, so a terminal
            // port stays open across hides until Disconnect or a real close.
            Closing += new CancelEventHandler(Form_Closing);

            StartPosition = FormStartPosition.Manual;
            Rectangle workingArea = Screen.GetWorkingArea(new Point(0, 0));
            // Example: with a working area ending at (1920, 1040) and a 438×360 window, the form
            // lands at (1482, 680), flush with the right and bottom edges.
            this.Location = new Point(workingArea.Right - Size.Width, workingArea.Bottom - Size.Height);

            // Each settings row's hash is tried as the combo selection in turn, so with several
            // rows the last one decides what is shown.
            foreach (setting item in W7Content.settings)
            {
                durationComboBox.SelectedItem = item.hash;
            }

            // Live detection runs only when nothing is saved. DetectDevices writes rows by index
            // from 0, which holds here because a zero count means LoadSavedModems added no rows to
            // either grid.
            if (LoadSavedModems() == 0)
            {
                if (DetectDevices() == 0)
                {
                    // With nothing saved and nothing found, the flag is cleared and the form
                    // hidden while still inside its constructor; construction then carries on and
                    // still binds the grids.
                    MessageBox.Show(StringResources.StringTable.GetString(4770));
                    ValueFromParent = false;
                    this.Hide();
                }
                else
                {
                    saveButton.Enabled = true;
                    connectButton.Enabled = true;
                }
            }

            // Save and Connect end up enabled on every path, including the one where no device was
            // found.
            saveButton.Enabled = true;
            connectButton.Enabled = true;

            BindGrids();
        }

        /// <summary>
        /// Closes the shared terminal port if it is open, so the port is released when the form
        /// really closes.
        /// </summary>
        public void Form_Closing(object sender, CancelEventArgs e)
        {
            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.Close();
            }
        }

        /// <summary>
        /// Enumerates serial ports through a WMI query and keeps entries whose filtered property
        /// lacks a string-table marker. It adds a modem row only for ports that open at 115200
        /// baud, 8 data bits, no parity and one stop bit, so ports that fail to open are logged and
        /// skipped. It then adds one Bluetooth row per discovered device. Returns modem rows plus
        /// Bluetooth rows; rows are written by index from 0, so both grids must be empty on entry.
        /// </summary>
        private int DetectDevices()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringResources.StringTable.GetString(4966));
            List<ModemEntry> entries = new List<ModemEntry>();

            foreach (ManagementObject port in searcher.Get())
            {
                // Entries whose filtered property contains the marker are dropped before any port
                // is opened.
                if (!port[StringResources.StringTable.GetString(5028)].ToString().Contains(StringResources.StringTable.GetString(5046)))
                {
                    ModemEntry entry = new ModemEntry();
                    entry.Name = port[StringResources.StringTable.GetString(5108)].ToString();
                    entry.Port = port[StringResources.StringTable.GetString(5126)].ToString();
                    entries.Add(entry);
                }
            }

            // count is both the next modem grid row index and the running total; the Bluetooth
            // loop keeps adding to it.
            int count = 0;
            foreach (ModemEntry entry in entries)
            {
                try
                {
                    SerialPort probe = new SerialPort();
                    probe.PortName = entry.Port;
                    probe.BaudRate = 115200;
                    probe.Parity = Parity.None;
                    probe.DataBits = 8;
                    probe.StopBits = StopBits.One;
                    probe.Handshake = Handshake.None;
                    // Opening the port is the probe: a failure jumps to the catch before a row is
                    // added, so count advances only for ports that opened. The probe port is
                    // closed again right after, and Connect later opens its own.
                    probe.Open();

                    modemsGrid.Rows.Add();
                    modemsGrid.Rows[count].Cells[0].Value = entry.Name;
                    modemsGrid.Rows[count].Cells[1].Value = entry.Port;
                    // Newly detected modems get the string-table default init string, with active
                    // checked and speech unchecked.
                    modemsGrid.Rows[count].Cells[2].Value = StringResources.StringTable.GetString(5150);
                    modemsGrid.Rows[count].Cells[3].Value = true;
                    modemsGrid.Rows[count].Cells[4].Value = false;
                    count++;

                    probe.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(ex.ToString());
                }
            }

            try
            {
                // Any exception from creating the client or discovering devices is swallowed. The
                // result then counts only the modem rows already added, plus any Bluetooth rows
                // written before the failure.
                InTheHand.Net.Sockets.BluetoothClient client = new InTheHand.Net.Sockets.BluetoothClient();
                InTheHand.Net.Sockets.BluetoothDeviceInfo[] devices = client.DiscoverDevices();
                client.Close();
                // The Bluetooth grid keeps its own row index because count already includes the
                // modem rows. Example: 2 ports opened and 3 devices found fill modem rows 0–1 and
                // Bluetooth rows 0–2, and the method returns 5.
                int row = 0;
                foreach (InTheHand.Net.Sockets.BluetoothDeviceInfo device in devices)
                {
                    bluetoothGrid.Rows.Add();
                    bluetoothGrid.Rows[row].Cells[1].Value = device.DeviceAddress.ToString();
                    bluetoothGrid.Rows[row].Cells[0].Value = device.DeviceName;
                    bluetoothGrid.Rows[row].Cells[2].Value = true;
                    bluetoothGrid.Rows[row].Cells[3].Value = false;
                    count++;
                    row++;
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Fills both grids from saved modem records, splitting them by two string-table markers
        /// tested against the port. Records whose port contains the first marker go to the modem
        /// grid; records whose port lacks the second marker go to the Bluetooth grid. Because the
        /// markers are separate values, a record may land in one grid, both or neither. Returns the
        /// total rows added, and the constructor reads zero as nothing saved.
        /// </summary>
        private int LoadSavedModems()
        {
            int count = 0;

            string modemPortMarker = StringResources.StringTable.GetString(5178);
            // The IQueryable Where is translated by Entity Framework into the store query, so
            // Contains is evaluated by the database rather than in memory.
            IQueryable<modem> modems = W7Content.modems.Where(m => m.port.Contains(modemPortMarker));
            foreach (modem item in modems)
            {
                modemsGrid.Rows.Add();
                modemsGrid.Rows[count].Cells[0].Value = item.name;
                modemsGrid.Rows[count].Cells[1].Value = item.port;
                modemsGrid.Rows[count].Cells[2].Value = item.initString;
                modemsGrid.Rows[count].Cells[3].Value = item.IsActive;
                modemsGrid.Rows[count].Cells[4].Value = item.speech;
                count++;
            }

            int bluetoothRow = 0;
            string bluetoothPortMarker = StringResources.StringTable.GetString(5194);
            IQueryable<modem> devices = W7Content.modems.Where(m => !m.port.Contains(bluetoothPortMarker));
            foreach (modem item in devices)
            {
                bluetoothGrid.Rows.Add();
                bluetoothGrid.Rows[bluetoothRow].Cells[0].Value = item.name;
                bluetoothGrid.Rows[bluetoothRow].Cells[1].Value = item.port;
                bluetoothGrid.Rows[bluetoothRow].Cells[2].Value = item.IsActive;
                bluetoothGrid.Rows[bluetoothRow].Cells[3].Value = item.speech;
                count++;
                bluetoothRow++;
            }

            return count;
        }

        /// <summary>
        /// Binds the e-mail and receiver grids directly to the context's sets, so edits there
        /// change entities tracked by the same context that Save commits. The receivers port column
        /// is made read-only because receiversGrid_CellBeginEdit supplies its value.
        /// </summary>
        private void BindGrids()
        {
            emailsGrid.DataSource = W7Content.emails;
            receiversGrid.DataSource = W7Content.receivers;
            receiversGrid.Columns[1].ReadOnly = true;
        }

        /// <summary>
        /// Writes the duration choice into every settings row and replaces every modem record with
        /// records rebuilt from the two grids. It then commits all pending changes of the shared
        /// context in one SaveChanges call and hides the form.
        /// </summary>
        private void saveButton_Click(object sender, EventArgs e)
        {
            // Every settings row gets the same duration choice; with nothing selected, the
            // string-table default is stored.
            foreach (setting item in W7Content.settings)
            {
                if (durationComboBox.SelectedItem != null)
                {
                    item.hash = durationComboBox.SelectedItem.ToString();
                }
                else
                {
                    item.hash = StringResources.StringTable.GetString(5204);
                }
            }

            // DeleteObject only marks each record. The deletes run together with the inserts below
            // when SaveChanges is called, so a successful save leaves the table holding exactly
            // the grid rows.
            foreach (modem existing in W7Content.modems)
            {
                W7Content.modems.DeleteObject(existing);
            }

            // Cells are read without null checks and the flags are unboxed with a bool cast, so
            // every cell in a row must be set, as both loaders do. A null cell throws before
            // SaveChanges, and nothing is saved.
            foreach (DataGridViewRow row in modemsGrid.Rows)
            {
                modem newModem = new modem();
                newModem.name = row.Cells[0].Value.ToString();
                newModem.port = row.Cells[1].Value.ToString();
                newModem.BaudRate = 115200;
                newModem.IsActive = (bool)row.Cells[3].Value;
                newModem.speech = (bool)row.Cells[4].Value;
                newModem.initString = row.Cells[2].Value.ToString();
                W7Content.modems.AddObject(newModem);
            }

            // Bluetooth rows are also stored as modem records: the device address goes into port,
            // and the init string is a fixed string-table value.
            foreach (DataGridViewRow row in bluetoothGrid.Rows)
            {
                modem newDevice = new modem();
                newDevice.name = row.Cells[0].Value.ToString();
                newDevice.port = row.Cells[1].Value.ToString();
                newDevice.BaudRate = 115200;
                newDevice.IsActive = (bool)row.Cells[2].Value;
                newDevice.speech = (bool)row.Cells[3].Value;
                newDevice.initString = StringResources.StringTable.GetString(5218);
                W7Content.modems.AddObject(newDevice);
            }

            W7Content.SaveChanges();
            ValueFromParent = true;
            this.Hide();
        }

        /// <summary>
        /// Opens the port named in the selected modem row at 115200 baud (8N1) and sends that row's
        /// init string with a string-table suffix. Replies arrive through serialPort_DataReceived.
        /// </summary>
        private void connectButton_Click(object sender, EventArgs e)
        {
            // The terminal box is enabled before the try, so it stays enabled even when opening
            // the port fails.
            terminalTextBox.Enabled = true;
            serialPort = new SerialPort();
            // The row comes from the current cell. With no current cell this is -1, Rows[-1]
            // throws inside the try, and the failure message is shown.
            int rowIndex = modemsGrid.CurrentCellAddress.Y;
            // Each click creates a new SerialPort in the static field; the handler always reads
            // from whatever serialPort holds when data arrives.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
            try
            {
                serialPort.PortName = modemsGrid.Rows[rowIndex].Cells[1].Value.ToString();
                portName = serialPort.PortName;
                serialPort.BaudRate = 115200;
                serialPort.Parity = Parity.None;
                serialPort.DataBits = 8;
                serialPort.StopBits = StopBits.One;
                serialPort.Handshake = Handshake.None;
                serialPort.Open();

                // The buttons flip only after Open succeeds, so a failed attempt leaves Connect
                // available for another try.
                disconnectButton.Enabled = true;
                connectButton.Enabled = false;

                // WriteLine appends the port's NewLine after the string-table suffix.
                serialPort.WriteLine(modemsGrid.Rows[rowIndex].Cells[2].Value.ToString() + StringResources.StringTable.GetString(5240));
                terminalTextBox.Focus();
            }
            catch
            {
                // If the exception came before portName was assigned, the message shows the name
                // from an earlier attempt.
                MessageBox.Show(StringResources.StringTable.GetString(5248) + portName + StringResources.StringTable.GetString(5294));
            }
        }

        /// <summary>
        /// Runs on a serial-port worker thread, so the box is only touched inside BeginInvoke, which
        /// does not wait for the window's thread: closing the port there waits for this thread.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting drains whatever the port has buffered, so one event can carry part
                // of a reply or several replies.
                string receivedText = serialPort.ReadExisting();
                // Text is appended only on the InvokeRequired branch. BeginInvoke queues the
                // update for the window's thread and returns at once.
                if (terminalTextBox.InvokeRequired)
                {
                    terminalTextBox.BeginInvoke((MethodInvoker)delegate
                    {
                        terminalTextBox.Text = terminalTextBox.Text + receivedText;
                        // lastReceivedText becomes the whole box text after the append; this is
                        // what the Enter handler removes to isolate the typed command.
                        lastReceivedText = terminalTextBox.Text;
                        // Places the caret at the end and scrolls there, so the newest text stays
                        // visible.
                        terminalTextBox.Select(terminalTextBox.Text.Length, 0);
                        terminalTextBox.ScrollToCaret();
                    });
                }
            }
            catch (TimeoutException)
            {
            }
        }

        /// <summary>
        /// On Enter, sends what the user typed since the last received data. Example: the box holds
        /// "OK" followed by typed "ATI", with lastReceivedText "OK", so the command is "ATI". It is
        /// written as "ATI", a carriage return, and the port's NewLine. Other keys are ignored
        /// here.
        /// </summary>
        private void terminalTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                string command = string.Empty;
                if (lastReceivedText != string.Empty)
                {
                    // Replace removes every occurrence of the received text, not only the leading
                    // one, so typed text that repeats it is cut as well.
                    command = terminalTextBox.Text.Replace(lastReceivedText, "");
                }
                else
                {
                    command = terminalTextBox.Text;
                }

                // Box text over 1000 characters is cleared only after the command has been taken
                // from it.
                if (terminalTextBox.Text.Length > 1000)
                {
                    terminalTextBox.Text = "";
                }

                // Without an open port the command is dropped, but lastReceivedText is still reset
                // below.
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.WriteLine(command + e.KeyChar.ToString());
                }
                // Reset after each Enter, so a second Enter before new data arrives sends the
                // whole box text.
                lastReceivedText = "";
            }
        }

        /// <summary>
        /// Disconnect is enabled only after a successful Connect, so serialPort is set by the time
        /// this runs.
        /// </summary>
        private void disconnectButton_Click(object sender, EventArgs e)
        {
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
            disconnectButton.Enabled = false;
            connectButton.Enabled = true;
        }

        /// <summary>
        /// Both grids are emptied first because DetectDevices writes rows by index starting at 0.
        /// If nothing is found, a message is shown and the grids stay empty.
        /// </summary>
        private void refreshButton_Click(object sender, EventArgs e)
        {
            while (modemsGrid.Rows.Count > 0)
            {
                modemsGrid.Rows.RemoveAt(0);
            }
            while (bluetoothGrid.Rows.Count > 0)
            {
                bluetoothGrid.Rows.RemoveAt(0);
            }

            if (DetectDevices() == 0)
            {
                MessageBox.Show(StringResources.StringTable.GetString(5300));
            }
        }

        /// <summary>
        /// Hides without saving. Edits in the bound grids stay pending in the context, and a later
        /// Save commits them.
        /// </summary>
        private void closeButton_Click(object sender, EventArgs e)
        {
            ValueFromParent = true;
            this.Hide();
        }

        /// <summary>
        /// Runs three checks in turn. Only the new-row and empty-value exits return early, so a
        /// later check can overwrite the error text set by an earlier one.
        /// </summary>
        private void emailsGrid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // RowCount includes the new-row placeholder when the grid shows one. Above 4 rows
            // every cell validation is refused, so no edit can be committed until rows are
            // removed.
            if (emailsGrid.RowCount > 4)
            {
                e.Cancel = true;
                emailsGrid.Rows[e.RowIndex].ErrorText = StringResources.StringTable.GetString(5496);
            }

            string headerText = emailsGrid.Columns[e.ColumnIndex].HeaderText;

            // A value is accepted only if it parses as an int and is not negative: "25" passes,
            // while "-3" and "abc" are refused.
            if (headerText.Equals(StringResources.StringTable.GetString(5566)))
            {
                if (emailsGrid.Rows[e.RowIndex].IsNewRow)
                {
                    return;
                }

                int value;
                if (!int.TryParse(e.FormattedValue.ToString(), out value) || value < 0)
                {
                    e.Cancel = true;
                    emailsGrid.Rows[e.RowIndex].ErrorText = StringResources.StringTable.GetString(5578);
                }
            }

            // Once a cell in this column holds a value, any different formatted value is refused.
            // The column can be filled once and afterwards only re-entered unchanged; empty cells
            // and the new row are not checked.
            if (headerText.Equals(StringResources.StringTable.GetString(5662)))
            {
                if (emailsGrid.Rows[e.RowIndex].IsNewRow)
                {
                    return;
                }
                if (emailsGrid[e.ColumnIndex, e.RowIndex].Value == null)
                {
                    return;
                }
                if (emailsGrid[e.ColumnIndex, e.RowIndex].Value.ToString() != e.FormattedValue.ToString())
                {
                    e.Cancel = true;
                    emailsGrid.Rows[e.RowIndex].ErrorText = StringResources.StringTable.GetString(5670);
                }
            }
        }

        /// <summary>
        /// Follows the e-mail pattern with a limit above 9 rows and a write-once column, and adds a
        /// uniqueness rule for the first column.
        /// </summary>
        private void receiversGrid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (receiversGrid.RowCount > 9)
            {
                e.Cancel = true;
                receiversGrid.Rows[e.RowIndex].ErrorText = StringResources.StringTable.GetString(5722);
            }

            string headerText = receiversGrid.Columns[e.ColumnIndex].HeaderText;

            if (headerText.Equals(StringResources.StringTable.GetString(5792)))
            {
                if (receiversGrid.Rows[e.RowIndex].IsNewRow)
                {
                    return;
                }
                if (receiversGrid[e.ColumnIndex, e.RowIndex].Value == null)
                {
                    return;
                }
                if (receiversGrid[e.ColumnIndex, e.RowIndex].Value.ToString() != e.FormattedValue.ToString())
                {
                    e.Cancel = true;
                    receiversGrid.Rows[e.RowIndex].ErrorText = StringResources.StringTable.GetString(5814);
                }
            }

            // A first-column edit is compared to column 0 of every other row, so no two rows share
            // that first value.
            int rowIndex = 0;
            foreach (DataGridViewRow row in receiversGrid.Rows)
            {
                // Example: rows 0 and 1 hold "A" and "B". Typing "A" into row 1, column 0, matches
                // row 0, whose index differs, so the edit is refused. Re-entering "B" in row 1
                // matches only its own row and passes.
                if (e.ColumnIndex == 0 && row.Cells[0].Value != null && row.Cells[0].Value.ToString() == e.FormattedValue.ToString() && e.RowIndex != rowIndex)
                {
                    e.Cancel = true;
                    receiversGrid.Rows[e.RowIndex].ErrorText = StringResources.StringTable.GetString(5872);
                }
                rowIndex++;
            }
        }

        /// <summary>
        /// Clears the message left by a refused validation once editing of the cell ends.
        /// </summary>
        private void emailsGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            emailsGrid.Rows[e.RowIndex].ErrorText = string.Empty;
        }

        private void receiversGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            receiversGrid.Rows[e.RowIndex].ErrorText = string.Empty;
        }

        /// <summary>
        /// Any edit starting in any column writes 8000 into that row's read-only port column, so
        /// every row that has been edited carries that port value.
        /// </summary>
        private void receiversGrid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            receiversGrid.Rows[e.RowIndex].Cells[1].Value = 8000;
        }

        /// <summary>
        /// The success message appears only when the import returns true. Failures have already
        /// shown their own message inside the import.
        /// </summary>
        private void outlookImportButton_Click(object sender, EventArgs e)
        {
            if (ImportOutlookContacts())
            {
                MessageBox.Show(StringResources.StringTable.GetString(5934));
            }
        }

        private void googleImportButton_Click(object sender, EventArgs e)
        {
            if (ImportGoogleContacts(googleUserTextBox.Text, googlePasswordTextBox.Text))
            {
                MessageBox.Show(StringResources.StringTable.GetString(6022));
            }
        }

        /// <summary>
        /// Signs in with the given user name and password, reads the contacts feed, and saves one
        /// caller for each phone number of every contact that has at least one. Any exception from
        /// the feed or the save loop ends the whole import with a message box and a false result.
        /// Callers saved before the failure stay saved, because SaveCaller commits each one in its
        /// own context.
        /// </summary>
        private bool ImportGoogleContacts(string userName, string password)
        {
            bool result = true;
            try
            {
                RequestSettings requestSettings = new RequestSettings(StringResources.StringTable.GetString(6126), userName, password);
                ContactsRequest request = new ContactsRequest(requestSettings);
                Feed<Contact> feed = request.GetContacts();

                foreach (Contact contact in feed.Entries)
                {
                    if (contact.Phonenumbers.Count >= 1)
                    {
                        Image picture = null;
                        // The photo is optional: any failure to fetch or decode it is ignored, and
                        // the callers are saved without an image. One image is shared by all
                        // numbers of the contact.
                        try
                        {
                            picture = Image.FromStream(request.Service.Query(contact.PhotoUri));
                        }
                        catch
                        {
                        }

                        foreach (Google.GData.Extensions.PhoneNumber phone in contact.Phonenumbers)
                        {
                            caller newCaller = new caller();
                            newCaller.caller_name = contact.Name.FullName;
                            // Four string-table substrings are removed before NormalizePhoneNumber
                            // reshapes what remains.
                            newCaller.caller_number = NormalizePhoneNumber(phone.Value
                                .Replace(StringResources.StringTable.GetString(6150), "")
                                .Replace(StringResources.StringTable.GetString(6156), "")
                                .Replace(StringResources.StringTable.GetString(6162), "")
                                .Replace(StringResources.StringTable.GetString(6168), ""));
                            // The phone type is the part of Rel after the first occurrence of one
                            // marker, with the length taken from a second marker's position. When
                            // both are found at the same index, this is the rest of Rel. For
                            // example, a marker at index 1 of a 6-character Rel starts the
                            // substring at 2 and takes 6 - 1 - 1 = 4 characters.
                            newCaller.caller_phonetype = phone.Rel.Substring(
                                phone.Rel.IndexOf(StringResources.StringTable.GetString(6174)) + 1,
                                phone.Rel.Length - phone.Rel.IndexOf(StringResources.StringTable.GetString(6180)) - 1);
                            if (picture != null)
                            {
                                newCaller.caller_image = ImageToBytes(picture);
                            }
                            SaveCaller(newCaller);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Starts Outlook through COM from a string-table CLSID, walks the default contacts folder,
        /// and saves a caller for each home, business and mobile number a contact item has, each
        /// tagged with its own string-table phone type. The inner catch reports failures while
        /// walking the folder, and the outer one failures to start Outlook; both make the result
        /// false. The finally block releases the items collection, folder and namespace whether or
        /// not the walk failed.
        /// </summary>
        private bool ImportOutlookContacts()
        {
            bool result = true;
            try
            {
                Outlook._Application application = (Outlook.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(StringResources.StringTable.GetString(6186))));
                Outlook.Items items = null;
                Outlook.NameSpace mapiNamespace = null;
                Outlook.MAPIFolder contactsFolder = null;
                object item = null;

                try
                {
                    try
                    {
                        mapiNamespace = application.GetNamespace(StringResources.StringTable.GetString(6262));
                        contactsFolder = mapiNamespace.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
                        items = contactsFolder.Items;

                        // Outlook collections are 1-based, so i runs from 1 up to and including
                        // Count.
                        for (int i = 1; items.Count >= i; i++)
                        {
                            item = items[i];
                            if (item is Outlook.ContactItem)
                            {
                                Outlook.ContactItem contact = (Outlook.ContactItem)item;
                                // A contact with none of the three numbers gets no picture lookup
                                // and produces no caller.
                                if (contact.HomeTelephoneNumber != null || contact.BusinessTelephoneNumber != null || contact.MobileTelephoneNumber != null)
                                {
                                    // The picture is loaded once per contact, and the same bitmap
                                    // is JPEG-encoded again for each number saved.
                                    Bitmap picture = GetContactPicture(contact);

                                    if (contact.HomeTelephoneNumber != null)
                                    {
                                        caller homeCaller = new caller();
                                        homeCaller.caller_name = contact.FullName;
                                        homeCaller.caller_number = NormalizePhoneNumber(contact.HomeTelephoneNumber
                                            .Replace(StringResources.StringTable.GetString(6274), "")
                                            .Replace(StringResources.StringTable.GetString(6280), "")
                                            .Replace(StringResources.StringTable.GetString(6286), "")
                                            .Replace(StringResources.StringTable.GetString(6292), ""));
                                        homeCaller.caller_phonetype = StringResources.StringTable.GetString(6298);
                                        if (picture != null)
                                        {
                                            homeCaller.caller_image = ImageToBytes(picture);
                                        }
                                        SaveCaller(homeCaller);
                                    }

                                    if (contact.BusinessTelephoneNumber != null)
                                    {
                                        caller businessCaller = new caller();
                                        businessCaller.caller_name = contact.FullName;
                                        businessCaller.caller_number = NormalizePhoneNumber(contact.BusinessTelephoneNumber
                                            .Replace(StringResources.StringTable.GetString(6310), "")
                                            .Replace(StringResources.StringTable.GetString(6316), "")
                                            .Replace(StringResources.StringTable.GetString(6322), "")
                                            .Replace(StringResources.StringTable.GetString(6328), ""));
                                        businessCaller.caller_phonetype = StringResources.StringTable.GetString(6334);
                                        if (picture != null)
                                        {
                                            businessCaller.caller_image = ImageToBytes(picture);
                                        }
                                        SaveCaller(businessCaller);
                                    }

                                    if (contact.MobileTelephoneNumber != null)
                                    {
                                        caller mobileCaller = new caller();
                                        mobileCaller.caller_name = contact.FullName;
                                        mobileCaller.caller_number = NormalizePhoneNumber(contact.MobileTelephoneNumber
                                            .Replace(StringResources.StringTable.GetString(6354), "")
                                            .Replace(StringResources.StringTable.GetString(6360), "")
                                            .Replace(StringResources.StringTable.GetString(6366), "")
                                            .Replace(StringResources.StringTable.GetString(6372), ""));
                                        mobileCaller.caller_phonetype = StringResources.StringTable.GetString(6378);
                                        if (picture != null)
                                        {
                                            mobileCaller.caller_image = ImageToBytes(picture);
                                        }
                                        SaveCaller(mobileCaller);
                                    }
                                }
                            }
                            else
                            {
                                // The COM reference of an item that is not a contact is released
                                // at once.
                                Marshal.ReleaseComObject(item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        result = false;
                    }
                }
                finally
                {
                    if (items != null)
                    {
                        Marshal.ReleaseComObject(items);
                    }
                    if (contactsFolder != null)
                    {
                        Marshal.ReleaseComObject(contactsFolder);
                    }
                    if (mapiNamespace != null)
                    {
                        Marshal.ReleaseComObject(mapiNamespace);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Runs only when HasPicture is set. Each attachment whose display name equals a
        /// string-table value is saved to a file under the local application data folder named
        /// after the contact, then loaded as a 200×200 thumbnail. If several attachments match, the
        /// last one loaded wins. A failure is shown in a message box and leaves the picture from
        /// before, or null.
        /// </summary>
        private Bitmap GetContactPicture(Outlook.ContactItem contact)
        {
            string path = "";
            Bitmap picture = null;
            if (contact.HasPicture)
            {
                foreach (Outlook.Attachment attachment in contact.Attachments)
                {
                    if (attachment.DisplayName == StringResources.StringTable.GetString(6394))
                    {
                        try
                        {
                            // Path.GetFileName keeps only the part of the contact's full name
                            // after its last path separator; for example, "a\b" gives "b".
                            path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + StringResources.StringTable.GetString(6434) + Path.GetFileName(contact.FullName) + StringResources.StringTable.GetString(6462);
                            attachment.SaveAsFile(path);
                            picture = LoadSquareThumbnail(path);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }
                    }
                }
            }
            return picture;
        }

        /// <summary>
        /// Scales the image so its shorter side becomes 200 while keeping the aspect ratio, then
        /// crops the centred 200×200 square. Example: a 400×300 image scales to 267×200 (400 × 200
        /// / 300 = 266.67, rounded) and is cropped from x = 34 (67 / 2 = 33.5, rounded to even). A
        /// 300×600 image scales to 200×400 and is cropped from y = 100. A square image takes the
        /// else branch with offset 0.
        /// </summary>
        private Bitmap LoadSquareThumbnail(string path)
        {
            Bitmap original = new Bitmap(path);
            int height = original.Height;
            int width = original.Width;
            // The first bitmap is used only for its size and is disposed at once. This releases
            // its hold on the file before Image.FromFile opens it again.
            original.Dispose();

            Point offset;
            if (width > height)
            {
                width = (int)Math.Round(width * 200f / height);
                height = 200;
                offset = new Point((int)Math.Round((width - height) / 2f), 0);
            }
            else
            {
                height = (int)Math.Round(height * 200f / width);
                width = 200;
                offset = new Point(0, (int)Math.Round((height - width) / 2f));
            }

            Size size = new Size(width, height);
            Image image = Image.FromFile(path);
            Bitmap scaled = new Bitmap(image, size);
            image.Dispose();
            Rectangle section = new Rectangle(offset, new Size(200, 200));
            Bitmap cropped = CropImage(scaled, section);
            scaled.Dispose();
            return cropped;
        }

        /// <summary>
        /// Returns a new bitmap the size of section, holding that part of source drawn at its
        /// origin. Any part of section outside source stays transparent, and the caller keeps
        /// ownership of source.
        /// </summary>
        public Bitmap CropImage(Bitmap source, Rectangle section)
        {
            Bitmap bitmap = new Bitmap(section.Width, section.Height);
            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.DrawImage(source, 0, 0, section, GraphicsUnit.Pixel);
            graphics.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Re-encodes any image as JPEG, so stored caller images are JPEG whatever their source
        /// format.
        /// </summary>
        private byte[] ImageToBytes(Image image)
        {
            MemoryStream stream = new MemoryStream();
            image.Save(stream, ImageFormat.Jpeg);
            byte[] bytes = stream.ToArray();
            return bytes;
        }

        /// <summary>
        /// Strips every leading '1' ("11555…" becomes "555…"), then removes a 3-character prefix if
        /// it matches either of two string-table values, checked in order. It then reshapes the
        /// number with one of three string-table regexes chosen by length: over 11, exactly 11, or
        /// 10 and under. Any exception is logged and the partly processed number is returned; for
        /// example, "12" becomes "2", Substring(0, 3) throws, and "2" is returned.
        /// </summary>
        private string NormalizePhoneNumber(string number)
        {
            try
            {
                number = number.TrimStart(new char[] { '1' });
                if (number.Substring(0, 3) == StringResources.StringTable.GetString(6474))
                {
                    number = number.Substring(3, number.Length - 3);
                }
                if (number.Substring(0, 3) == StringResources.StringTable.GetString(6484))
                {
                    number = number.Substring(3, number.Length - 3);
                }

                if (number.Length > 10)
                {
                    if (number.Length > 11)
                    {
                        number = Regex.Replace(number, StringResources.StringTable.GetString(6494), StringResources.StringTable.GetString(6554));
                    }
                    else
                    {
                        number = Regex.Replace(number, StringResources.StringTable.GetString(6580), StringResources.StringTable.GetString(6626));
                    }
                }
                else
                {
                    number = Regex.Replace(number, StringResources.StringTable.GetString(6646), StringResources.StringTable.GetString(6692));
                }
            }
            catch (Exception ex)
            {
                logger.Error(StringResources.StringTable.GetString(6712) + ex.Message);
            }
            return number;
        }

        /// <summary>
        /// Adds a caller, or updates the one already stored under the same number, using a fresh
        /// context that is disposed after each commit.
        /// </summary>
        private void SaveCaller(caller newCaller)
        {
            W7CallerIDEntities context = new W7CallerIDEntities(Utilities.SystemHelper.GetConnectionString());

            // SingleOrDefault returns 0 when no caller has this number and throws when more than
            // one does. That exception reaches the import's catch and ends the import.
            int callerId = context.callers
                .Where(c => c.caller_number == newCaller.caller_number)
                .Select(c => c.caller_id)
                .SingleOrDefault();

            // An id of 0 is read as no match, so a caller stored with id 0 would also take the
            // insert path.
            if (callerId == 0)
            {
                // NextId supplies the new key from this context before the insert is committed.
                newCaller.caller_id = context.callers.NextId(c => c.caller_id);
                context.callers.AddObject(newCaller);
                context.SaveChanges();
                context.Dispose();
                return;
            }

            // The stored number is kept and the name is always overwritten. An image is added only
            // when none is stored, so a picture already saved is never replaced.
            caller existing = context.callers
                .Where(c => c.caller_id == callerId)
                .OrderBy(c => c.caller_number)
                .First();
            existing.caller_name = newCaller.caller_name;
            if (existing.caller_image == null && newCaller.caller_image != null)
            {
                existing.caller_image = newCaller.caller_image;
            }
            context.SaveChanges();
            context.Dispose();
        }
    }
}
