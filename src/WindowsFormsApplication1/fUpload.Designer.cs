using System.Windows.Forms;
namespace WindowsFormsApplication1 {
    partial class fUpload {
        /// <summary>
        /// 設計工具所需的變數。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 清除任何使用中的資源。
        /// </summary>
        /// <param name="disposing">如果應該處置 Managed 資源則為 true，否則為 false。</param>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form 設計工具產生的程式碼

        /// <summary>
        /// 此為設計工具支援所需的方法 - 請勿使用程式碼編輯器修改
        /// 這個方法的內容。
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fUpload));
            this.dgvUpload = new System.Windows.Forms.DataGridView();
            this.dtpTo = new System.Windows.Forms.DateTimePicker();
            this.dtpFrom = new System.Windows.Forms.DateTimePicker();
            this.btnInquiry = new System.Windows.Forms.Button();
            this.lbTo = new System.Windows.Forms.Label();
            this.lbFrom = new System.Windows.Forms.Label();
            this.spUploader = new System.Windows.Forms.SplitContainer();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lbDbFile = new System.Windows.Forms.Label();
            this.btnExport = new System.Windows.Forms.Button();
            this.lbQuery = new System.Windows.Forms.Label();
            this.lbTagQuery = new System.Windows.Forms.Label();
            this.tbQTag = new System.Windows.Forms.TextBox();
            this.lbTag = new System.Windows.Forms.Label();
            this.tbTag = new System.Windows.Forms.TextBox();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.picDb = new System.Windows.Forms.PictureBox();
            this.lbDbPath = new System.Windows.Forms.Label();
            this.picConfig = new System.Windows.Forms.PictureBox();
            this.cmbLang = new System.Windows.Forms.ComboBox();
            this.lbLang = new System.Windows.Forms.Label();
            this.gbUpload = new System.Windows.Forms.GroupBox();
            ((System.ComponentModel.ISupportInitialize)(this.dgvUpload)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spUploader)).BeginInit();
            this.spUploader.Panel1.SuspendLayout();
            this.spUploader.Panel2.SuspendLayout();
            this.spUploader.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picDb)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picConfig)).BeginInit();
            this.gbUpload.SuspendLayout();
            this.SuspendLayout();
            // 
            // dgvUpload
            // 
            this.dgvUpload.AllowUserToAddRows = false;
            this.dgvUpload.AllowUserToDeleteRows = false;
            this.dgvUpload.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvUpload.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvUpload.Location = new System.Drawing.Point(0, 0);
            this.dgvUpload.Margin = new System.Windows.Forms.Padding(2);
            this.dgvUpload.MultiSelect = false;
            this.dgvUpload.Name = "dgvUpload";
            this.dgvUpload.ReadOnly = true;
            this.dgvUpload.RowHeadersVisible = false;
            this.dgvUpload.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvUpload.Size = new System.Drawing.Size(603, 637);
            this.dgvUpload.TabIndex = 12;
            // 
            // dtpTo
            // 
            this.dtpTo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.dtpTo.CustomFormat = "yyyy/MM/dd HH:mm";
            this.dtpTo.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpTo.Location = new System.Drawing.Point(122, 174);
            this.dtpTo.Margin = new System.Windows.Forms.Padding(2);
            this.dtpTo.Name = "dtpTo";
            this.dtpTo.Size = new System.Drawing.Size(164, 27);
            this.dtpTo.TabIndex = 10;
            // 
            // dtpFrom
            // 
            this.dtpFrom.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.dtpFrom.CustomFormat = "yyyy/MM/dd HH:mm";
            this.dtpFrom.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpFrom.Location = new System.Drawing.Point(122, 134);
            this.dtpFrom.Margin = new System.Windows.Forms.Padding(2);
            this.dtpFrom.Name = "dtpFrom";
            this.dtpFrom.Size = new System.Drawing.Size(164, 27);
            this.dtpFrom.TabIndex = 11;
            // 
            // btnInquiry
            // 
            this.btnInquiry.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnInquiry.Location = new System.Drawing.Point(122, 252);
            this.btnInquiry.Margin = new System.Windows.Forms.Padding(2);
            this.btnInquiry.Name = "btnInquiry";
            this.btnInquiry.Size = new System.Drawing.Size(164, 31);
            this.btnInquiry.TabIndex = 9;
            this.btnInquiry.Text = "Inquiry";
            this.btnInquiry.UseVisualStyleBackColor = true;
            this.btnInquiry.Click += new System.EventHandler(this.btnInquiry_Click);
            // 
            // lbTo
            // 
            this.lbTo.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.lbTo.AutoSize = true;
            this.lbTo.Location = new System.Drawing.Point(83, 177);
            this.lbTo.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbTo.Name = "lbTo";
            this.lbTo.Size = new System.Drawing.Size(35, 22);
            this.lbTo.TabIndex = 6;
            this.lbTo.Text = "To:";
            this.lbTo.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lbFrom
            // 
            this.lbFrom.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.lbFrom.AutoSize = true;
            this.lbFrom.Location = new System.Drawing.Point(62, 137);
            this.lbFrom.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbFrom.Name = "lbFrom";
            this.lbFrom.Size = new System.Drawing.Size(56, 22);
            this.lbFrom.TabIndex = 7;
            this.lbFrom.Text = "From:";
            this.lbFrom.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // spUploader
            // 
            this.spUploader.Dock = System.Windows.Forms.DockStyle.Fill;
            this.spUploader.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.spUploader.Location = new System.Drawing.Point(2, 22);
            this.spUploader.Margin = new System.Windows.Forms.Padding(2);
            this.spUploader.Name = "spUploader";
            // 
            // spUploader.Panel1
            // 
            this.spUploader.Panel1.Controls.Add(this.tableLayoutPanel1);
            this.spUploader.Panel1.RightToLeft = System.Windows.Forms.RightToLeft.No;
            // 
            // spUploader.Panel2
            // 
            this.spUploader.Panel2.Controls.Add(this.dgvUpload);
            this.spUploader.Panel2.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.spUploader.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.spUploader.Size = new System.Drawing.Size(980, 637);
            this.spUploader.SplitterDistance = 374;
            this.spUploader.SplitterWidth = 3;
            this.spUploader.TabIndex = 13;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 120F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.lbDbFile, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnExport, 1, 8);
            this.tableLayoutPanel1.Controls.Add(this.btnInquiry, 1, 7);
            this.tableLayoutPanel1.Controls.Add(this.lbQuery, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.lbFrom, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.lbTo, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.lbTagQuery, 0, 6);
            this.tableLayoutPanel1.Controls.Add(this.dtpFrom, 1, 4);
            this.tableLayoutPanel1.Controls.Add(this.dtpTo, 1, 5);
            this.tableLayoutPanel1.Controls.Add(this.tbQTag, 1, 6);
            this.tableLayoutPanel1.Controls.Add(this.lbTag, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.tbTag, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.picConfig, 0, 10);
            this.tableLayoutPanel1.Controls.Add(this.cmbLang, 1, 9);
            this.tableLayoutPanel1.Controls.Add(this.lbLang, 0, 9);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 11;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(374, 637);
            this.tableLayoutPanel1.TabIndex = 13;
            // 
            // lbDbFile
            // 
            this.lbDbFile.AutoSize = true;
            this.lbDbFile.BackColor = System.Drawing.SystemColors.ControlText;
            this.tableLayoutPanel1.SetColumnSpan(this.lbDbFile, 2);
            this.lbDbFile.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbDbFile.ForeColor = System.Drawing.SystemColors.Control;
            this.lbDbFile.Location = new System.Drawing.Point(3, 0);
            this.lbDbFile.Name = "lbDbFile";
            this.lbDbFile.Size = new System.Drawing.Size(368, 24);
            this.lbDbFile.TabIndex = 15;
            this.lbDbFile.Text = "Database File";
            this.lbDbFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnExport
            // 
            this.btnExport.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.btnExport.Location = new System.Drawing.Point(123, 291);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(163, 33);
            this.btnExport.TabIndex = 12;
            this.btnExport.Text = "Export Excel";
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // lbQuery
            // 
            this.lbQuery.AutoSize = true;
            this.lbQuery.BackColor = System.Drawing.SystemColors.ControlText;
            this.tableLayoutPanel1.SetColumnSpan(this.lbQuery, 2);
            this.lbQuery.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbQuery.ForeColor = System.Drawing.SystemColors.Control;
            this.lbQuery.Location = new System.Drawing.Point(3, 104);
            this.lbQuery.Name = "lbQuery";
            this.lbQuery.Size = new System.Drawing.Size(368, 24);
            this.lbQuery.TabIndex = 13;
            this.lbQuery.Text = "Query";
            this.lbQuery.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbTagQuery
            // 
            this.lbTagQuery.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.lbTagQuery.AutoSize = true;
            this.lbTagQuery.Location = new System.Drawing.Point(73, 217);
            this.lbTagQuery.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbTagQuery.Name = "lbTagQuery";
            this.lbTagQuery.Size = new System.Drawing.Size(45, 22);
            this.lbTagQuery.TabIndex = 7;
            this.lbTagQuery.Text = "Tag:";
            this.lbTagQuery.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbQTag
            // 
            this.tbQTag.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbQTag.Location = new System.Drawing.Point(123, 214);
            this.tbQTag.Name = "tbQTag";
            this.tbQTag.Size = new System.Drawing.Size(163, 27);
            this.tbQTag.TabIndex = 17;
            // 
            // lbTag
            // 
            this.lbTag.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.lbTag.AutoSize = true;
            this.lbTag.Location = new System.Drawing.Point(73, 73);
            this.lbTag.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbTag.Name = "lbTag";
            this.lbTag.Size = new System.Drawing.Size(45, 22);
            this.lbTag.TabIndex = 7;
            this.lbTag.Text = "Tag:";
            this.lbTag.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbTag
            // 
            this.tbTag.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.tbTag.Location = new System.Drawing.Point(123, 70);
            this.tbTag.Name = "tbTag";
            this.tbTag.Size = new System.Drawing.Size(163, 27);
            this.tbTag.TabIndex = 17;
            // 
            // flowLayoutPanel1
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.flowLayoutPanel1, 2);
            this.flowLayoutPanel1.Controls.Add(this.picDb);
            this.flowLayoutPanel1.Controls.Add(this.lbDbPath);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 24);
            this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(374, 40);
            this.flowLayoutPanel1.TabIndex = 18;
            // 
            // picDb
            // 
            this.picDb.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.picDb.Image = global::WindowsFormsApplication1.Properties.Resources.handtools;
            this.picDb.Location = new System.Drawing.Point(0, 0);
            this.picDb.Margin = new System.Windows.Forms.Padding(0);
            this.picDb.Name = "picDb";
            this.picDb.Size = new System.Drawing.Size(32, 32);
            this.picDb.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picDb.TabIndex = 20;
            this.picDb.TabStop = false;
            this.picDb.Click += new System.EventHandler(this.lbDbPath_Click);
            // 
            // lbDbPath
            // 
            this.lbDbPath.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbDbPath.AutoSize = true;
            this.lbDbPath.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lbDbPath.Location = new System.Drawing.Point(32, 5);
            this.lbDbPath.Margin = new System.Windows.Forms.Padding(0);
            this.lbDbPath.Name = "lbDbPath";
            this.lbDbPath.Size = new System.Drawing.Size(72, 22);
            this.lbDbPath.TabIndex = 14;
            this.lbDbPath.Text = "DBPath";
            this.lbDbPath.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lbDbPath.Click += new System.EventHandler(this.lbDbPath_Click);
            // 
            // picConfig
            // 
            this.picConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.picConfig.Image = global::WindowsFormsApplication1.Properties.Resources.handtools;
            this.picConfig.Location = new System.Drawing.Point(0, 597);
            this.picConfig.Margin = new System.Windows.Forms.Padding(0);
            this.picConfig.Name = "picConfig";
            this.picConfig.Size = new System.Drawing.Size(40, 40);
            this.picConfig.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picConfig.TabIndex = 19;
            this.picConfig.TabStop = false;
            this.picConfig.Click += new System.EventHandler(this.picConfig_Click);
            // 
            // cmbLang
            // 
            this.cmbLang.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cmbLang.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLang.FormattingEnabled = true;
            this.cmbLang.Location = new System.Drawing.Point(120, 334);
            this.cmbLang.Margin = new System.Windows.Forms.Padding(0);
            this.cmbLang.Name = "cmbLang";
            this.cmbLang.Size = new System.Drawing.Size(163, 27);
            this.cmbLang.TabIndex = 20;
            // 
            // lbLang
            // 
            this.lbLang.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.lbLang.AutoSize = true;
            this.lbLang.Location = new System.Drawing.Point(23, 337);
            this.lbLang.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbLang.Name = "lbLang";
            this.lbLang.Size = new System.Drawing.Size(95, 22);
            this.lbLang.TabIndex = 7;
            this.lbLang.Text = "Language:";
            this.lbLang.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // gbUpload
            // 
            this.gbUpload.Controls.Add(this.spUploader);
            this.gbUpload.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbUpload.Location = new System.Drawing.Point(0, 0);
            this.gbUpload.Margin = new System.Windows.Forms.Padding(2);
            this.gbUpload.Name = "gbUpload";
            this.gbUpload.Padding = new System.Windows.Forms.Padding(2);
            this.gbUpload.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.gbUpload.Size = new System.Drawing.Size(984, 661);
            this.gbUpload.TabIndex = 14;
            this.gbUpload.TabStop = false;
            this.gbUpload.Text = "Upload";
            // 
            // fUpload
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 19F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(984, 661);
            this.Controls.Add(this.gbUpload);
            this.Font = new System.Drawing.Font("Arial Black", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            this.Name = "fUpload";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fUpload_FormClosing);
            this.Load += new System.EventHandler(this.fUpload_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgvUpload)).EndInit();
            this.spUploader.Panel1.ResumeLayout(false);
            this.spUploader.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.spUploader)).EndInit();
            this.spUploader.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picDb)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picConfig)).EndInit();
            this.gbUpload.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private DataGridView dgvUpload;
        private DateTimePicker dtpTo;
        private DateTimePicker dtpFrom;
        private Button btnInquiry;
        private Label lbTo;
        private Label lbFrom;
        private SplitContainer spUploader;
        private GroupBox gbUpload;
        private Label lbDbPath;
        private TableLayoutPanel tableLayoutPanel1;
        private Button btnExport;
        private Label lbQuery;
        private Label lbDbFile;
        private Label lbTagQuery;
        private TextBox tbQTag;
        private Label lbTag;
        private TextBox tbTag;
        private FlowLayoutPanel flowLayoutPanel1;
        private PictureBox picDb;
        private PictureBox picConfig;
        private ComboBox cmbLang;
        private Label lbLang;
    }
}
