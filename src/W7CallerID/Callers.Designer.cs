namespace W7CallerID
{
    partial class Callers
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle alternatingStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Callers));
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tabList = new System.Windows.Forms.TabPage();
            this.btnAdd = new System.Windows.Forms.Button();
            this.lblFilter = new System.Windows.Forms.Label();
            this.txtFilter = new System.Windows.Forms.TextBox();
            this.dgvResults = new System.Windows.Forms.DataGridView();
            this.colId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colImage = new W7CallerID.PictureColumn();
            this.colBlocked = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colPhoneType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tabDetail = new System.Windows.Forms.TabPage();
            this.lblName = new System.Windows.Forms.Label();
            this.lblNumber = new System.Windows.Forms.Label();
            this.lblPhoneType = new System.Windows.Forms.Label();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnPicture = new System.Windows.Forms.Button();
            this.picImage = new System.Windows.Forms.PictureBox();
            this.lblRowID = new System.Windows.Forms.TextBox();
            this.cbBlock = new System.Windows.Forms.CheckBox();
            this.txtPhoneType = new System.Windows.Forms.TextBox();
            this.txtNumber = new System.Windows.Forms.TextBox();
            this.txtName = new System.Windows.Forms.TextBox();
            this.openImage = new System.Windows.Forms.OpenFileDialog();
            this.btnDelete = new System.Windows.Forms.Button();
            this.tabMain.SuspendLayout();
            this.tabList.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvResults)).BeginInit();
            this.tabDetail.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picImage)).BeginInit();
            this.SuspendLayout();
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tabList);
            this.tabMain.Controls.Add(this.tabDetail);
            this.tabMain.Location = new System.Drawing.Point(1, 1);
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.Size = new System.Drawing.Size(440, 400);
            this.tabMain.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tabMain.TabIndex = 0;
            // 
            // tabList
            // 
            this.tabList.Controls.Add(this.btnDelete);
            this.tabList.Controls.Add(this.btnAdd);
            this.tabList.Controls.Add(this.lblFilter);
            this.tabList.Controls.Add(this.txtFilter);
            this.tabList.Controls.Add(this.dgvResults);
            this.tabList.Location = new System.Drawing.Point(4, 22);
            this.tabList.Name = "tabList";
            this.tabList.Padding = new System.Windows.Forms.Padding(3);
            this.tabList.Size = new System.Drawing.Size(432, 374);
            this.tabList.TabIndex = 0;
            this.tabList.Text = "Lista";
            this.tabList.UseVisualStyleBackColor = true;
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(277, 6);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(54, 25);
            this.btnAdd.TabIndex = 3;
            this.btnAdd.Text = "Novo";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.AddButton);
            // 
            // lblFilter
            // 
            this.lblFilter.AutoSize = true;
            this.lblFilter.Location = new System.Drawing.Point(7, 17);
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Size = new System.Drawing.Size(77, 13);
            this.lblFilter.TabIndex = 2;
            this.lblFilter.Text = "Filtrar número:";
            // 
            // txtFilter
            // 
            this.txtFilter.Location = new System.Drawing.Point(90, 14);
            this.txtFilter.Name = "txtFilter";
            this.txtFilter.Size = new System.Drawing.Size(132, 20);
            this.txtFilter.TabIndex = 1;
            // 
            // dgvResults
            // 
            this.dgvResults.AllowUserToAddRows = false;
            this.dgvResults.AllowUserToDeleteRows = false;
            this.dgvResults.AllowUserToOrderColumns = true;
            this.dgvResults.AllowUserToResizeColumns = false;
            this.dgvResults.AllowUserToResizeRows = false;
            alternatingStyle.BackColor = System.Drawing.Color.Aqua;
            this.dgvResults.AlternatingRowsDefaultCellStyle = alternatingStyle;
            this.dgvResults.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvResults.AutoGenerateColumns = false;
            this.dgvResults.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dgvResults.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvResults.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colId,
            this.colName,
            this.colNumber,
            this.colImage,
            this.colBlocked,
            this.colPhoneType});
            this.dgvResults.Location = new System.Drawing.Point(4, 43);
            this.dgvResults.Name = "dgvResults";
            this.dgvResults.ReadOnly = true;
            this.dgvResults.RowHeadersVisible = false;
            this.dgvResults.RowHeadersWidth = 10;
            this.dgvResults.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvResults.Size = new System.Drawing.Size(425, 328);
            this.dgvResults.TabIndex = 0;
            // 
            // colId
            // 
            this.colId.DataPropertyName = "caller_id";
            this.colId.HeaderText = "caller_id";
            this.colId.Name = "colId";
            this.colId.ReadOnly = true;
            // 
            // colName
            // 
            this.colName.DataPropertyName = "caller_name";
            this.colName.HeaderText = "caller_name";
            this.colName.Name = "colName";
            this.colName.ReadOnly = true;
            // 
            // colNumber
            // 
            this.colNumber.DataPropertyName = "caller_number";
            this.colNumber.HeaderText = "caller_number";
            this.colNumber.Name = "colNumber";
            this.colNumber.ReadOnly = true;
            // 
            // colImage
            // 
            this.colImage.DataPropertyName = "caller_image";
            this.colImage.HeaderText = "caller_image";
            this.colImage.Name = "colImage";
            this.colImage.ReadOnly = true;
            // 
            // colBlocked
            // 
            this.colBlocked.DataPropertyName = "caller_blocked";
            this.colBlocked.HeaderText = "caller_blocked";
            this.colBlocked.Name = "colBlocked";
            this.colBlocked.ReadOnly = true;
            // 
            // colPhoneType
            // 
            this.colPhoneType.DataPropertyName = "caller_phonetype";
            this.colPhoneType.HeaderText = "caller_phonetype";
            this.colPhoneType.Name = "colPhoneType";
            this.colPhoneType.ReadOnly = true;
            // 
            // tabDetail
            // 
            this.tabDetail.Controls.Add(this.lblName);
            this.tabDetail.Controls.Add(this.lblNumber);
            this.tabDetail.Controls.Add(this.lblPhoneType);
            this.tabDetail.Controls.Add(this.btnSave);
            this.tabDetail.Controls.Add(this.btnPicture);
            this.tabDetail.Controls.Add(this.picImage);
            this.tabDetail.Controls.Add(this.lblRowID);
            this.tabDetail.Controls.Add(this.cbBlock);
            this.tabDetail.Controls.Add(this.txtPhoneType);
            this.tabDetail.Controls.Add(this.txtNumber);
            this.tabDetail.Controls.Add(this.txtName);
            this.tabDetail.Location = new System.Drawing.Point(4, 22);
            this.tabDetail.Name = "tabDetail";
            this.tabDetail.Padding = new System.Windows.Forms.Padding(3);
            this.tabDetail.Size = new System.Drawing.Size(432, 374);
            this.tabDetail.TabIndex = 1;
            this.tabDetail.Text = "Cadastro";
            this.tabDetail.UseVisualStyleBackColor = true;
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new System.Drawing.Point(63, 10);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(35, 13);
            this.lblName.TabIndex = 11;
            this.lblName.Text = "Nome";
            // 
            // lblNumber
            // 
            this.lblNumber.AutoSize = true;
            this.lblNumber.Location = new System.Drawing.Point(63, 36);
            this.lblNumber.Name = "lblNumber";
            this.lblNumber.Size = new System.Drawing.Size(38, 13);
            this.lblNumber.TabIndex = 10;
            this.lblNumber.Text = "Número";
            // 
            // lblPhoneType
            // 
            this.lblPhoneType.AutoSize = true;
            this.lblPhoneType.Location = new System.Drawing.Point(63, 62);
            this.lblPhoneType.Name = "lblPhoneType";
            this.lblPhoneType.Size = new System.Drawing.Size(31, 13);
            this.lblPhoneType.TabIndex = 9;
            this.lblPhoneType.Text = "Tipo";
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(285, 318);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(94, 28);
            this.btnSave.TabIndex = 7;
            this.btnSave.Text = "Salvar";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.SaveCaller);
            // 
            // btnPicture
            // 
            this.btnPicture.Location = new System.Drawing.Point(114, 322);
            this.btnPicture.Name = "btnPicture";
            this.btnPicture.Size = new System.Drawing.Size(86, 28);
            this.btnPicture.TabIndex = 6;
            this.btnPicture.Text = "Imagem...";
            this.btnPicture.UseVisualStyleBackColor = true;
            this.btnPicture.Click += new System.EventHandler(this.AddPicture);
            // 
            // picImage
            // 
            this.picImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.picImage.Location = new System.Drawing.Point(58, 111);
            this.picImage.Name = "picImage";
            this.picImage.Size = new System.Drawing.Size(200, 200);
            this.picImage.TabIndex = 5;
            this.picImage.TabStop = false;
            // 
            // lblRowID
            // 
            this.lblRowID.Location = new System.Drawing.Point(199, 6);
            this.lblRowID.Name = "lblRowID";
            this.lblRowID.ReadOnly = true;
            this.lblRowID.Size = new System.Drawing.Size(41, 20);
            this.lblRowID.TabIndex = 4;
            this.lblRowID.Visible = false;
            // 
            // cbBlock
            // 
            this.cbBlock.AutoSize = true;
            this.cbBlock.Location = new System.Drawing.Point(149, 88);
            this.cbBlock.Name = "cbBlock";
            this.cbBlock.Size = new System.Drawing.Size(76, 17);
            this.cbBlock.TabIndex = 3;
            this.cbBlock.Text = "Bloqueado";
            this.cbBlock.UseVisualStyleBackColor = true;
            // 
            // txtPhoneType
            // 
            this.txtPhoneType.Location = new System.Drawing.Point(149, 62);
            this.txtPhoneType.Name = "txtPhoneType";
            this.txtPhoneType.Size = new System.Drawing.Size(100, 20);
            this.txtPhoneType.TabIndex = 2;
            // 
            // txtNumber
            // 
            this.txtNumber.Location = new System.Drawing.Point(149, 36);
            this.txtNumber.Name = "txtNumber";
            this.txtNumber.ReadOnly = true;
            this.txtNumber.Size = new System.Drawing.Size(118, 20);
            this.txtNumber.TabIndex = 1;
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(149, 10);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(163, 20);
            this.txtName.TabIndex = 0;
            // 
            // openImage
            // 
            this.openImage.FileName = string.Empty;
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(355, 6);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(54, 25);
            this.btnDelete.TabIndex = 4;
            this.btnDelete.Text = "Excluir";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.DeleteButton);
            // 
            // Callers
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(441, 399);
            this.Controls.Add(this.tabMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximumSize = new System.Drawing.Size(457, 437);
            this.MinimumSize = new System.Drawing.Size(457, 437);
            this.Name = "Callers";
            this.Text = "Contatos";
            this.tabMain.ResumeLayout(false);
            this.tabList.ResumeLayout(false);
            this.tabList.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvResults)).EndInit();
            this.tabDetail.ResumeLayout(false);
            this.tabDetail.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picImage)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl tabMain;
        private System.Windows.Forms.TabPage tabList;
        private System.Windows.Forms.DataGridView dgvResults;
        private System.Windows.Forms.DataGridViewTextBoxColumn colId;
        private System.Windows.Forms.DataGridViewTextBoxColumn colName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colNumber;
        private W7CallerID.PictureColumn colImage;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colBlocked;
        private System.Windows.Forms.DataGridViewTextBoxColumn colPhoneType;
        private System.Windows.Forms.TabPage tabDetail;
        private System.Windows.Forms.TextBox txtFilter;
        private System.Windows.Forms.Button btnPicture;
        private System.Windows.Forms.PictureBox picImage;
        private System.Windows.Forms.TextBox lblRowID;
        private System.Windows.Forms.CheckBox cbBlock;
        private System.Windows.Forms.TextBox txtPhoneType;
        private System.Windows.Forms.TextBox txtNumber;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.OpenFileDialog openImage;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.Label lblNumber;
        private System.Windows.Forms.Label lblPhoneType;
        private System.Windows.Forms.Label lblFilter;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnDelete;
    }
}
