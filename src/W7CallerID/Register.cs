/*
 * Checks a typed key against the account and, on a match, writes it to the database. The key is
 * valid only when the trimmed text equals account.DatabaseIndex(). A wrong key shows a message and
 * leaves the dialog open for another try. A right key is written into every settings row and saved
 * before the dialog closes. Cancel, Esc or a wrong key leaves ValueFromParent false.
 */
using System;
using System.Windows.Forms;
using NLog;
using Utilities;

namespace W7CallerID
{
    /// <summary>
    /// Registration dialog for an account. ValueFromParent is true only when the key typed is the
    /// account's key, judged as W7CallerIDServer.CheckSettings judges stored keys; that key is then
    /// stored in the settings row.
    /// </summary>
    public class Register : System.Windows.Forms.Form
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();
        private readonly string account;

        public Register(string account)
        {
            InitializeComponent();
            ShowInTaskbar = false;
            this.account = account;
            accountBox.Text = account;
        }

        public bool ValueFromParent { get; set; }

        void registerButton_Click(object sender, EventArgs e)
        {
            string key = keyBox.Text.Trim();
            // An empty key is refused whatever DatabaseIndex returns.
            ValueFromParent = key != string.Empty && key == account.DatabaseIndex();
            if (!ValueFromParent)
            {
                MessageBox.Show("Invalid key for this account.", "Register");
                return;
            }
            try
            {
                var db = new W7CallerIDEntities(SystemHelper.GetConnectionString());
                // Every row gets the same key, so however many settings rows exist, all hold it
                // afterwards.
                foreach (setting s in db.settings)
                {
                    s.key = key;
                }
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                // A failed save is only logged: ValueFromParent stays true and the dialog still
                // closes.
                Log.Error("Register " + ex.Message);
            }
            Close();
        }

        void cancelButton_Click(object sender, EventArgs e)
        {
            ValueFromParent = false;
            Close();
        }

        #region Windows Forms Designer generated code
        void InitializeComponent()
        {
            this.accountLabel = new System.Windows.Forms.Label();
            this.accountBox = new System.Windows.Forms.TextBox();
            this.keyLabel = new System.Windows.Forms.Label();
            this.keyBox = new System.Windows.Forms.TextBox();
            this.registerButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // accountLabel
            // 
            this.accountLabel.AutoSize = true;
            this.accountLabel.Location = new System.Drawing.Point(12, 15);
            this.accountLabel.Name = "accountLabel";
            this.accountLabel.Text = "Account";
            // 
            // accountBox
            // 
            this.accountBox.Location = new System.Drawing.Point(70, 12);
            this.accountBox.Name = "accountBox";
            this.accountBox.ReadOnly = true;
            this.accountBox.Size = new System.Drawing.Size(170, 20);
            this.accountBox.TabIndex = 2;
            // 
            // keyLabel
            // 
            this.keyLabel.AutoSize = true;
            this.keyLabel.Location = new System.Drawing.Point(12, 44);
            this.keyLabel.Name = "keyLabel";
            this.keyLabel.Text = "Key";
            // 
            // keyBox
            // 
            this.keyBox.Location = new System.Drawing.Point(70, 41);
            this.keyBox.Name = "keyBox";
            this.keyBox.Size = new System.Drawing.Size(170, 20);
            this.keyBox.TabIndex = 0;
            // 
            // registerButton
            // 
            this.registerButton.Location = new System.Drawing.Point(70, 75);
            this.registerButton.Name = "registerButton";
            this.registerButton.Size = new System.Drawing.Size(80, 23);
            this.registerButton.TabIndex = 1;
            this.registerButton.Text = "Register";
            this.registerButton.Click += registerButton_Click;
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(160, 75);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(80, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += cancelButton_Click;
            // 
            // Register
            // 
            this.AcceptButton = this.registerButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(252, 110);
            this.Controls.Add(this.accountLabel);
            this.Controls.Add(this.accountBox);
            this.Controls.Add(this.keyLabel);
            this.Controls.Add(this.keyBox);
            this.Controls.Add(this.registerButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Register";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Register W7CallerID";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        Label accountLabel;
        TextBox accountBox;
        Label keyLabel;
        TextBox keyBox;
        Button registerButton;
        Button cancelButton;
        #endregion Windows Forms Designer generated code
    }
}
