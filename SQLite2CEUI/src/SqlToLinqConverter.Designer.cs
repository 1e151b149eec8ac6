namespace SQLite2CEUI
{
    partial class SqlToLinqConverter
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabSqlToLinqConverter = new System.Windows.Forms.TabControl();
            this.tabDatabase = new System.Windows.Forms.TabPage();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnSelect = new System.Windows.Forms.Button();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.txtSQLiteFilePath = new System.Windows.Forms.TextBox();
            this.lblFileName = new System.Windows.Forms.Label();
            this.lblSelectSQLiteDbMsg = new System.Windows.Forms.Label();
            this.tabQuery = new System.Windows.Forms.TabPage();
            this.btnConvert = new System.Windows.Forms.Button();
            this.txtLINQQuery = new System.Windows.Forms.TextBox();
            this.lblConverterOutput = new System.Windows.Forms.Label();
            this.txtSqlQuery = new System.Windows.Forms.TextBox();
            this.lblEnterSqlQuery = new System.Windows.Forms.Label();
            this.chooseSQLiteFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.SQLiteDbConverter = new System.ComponentModel.BackgroundWorker();
            this.tabSqlToLinqConverter.SuspendLayout();
            this.tabDatabase.SuspendLayout();
            this.tabQuery.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabSqlToLinqConverter
            // 
            this.tabSqlToLinqConverter.Controls.Add(this.tabDatabase);
            this.tabSqlToLinqConverter.Controls.Add(this.tabQuery);
            this.tabSqlToLinqConverter.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.tabSqlToLinqConverter.Location = new System.Drawing.Point(21, 12);
            this.tabSqlToLinqConverter.Name = "tabSqlToLinqConverter";
            this.tabSqlToLinqConverter.SelectedIndex = 0;
            this.tabSqlToLinqConverter.Size = new System.Drawing.Size(673, 406);
            this.tabSqlToLinqConverter.TabIndex = 0;
            // 
            // tabDatabase
            // 
            this.tabDatabase.Controls.Add(this.lblStatus);
            this.tabDatabase.Controls.Add(this.btnSelect);
            this.tabDatabase.Controls.Add(this.btnBrowse);
            this.tabDatabase.Controls.Add(this.txtSQLiteFilePath);
            this.tabDatabase.Controls.Add(this.lblFileName);
            this.tabDatabase.Controls.Add(this.lblSelectSQLiteDbMsg);
            this.tabDatabase.Location = new System.Drawing.Point(4, 25);
            this.tabDatabase.Name = "tabDatabase";
            this.tabDatabase.Padding = new System.Windows.Forms.Padding(3);
            this.tabDatabase.Size = new System.Drawing.Size(665, 377);
            this.tabDatabase.TabIndex = 0;
            this.tabDatabase.Text = "Database";
            this.tabDatabase.UseVisualStyleBackColor = true;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(35, 146);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(0, 17);
            this.lblStatus.TabIndex = 5;
            // 
            // btnSelect
            // 
            this.btnSelect.Location = new System.Drawing.Point(60, 103);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size(111, 33);
            this.btnSelect.TabIndex = 4;
            this.btnSelect.Text = "&Select";
            this.btnSelect.UseVisualStyleBackColor = true;
            this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(518, 65);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(91, 33);
            this.btnBrowse.TabIndex = 3;
            this.btnBrowse.Text = "&Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // txtSQLiteFilePath
            // 
            this.txtSQLiteFilePath.Location = new System.Drawing.Point(60, 69);
            this.txtSQLiteFilePath.Name = "txtSQLiteFilePath";
            this.txtSQLiteFilePath.ReadOnly = true;
            this.txtSQLiteFilePath.Size = new System.Drawing.Size(444, 23);
            this.txtSQLiteFilePath.TabIndex = 2;
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Location = new System.Drawing.Point(23, 73);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(30, 17);
            this.lblFileName.TabIndex = 1;
            this.lblFileName.Text = "File";
            // 
            // lblSelectSQLiteDbMsg
            // 
            this.lblSelectSQLiteDbMsg.AutoSize = true;
            this.lblSelectSQLiteDbMsg.Location = new System.Drawing.Point(61, 41);
            this.lblSelectSQLiteDbMsg.Name = "lblSelectSQLiteDbMsg";
            this.lblSelectSQLiteDbMsg.Size = new System.Drawing.Size(200, 17);
            this.lblSelectSQLiteDbMsg.TabIndex = 0;
            this.lblSelectSQLiteDbMsg.Text = "Select SQLite database to use";
            // 
            // tabQuery
            // 
            this.tabQuery.Controls.Add(this.btnConvert);
            this.tabQuery.Controls.Add(this.txtLINQQuery);
            this.tabQuery.Controls.Add(this.lblConverterOutput);
            this.tabQuery.Controls.Add(this.txtSqlQuery);
            this.tabQuery.Controls.Add(this.lblEnterSqlQuery);
            this.tabQuery.Location = new System.Drawing.Point(4, 25);
            this.tabQuery.Name = "tabQuery";
            this.tabQuery.Padding = new System.Windows.Forms.Padding(3);
            this.tabQuery.Size = new System.Drawing.Size(665, 377);
            this.tabQuery.TabIndex = 1;
            this.tabQuery.Text = "Query";
            this.tabQuery.UseVisualStyleBackColor = true;
            // 
            // btnConvert
            // 
            this.btnConvert.Location = new System.Drawing.Point(18, 165);
            this.btnConvert.Name = "btnConvert";
            this.btnConvert.Size = new System.Drawing.Size(110, 33);
            this.btnConvert.TabIndex = 4;
            this.btnConvert.Text = "&Convert";
            this.btnConvert.UseVisualStyleBackColor = true;
            this.btnConvert.Click += new System.EventHandler(this.btnConvert_Click);
            // 
            // txtLINQQuery
            // 
            this.txtLINQQuery.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.txtLINQQuery.Location = new System.Drawing.Point(18, 241);
            this.txtLINQQuery.Multiline = true;
            this.txtLINQQuery.Name = "txtLINQQuery";
            this.txtLINQQuery.ReadOnly = true;
            this.txtLINQQuery.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLINQQuery.Size = new System.Drawing.Size(629, 120);
            this.txtLINQQuery.TabIndex = 3;
            // 
            // lblConverterOutput
            // 
            this.lblConverterOutput.AutoSize = true;
            this.lblConverterOutput.Location = new System.Drawing.Point(16, 220);
            this.lblConverterOutput.Name = "lblConverterOutput";
            this.lblConverterOutput.Size = new System.Drawing.Size(117, 17);
            this.lblConverterOutput.TabIndex = 2;
            this.lblConverterOutput.Text = "Converter Output";
            // 
            // txtSqlQuery
            // 
            this.txtSqlQuery.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.txtSqlQuery.Location = new System.Drawing.Point(18, 38);
            this.txtSqlQuery.Multiline = true;
            this.txtSqlQuery.Name = "txtSqlQuery";
            this.txtSqlQuery.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtSqlQuery.Size = new System.Drawing.Size(629, 117);
            this.txtSqlQuery.TabIndex = 1;
            // 
            // lblEnterSqlQuery
            // 
            this.lblEnterSqlQuery.AutoSize = true;
            this.lblEnterSqlQuery.Location = new System.Drawing.Point(17, 16);
            this.lblEnterSqlQuery.Name = "lblEnterSqlQuery";
            this.lblEnterSqlQuery.Size = new System.Drawing.Size(117, 17);
            this.lblEnterSqlQuery.TabIndex = 0;
            this.lblEnterSqlQuery.Text = "Enter SQL Query";
            // 
            // chooseSQLiteFileDialog
            // 
            this.chooseSQLiteFileDialog.Filter = "SQLite files|*.sqlite|All Files|*.*";
            // 
            // SQLiteDbConverter
            // 
            this.SQLiteDbConverter.DoWork += new System.ComponentModel.DoWorkEventHandler(this.SQLiteDbConverter_DoWork);
            this.SQLiteDbConverter.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.SQLiteDbConverter_RunWorkerCompleted);
            // 
            // SqlToLinqConverter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(715, 430);
            this.Controls.Add(this.tabSqlToLinqConverter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "SqlToLinqConverter";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sql To LINQ Converter";
            this.tabSqlToLinqConverter.ResumeLayout(false);
            this.tabDatabase.ResumeLayout(false);
            this.tabDatabase.PerformLayout();
            this.tabQuery.ResumeLayout(false);
            this.tabQuery.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl tabSqlToLinqConverter;
        private System.Windows.Forms.TabPage tabDatabase;
        private System.Windows.Forms.TabPage tabQuery;
        private System.Windows.Forms.Label lblSelectSQLiteDbMsg;
        private System.Windows.Forms.OpenFileDialog chooseSQLiteFileDialog;
        private System.Windows.Forms.Label lblFileName;
        private System.Windows.Forms.TextBox txtSQLiteFilePath;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Button btnSelect;
        private System.ComponentModel.BackgroundWorker SQLiteDbConverter;
        private System.Windows.Forms.Label lblEnterSqlQuery;
        private System.Windows.Forms.TextBox txtSqlQuery;
        private System.Windows.Forms.Label lblConverterOutput;
        private System.Windows.Forms.TextBox txtLINQQuery;
        private System.Windows.Forms.Button btnConvert;
        private System.Windows.Forms.Label lblStatus;
    }
}
