/*
 * Shows the program's name and assembly version in a fixed dialog centred on screen. After it
 * closes, the caller reads ValueFromParent: Register... sets it true and OK sets it false, and
 * closing the window any other way leaves a new dialog's default false.
 */
using System;
using System.Windows.Forms;

namespace W7CallerID
{
    /// <summary>
    /// About dialog. ValueFromParent is true when the user chose to register.
    /// </summary>
    public class About : System.Windows.Forms.Form
    {
        public About()
        {
            InitializeComponent();
            ShowInTaskbar = false;
            versionLabel.Text = "Version " + typeof(About).Assembly.GetName().Version;
        }

        public bool ValueFromParent { get; set; }

        void registerButton_Click(object sender, EventArgs e)
        {
            ValueFromParent = true;
            Close();
        }

        void okButton_Click(object sender, EventArgs e)
        {
            ValueFromParent = false;
            Close();
        }

        #region Windows Forms Designer generated code
        void InitializeComponent()
        {
            this.titleLabel = new System.Windows.Forms.Label();
            this.versionLabel = new System.Windows.Forms.Label();
            this.registerButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.titleLabel.Location = new System.Drawing.Point(12, 12);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Text = "W7CallerID";
            // 
            // versionLabel
            // 
            this.versionLabel.AutoSize = true;
            this.versionLabel.Location = new System.Drawing.Point(14, 42);
            this.versionLabel.Name = "versionLabel";
            // 
            // registerButton
            // 
            this.registerButton.Location = new System.Drawing.Point(12, 80);
            this.registerButton.Name = "registerButton";
            this.registerButton.Size = new System.Drawing.Size(87, 23);
            this.registerButton.TabIndex = 1;
            this.registerButton.Text = "Register...";
            this.registerButton.Click += registerButton_Click;
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(165, 80);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            this.okButton.Click += okButton_Click;
            // 
            // About
            // 
            this.AcceptButton = this.okButton;
            this.ClientSize = new System.Drawing.Size(252, 115);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.versionLabel);
            this.Controls.Add(this.registerButton);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About W7CallerID";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        Label titleLabel;
        Label versionLabel;
        Button registerButton;
        Button okButton;
        #endregion Windows Forms Designer generated code
    }
}
