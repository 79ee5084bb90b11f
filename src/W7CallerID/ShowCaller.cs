/*
 * Builds a topmost popup from a CallerID and places it in the bottom-right corner of the screen
 * working area that holds point (0,0). A one-shot timer closes it after the given seconds. Hang up
 * sets ValueFromParent true, while a timeout or a plain close leaves it false.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace W7CallerID
{
    /// <summary>
    /// Popup for an incoming call: the caller's name, number, line and picture, shown for the call
    /// duration in seconds. ValueFromParent is true when the user chose to hang up; the server then
    /// hangs up the modem.
    /// </summary>
    public class ShowCaller : System.Windows.Forms.Form
    {
        public ShowCaller(WcfService.CallerID cid, int modemId, SerialPort serialPort, string initString, int duration)
        {
            InitializeComponent();
            ShowInTaskbar = false;

            //Position bottom right
            StartPosition = FormStartPosition.Manual;
            System.Drawing.Rectangle rect = Screen.GetWorkingArea(new System.Drawing.Point(0, 0));
            // Size is the whole window after InitializeComponent, so its right and bottom edges
            // meet the working area. For example, a 1920x1040 area puts the left edge at 1920
            // minus the window width.
            Location = new System.Drawing.Point(rect.Right - Size.Width, rect.Bottom - Size.Height);

            nameLabel.Text = cid.Name;
            numberLabel.Text = cid.Number;
            lineLabel.Text = cid.Line;
            picture.Image = cid.Image;

            // The duration is in seconds and Interval is in milliseconds, so 15 gives 15000. A
            // duration of zero or less makes Interval throw, because the Forms timer needs at
            // least 1.
            closeTimer.Interval = duration * 1000;
            closeTimer.Start();
        }

        public bool ValueFromParent { get; set; }

        void closeTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps the timer from ticking again while the form closes.
            closeTimer.Stop();
            Close();
        }

        void hangUpButton_Click(object sender, EventArgs e)
        {
            ValueFromParent = true;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer was made without a components container, so the base Dispose would not
                // release it.
                closeTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Forms Designer generated code
        void InitializeComponent()
        {
            this.picture = new System.Windows.Forms.PictureBox();
            this.nameLabel = new System.Windows.Forms.Label();
            this.numberLabel = new System.Windows.Forms.Label();
            this.lineLabel = new System.Windows.Forms.Label();
            this.hangUpButton = new System.Windows.Forms.Button();
            this.closeTimer = new System.Windows.Forms.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.picture)).BeginInit();
            this.SuspendLayout();
            // 
            // picture
            // 
            this.picture.Location = new System.Drawing.Point(8, 8);
            this.picture.Name = "picture";
            this.picture.Size = new System.Drawing.Size(100, 100);
            this.picture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picture.TabStop = false;
            // 
            // nameLabel
            // 
            this.nameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold);
            this.nameLabel.Location = new System.Drawing.Point(116, 10);
            this.nameLabel.Name = "nameLabel";
            this.nameLabel.Size = new System.Drawing.Size(196, 22);
            // 
            // numberLabel
            // 
            this.numberLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.numberLabel.Location = new System.Drawing.Point(116, 38);
            this.numberLabel.Name = "numberLabel";
            this.numberLabel.Size = new System.Drawing.Size(196, 20);
            // 
            // lineLabel
            // 
            this.lineLabel.Location = new System.Drawing.Point(116, 62);
            this.lineLabel.Name = "lineLabel";
            this.lineLabel.Size = new System.Drawing.Size(196, 18);
            // 
            // hangUpButton
            // 
            this.hangUpButton.Location = new System.Drawing.Point(237, 85);
            this.hangUpButton.Name = "hangUpButton";
            this.hangUpButton.Size = new System.Drawing.Size(75, 23);
            this.hangUpButton.TabIndex = 0;
            this.hangUpButton.Text = "Hang up";
            this.hangUpButton.Click += hangUpButton_Click;
            // 
            // closeTimer
            // 
            this.closeTimer.Tick += closeTimer_Tick;
            // 
            // ShowCaller
            // 
            this.ClientSize = new System.Drawing.Size(320, 116);
            this.Controls.Add(this.picture);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.numberLabel);
            this.Controls.Add(this.lineLabel);
            this.Controls.Add(this.hangUpButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ShowCaller";
            this.Text = "W7CallerID";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.picture)).EndInit();
            this.ResumeLayout(false);
        }
        PictureBox picture;
        Label nameLabel;
        Label numberLabel;
        Label lineLabel;
        Button hangUpButton;
        Timer closeTimer;
        #endregion Windows Forms Designer generated code
    }
}
