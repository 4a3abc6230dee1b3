/*
 * Builds a T-SQL script that restores a SQL Server database from a full backup file and,
 * optionally, a differential backup file, and shows it in an editable text box. The connection
 * details come from public fields that this form only reads; picking a connection loads the target
 * database's data and log files into a grid of logical name and physical path. The file buttons
 * open a server-side file dialog, turn the returned share path into a drive path, and for a
 * differential file list its backup sets so one can be picked by position. "Make SQL String" joins
 * fragments from the small builder methods in a fixed order. Nothing here runs the script; it can
 * only be copied to the clipboard.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace SQLDBRestore
{
    public class RestoreDB : Form
    {
        #region declarations
        private IContainer components;        
        private SplitContainer splitContainer1;
        private Button btnSelectBackupFile;
        private TextBox txtFullBackupFile;
        private CheckBox chkDiffBackupFile;
        private Button btnSelectDiffFile;
        private TextBox txtDiffFile;        
        private CheckBox chkFromFullBackup;                
        private DataGridView grdMoveFileNames;
        private Button btnCreateSQL;
        private Button btnClip;
        private DataGridViewTextBoxColumn clLogicalFileName;
        private DataGridViewTextBoxColumn clRestoreAs;
        private DataGridView grdDiffBackups;
        private RichTextBox txtSQLStringArea;
        private Label lblDeviceContents;
        private Label lblContentNumber;
        private TextBox txtFileNumber;        
        private Label lblBackupPassword1;
        private TextBox txtBackupPassword2;
        private TextBox txtBackupPassword1;
        private Label lblBackupPassword2;
        private Button btnExit;
        private GroupBox grpFile;
        private GroupBox grpServer;
        private Label lblConnectionList;                
        /// <summary>
        /// Each of these fields holds the last fragment its builder method returned; the builders
        /// set them as they return.
        /// </summary>
        private string _killDBSessions;
        private string _restoredbStr;
        private string _fromDiskStr;
        private string _withFileStr;
        private string _restoreOptionStr;
        private string _moveStr;
        private string _recoveryStateStr;
        private string _mediaPassword;
        private RichTextBox txtConnectionString;
        private BindingSource bsDiff;

        /// <summary>
        /// Set by isConnected whenever the field checks pass, and reused by dbSelect and the file
        /// dialogs.
        /// </summary>
        private Server server = null;
        private Database db;
        #endregion

        /// <summary>
        /// Disposes the container that owns the binding source, then the form's own resources.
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
        /// Creates, lays out and wires every control, with the file boxes, password boxes, browse
        /// buttons and differential grid disabled until their check box is ticked; equal minimum
        /// and maximum sizes fix the form at one size.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            this.splitContainer1 = new SplitContainer();
            this.grpServer = new GroupBox();
            this.txtConnectionString = new RichTextBox();
            this.grdMoveFileNames = new DataGridView();
            this.clLogicalFileName = new DataGridViewTextBoxColumn();
            this.clRestoreAs = new DataGridViewTextBoxColumn();
            this.lblConnectionList = new Label();
            this.grpFile = new GroupBox();
            this.chkFromFullBackup = new CheckBox();
            this.lblBackupPassword2 = new Label();
            this.lblContentNumber = new Label();
            this.txtFileNumber = new TextBox();
            this.grdDiffBackups = new DataGridView();
            this.lblDeviceContents = new Label();
            this.txtFullBackupFile = new TextBox();
            this.lblBackupPassword1 = new Label();
            this.btnSelectBackupFile = new Button();
            this.txtBackupPassword2 = new TextBox();
            this.txtDiffFile = new TextBox();
            this.txtBackupPassword1 = new TextBox();
            this.btnSelectDiffFile = new Button();
            this.chkDiffBackupFile = new CheckBox();
            this.btnExit = new Button();
            this.btnClip = new Button();
            this.btnCreateSQL = new Button();
            this.txtSQLStringArea = new RichTextBox();
            this.bsDiff = new BindingSource(this.components);
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.grpServer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grdMoveFileNames)).BeginInit();
            this.grpFile.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grdDiffBackups)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsDiff)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.AutoScroll = true;
            this.splitContainer1.Panel1.Controls.Add(this.grpServer);
            this.splitContainer1.Panel1.Controls.Add(this.grpFile);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.AutoScroll = true;
            this.splitContainer1.Panel2.Controls.Add(this.btnExit);
            this.splitContainer1.Panel2.Controls.Add(this.btnClip);
            this.splitContainer1.Panel2.Controls.Add(this.btnCreateSQL);
            this.splitContainer1.Panel2.Controls.Add(this.txtSQLStringArea);
            this.splitContainer1.Size = new System.Drawing.Size(763, 509);
            this.splitContainer1.SplitterDistance = 403;
            this.splitContainer1.TabIndex = 0;
            // 
            // grpServer
            // 
            this.grpServer.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.grpServer.Controls.Add(this.txtConnectionString);
            this.grpServer.Controls.Add(this.grdMoveFileNames);
            this.grpServer.Controls.Add(this.lblConnectionList);
            this.grpServer.Location = new System.Drawing.Point(6, 7);
            this.grpServer.Name = "grpServer";
            this.grpServer.Size = new System.Drawing.Size(393, 224);
            this.grpServer.TabIndex = 40;
            this.grpServer.TabStop = false;
            this.grpServer.Text = "Select Connection";
            // 
            // txtConnectionString
            // 
            this.txtConnectionString.AcceptsTab = true;
            this.txtConnectionString.BackColor = SystemColors.Window;
            this.txtConnectionString.BorderStyle = BorderStyle.None;
            this.txtConnectionString.BulletIndent = 1;
            this.txtConnectionString.Dock = DockStyle.Bottom;
            this.txtConnectionString.Location = new System.Drawing.Point(3, 61);
            this.txtConnectionString.Name = "txtConnectionString";
            this.txtConnectionString.ReadOnly = true;
            this.txtConnectionString.Size = new System.Drawing.Size(387, 56);
            this.txtConnectionString.TabIndex = 41;
            this.txtConnectionString.Text = "";
            // 
            // grdMoveFileNames
            // 
            this.grdMoveFileNames.AllowUserToAddRows = false;
            this.grdMoveFileNames.AllowUserToDeleteRows = false;
            this.grdMoveFileNames.BackgroundColor = SystemColors.Window;
            this.grdMoveFileNames.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdMoveFileNames.Columns.AddRange(new DataGridViewColumn[] {
            this.clLogicalFileName,
            this.clRestoreAs});
            this.grdMoveFileNames.Dock = DockStyle.Bottom;
            this.grdMoveFileNames.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.grdMoveFileNames.Location = new System.Drawing.Point(3, 117);
            this.grdMoveFileNames.Name = "grdMoveFileNames";
            this.grdMoveFileNames.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            this.grdMoveFileNames.RowHeadersWidth = 20;
            this.grdMoveFileNames.SelectionMode = DataGridViewSelectionMode.CellSelect;
            this.grdMoveFileNames.Size = new System.Drawing.Size(387, 104);
            this.grdMoveFileNames.TabIndex = 18;
            // 
            // clLogicalFileName
            // 
            this.clLogicalFileName.HeaderText = "Logical File Name";
            this.clLogicalFileName.Name = "clLogicalFileName";
            this.clLogicalFileName.ReadOnly = true;
            this.clLogicalFileName.Width = 150;
            // 
            // clRestoreAs
            // 
            this.clRestoreAs.HeaderText = "Restore As";
            this.clRestoreAs.Name = "clRestoreAs";
            this.clRestoreAs.Width = 250;
            // 
            // lblConnectionList
            // 
            this.lblConnectionList.AutoSize = true;
            this.lblConnectionList.Font = new Font("Microsoft Sans Serif", 9F, ((FontStyle)(((FontStyle.Bold | FontStyle.Underline)))), GraphicsUnit.Point, ((byte)(162)));
            this.lblConnectionList.ForeColor = SystemColors.HotTrack;
            this.lblConnectionList.Location = new System.Drawing.Point(13, 30);
            this.lblConnectionList.Name = "lblConnectionList";
            this.lblConnectionList.Size = new System.Drawing.Size(187, 15);
            this.lblConnectionList.TabIndex = 35;
            this.lblConnectionList.Text = "Select Connection From List";
            this.lblConnectionList.Click += new EventHandler(this.lblConnectionList_Click);
            // 
            // grpFile
            // 
            this.grpFile.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
                        | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.grpFile.BackColor = SystemColors.Control;
            this.grpFile.Controls.Add(this.chkFromFullBackup);
            this.grpFile.Controls.Add(this.lblBackupPassword2);
            this.grpFile.Controls.Add(this.lblContentNumber);
            this.grpFile.Controls.Add(this.txtFileNumber);
            this.grpFile.Controls.Add(this.grdDiffBackups);
            this.grpFile.Controls.Add(this.lblDeviceContents);
            this.grpFile.Controls.Add(this.txtFullBackupFile);
            this.grpFile.Controls.Add(this.lblBackupPassword1);
            this.grpFile.Controls.Add(this.btnSelectBackupFile);
            this.grpFile.Controls.Add(this.txtBackupPassword2);
            this.grpFile.Controls.Add(this.txtDiffFile);
            this.grpFile.Controls.Add(this.txtBackupPassword1);
            this.grpFile.Controls.Add(this.btnSelectDiffFile);
            this.grpFile.Controls.Add(this.chkDiffBackupFile);
            this.grpFile.Location = new System.Drawing.Point(6, 237);
            this.grpFile.Name = "grpFile";
            this.grpFile.Size = new System.Drawing.Size(393, 269);
            this.grpFile.TabIndex = 39;
            this.grpFile.TabStop = false;
            this.grpFile.Text = "Select Backup Files";
            // 
            // chkFromFullBackup
            // 
            this.chkFromFullBackup.AutoSize = true;
            this.chkFromFullBackup.Location = new System.Drawing.Point(6, 31);
            this.chkFromFullBackup.Name = "chkFromFullBackup";
            this.chkFromFullBackup.Size = new System.Drawing.Size(101, 17);
            this.chkFromFullBackup.TabIndex = 7;
            this.chkFromFullBackup.Text = "Full Backup File";
            this.chkFromFullBackup.UseVisualStyleBackColor = true;
            this.chkFromFullBackup.CheckedChanged += new EventHandler(this.chkFromFullBackup_CheckedChanged);
            // 
            // lblBackupPassword2
            // 
            this.lblBackupPassword2.AutoSize = true;
            this.lblBackupPassword2.ForeColor = System.Drawing.Color.Black;
            this.lblBackupPassword2.Location = new System.Drawing.Point(265, 56);
            this.lblBackupPassword2.Name = "lblBackupPassword2";
            this.lblBackupPassword2.Size = new System.Drawing.Size(99, 13);
            this.lblBackupPassword2.TabIndex = 38;
            this.lblBackupPassword2.Text = "Backup Password :";
            // 
            // lblContentNumber
            // 
            this.lblContentNumber.AutoSize = true;
            this.lblContentNumber.Location = new System.Drawing.Point(144, 110);
            this.lblContentNumber.Name = "lblContentNumber";
            this.lblContentNumber.Size = new System.Drawing.Size(84, 13);
            this.lblContentNumber.TabIndex = 28;
            this.lblContentNumber.Text = "Content Number";
            // 
            // txtFileNumber
            // 
            this.txtFileNumber.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.txtFileNumber.Location = new System.Drawing.Point(238, 107);
            this.txtFileNumber.Name = "txtFileNumber";
            this.txtFileNumber.Size = new System.Drawing.Size(89, 20);
            this.txtFileNumber.TabIndex = 27;
            this.txtFileNumber.Text = "1";
            // 
            // grdDiffBackups
            // 
            this.grdDiffBackups.AllowUserToAddRows = false;
            this.grdDiffBackups.AllowUserToDeleteRows = false;
            this.grdDiffBackups.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.Color.Black;
            this.grdDiffBackups.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.grdDiffBackups.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
                        | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.grdDiffBackups.BackgroundColor = SystemColors.Window;
            this.grdDiffBackups.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdDiffBackups.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.grdDiffBackups.Enabled = false;
            this.grdDiffBackups.Location = new System.Drawing.Point(3, 133);
            this.grdDiffBackups.Name = "grdDiffBackups";
            this.grdDiffBackups.RowHeadersVisible = false;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.Color.Black;
            this.grdDiffBackups.RowsDefaultCellStyle = dataGridViewCellStyle2;
            this.grdDiffBackups.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.grdDiffBackups.Size = new System.Drawing.Size(387, 133);
            this.grdDiffBackups.TabIndex = 13;
            this.grdDiffBackups.CellClick += new DataGridViewCellEventHandler(this.grdDiffBackups_CellClick);
            // 
            // lblDeviceContents
            // 
            this.lblDeviceContents.AutoSize = true;
            this.lblDeviceContents.Location = new System.Drawing.Point(6, 110);
            this.lblDeviceContents.Name = "lblDeviceContents";
            this.lblDeviceContents.Size = new System.Drawing.Size(86, 13);
            this.lblDeviceContents.TabIndex = 29;
            this.lblDeviceContents.Text = "Device Contents";
            // 
            // txtFullBackupFile
            // 
            this.txtFullBackupFile.Enabled = false;
            this.txtFullBackupFile.Location = new System.Drawing.Point(108, 29);
            this.txtFullBackupFile.Name = "txtFullBackupFile";
            this.txtFullBackupFile.Size = new System.Drawing.Size(120, 20);
            this.txtFullBackupFile.TabIndex = 7;
            // 
            // lblBackupPassword1
            // 
            this.lblBackupPassword1.AutoSize = true;
            this.lblBackupPassword1.Location = new System.Drawing.Point(265, 13);
            this.lblBackupPassword1.Name = "lblBackupPassword1";
            this.lblBackupPassword1.Size = new System.Drawing.Size(99, 13);
            this.lblBackupPassword1.TabIndex = 37;
            this.lblBackupPassword1.Text = "Backup Password :";
            // 
            // btnSelectBackupFile
            // 
            this.btnSelectBackupFile.Enabled = false;
            this.btnSelectBackupFile.Location = new System.Drawing.Point(235, 29);
            this.btnSelectBackupFile.Name = "btnSelectBackupFile";
            this.btnSelectBackupFile.Size = new System.Drawing.Size(27, 20);
            this.btnSelectBackupFile.TabIndex = 8;
            this.btnSelectBackupFile.Text = "...";
            this.btnSelectBackupFile.UseVisualStyleBackColor = true;
            this.btnSelectBackupFile.Click += new EventHandler(this.btnSelectBackupFile_Click);
            // 
            // txtBackupPassword2
            // 
            this.txtBackupPassword2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.txtBackupPassword2.Enabled = false;
            this.txtBackupPassword2.Location = new System.Drawing.Point(268, 72);
            this.txtBackupPassword2.Name = "txtBackupPassword2";
            this.txtBackupPassword2.PasswordChar = '*';
            this.txtBackupPassword2.Size = new System.Drawing.Size(112, 20);
            this.txtBackupPassword2.TabIndex = 12;
            // 
            // txtDiffFile
            // 
            this.txtDiffFile.Enabled = false;
            this.txtDiffFile.Location = new System.Drawing.Point(108, 72);
            this.txtDiffFile.Name = "txtDiffFile";
            this.txtDiffFile.Size = new System.Drawing.Size(120, 20);
            this.txtDiffFile.TabIndex = 15;
            // 
            // txtBackupPassword1
            // 
            this.txtBackupPassword1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.txtBackupPassword1.Enabled = false;
            this.txtBackupPassword1.Location = new System.Drawing.Point(268, 29);
            this.txtBackupPassword1.Name = "txtBackupPassword1";
            this.txtBackupPassword1.PasswordChar = '*';
            this.txtBackupPassword1.Size = new System.Drawing.Size(112, 20);
            this.txtBackupPassword1.TabIndex = 9;
            // 
            // btnSelectDiffFile
            // 
            this.btnSelectDiffFile.Enabled = false;
            this.btnSelectDiffFile.Location = new System.Drawing.Point(235, 72);
            this.btnSelectDiffFile.Name = "btnSelectDiffFile";
            this.btnSelectDiffFile.Size = new System.Drawing.Size(27, 20);
            this.btnSelectDiffFile.TabIndex = 11;
            this.btnSelectDiffFile.Text = "...";
            this.btnSelectDiffFile.UseVisualStyleBackColor = true;
            this.btnSelectDiffFile.Click += new EventHandler(this.btnSelectDiffFile_Click);
            // 
            // chkDiffBackupFile
            // 
            this.chkDiffBackupFile.AutoSize = true;
            this.chkDiffBackupFile.Location = new System.Drawing.Point(6, 74);
            this.chkDiffBackupFile.Name = "chkDiffBackupFile";
            this.chkDiffBackupFile.Size = new System.Drawing.Size(61, 17);
            this.chkDiffBackupFile.TabIndex = 10;
            this.chkDiffBackupFile.Text = "Diff File";
            this.chkDiffBackupFile.UseVisualStyleBackColor = true;
            this.chkDiffBackupFile.CheckedChanged += new EventHandler(this.chkDiffBackupFile_CheckedChanged);
            // 
            // btnExit
            // 
            this.btnExit.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btnExit.DialogResult = DialogResult.Cancel;
            this.btnExit.Location = new System.Drawing.Point(157, 14);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(58, 23);
            this.btnExit.TabIndex = 21;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Visible = false;
            this.btnExit.Click += new EventHandler(this.btnExit_Click);
            // 
            // btnClip
            // 
            this.btnClip.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.btnClip.Location = new System.Drawing.Point(13, 14);
            this.btnClip.Name = "btnClip";
            this.btnClip.Size = new System.Drawing.Size(113, 23);
            this.btnClip.TabIndex = 20;
            this.btnClip.Text = "Copy to Clipboard";
            this.btnClip.UseVisualStyleBackColor = true;
            this.btnClip.Click += new EventHandler(this.btnClip_Click);
            // 
            // btnCreateSQL
            // 
            this.btnCreateSQL.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btnCreateSQL.Location = new System.Drawing.Point(221, 14);
            this.btnCreateSQL.Name = "btnCreateSQL";
            this.btnCreateSQL.Size = new System.Drawing.Size(124, 23);
            this.btnCreateSQL.TabIndex = 14;
            this.btnCreateSQL.Text = "Make SQL String";
            this.btnCreateSQL.UseVisualStyleBackColor = true;
            this.btnCreateSQL.Click += new EventHandler(this.btnCreateSQL_Click);
            // 
            // txtSQLStringArea
            // 
            this.txtSQLStringArea.Anchor = ((AnchorStyles)(((((AnchorStyles.Top | AnchorStyles.Bottom) 
                        | AnchorStyles.Left) 
                        | AnchorStyles.Right))));
            this.txtSQLStringArea.Location = new System.Drawing.Point(3, 43);
            this.txtSQLStringArea.Name = "txtSQLStringArea";
            this.txtSQLStringArea.Size = new System.Drawing.Size(350, 466);
            this.txtSQLStringArea.TabIndex = 2;
            this.txtSQLStringArea.Text = "";
            // 
            // RestoreDB
            // 
            this.AcceptButton = this.btnCreateSQL;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnExit;
            this.ClientSize = new System.Drawing.Size(763, 509);
            this.Controls.Add(this.splitContainer1);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(771, 536);
            this.MinimumSize = new System.Drawing.Size(771, 536);
            this.Name = "RestoreDB";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Restore DB";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.grpServer.ResumeLayout(false);
            this.grpServer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grdMoveFileNames)).EndInit();
            this.grpFile.ResumeLayout(false);
            this.grpFile.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grdDiffBackups)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsDiff)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Returns a batch that collects a KILL statement for every session on the named database
        /// except the current one and runs them with EXEC, so the restore is not blocked by open
        /// connections; an empty name gives an empty string.
        /// </summary>
        private string KillDBSessions(string dbName)
        {
            if (!string.IsNullOrEmpty(dbName))
            {
                var query = "DECLARE @SQL varchar(max)\r\n";
                query += "SET @SQL = ''\r\n";
                query +=
                    string.Format(
                        "SELECT @SQL = @SQL + 'Kill ' + Convert(varchar, SPId) + ';' FROM MASTER..SysProcesses WHERE DBId = DB_ID('{0}') AND SPId <> @@SPId\r\n",
                        dbName.Replace("'", "''"));
                query += "EXEC(@SQL)\r\n";
                query += "\r\n";
                return _killDBSessions = query;
            }
            return _killDBSessions = string.Empty;
        }

        /// <summary>
        /// Closing brackets are doubled for the bracketed identifier, so a]b becomes [a]]b]; an
        /// empty or null name gives an empty string.
        /// </summary>
        private string RestoreDbStr(string dbName)
        {
            if (!string.IsNullOrEmpty(dbName))
            {
                return _restoredbStr = string.Format("RESTORE DATABASE [{0}]\r\n", dbName.Replace("]", "]]"));
            }
            return _restoredbStr = string.Empty;
        }

        /// <summary>
        /// The clause depends on the full-backup check box and its text box, not on the file name
        /// passed in, so the differential FROM clause also appears only when a full backup file is
        /// set.
        /// </summary>
        private string FromDiskStr(string fileName)
        {
            if (chkFromFullBackup.Checked && !string.IsNullOrEmpty(txtFullBackupFile.Text))
            {
                return _fromDiskStr = string.Format(" FROM  DISK = N'{0}'\r\n", (fileName ?? string.Empty).Replace("'", "''"));
            }
            return _fromDiskStr = string.Empty;
        }

        /// <summary>
        /// The value goes into the script as given; the full restore always passes "1", the
        /// differential one passes the content number box.
        /// </summary>
        private string WithFileStr(string withFile)
        {
            return _withFileStr = string.Format(" WITH  FILE = {0}\r\n", withFile);
        }

        /// <summary>
        /// An empty option falls back to REPLACE, which is what btnCreateSQL passes, so the first
        /// statement always carries ", REPLACE".
        /// </summary>
        private string RestoreOptionStr(string restoreOption)
        {
            if (string.IsNullOrEmpty(restoreOption))
            {
                restoreOption = "REPLACE";
            }
            return _restoreOptionStr = string.Format(", {0}\r\n", restoreOption);
        }

        /// <summary>
        /// Joins the prebuilt MOVE lines, under the same full-backup condition as FromDiskStr;
        /// otherwise returns an empty string.
        /// </summary>
        private string MoveStr(ArrayList move)
        {
            var moveStr = string.Empty;
            if (chkFromFullBackup.Checked && !string.IsNullOrEmpty(txtFullBackupFile.Text) && move.Count > 0)
            {
                for (var i = 0; i < move.Count; i++)
                {
                    moveStr += move[i];
                }
            }
            return _moveStr = moveStr;
        }

        /// <summary>
        /// When a differential file is ticked, set and enabled, the full restore must end with
        /// NORECOVERY so the differential can be applied afterwards; otherwise the given state is
        /// used, so "RECOVERY" gives ", RECOVERY" with no line break.
        /// </summary>
        private string RecoveryStateStr_1(string state)
        {
            if (chkDiffBackupFile.Checked && !string.IsNullOrEmpty(txtDiffFile.Text) && txtDiffFile.Enabled)
            {
                state = "NORECOVERY\r\n";
            }
            return _recoveryStateStr = string.Format(", {0}", state);
        }

        /// <summary>
        /// Used for the differential restore, which always passes "RECOVERY" so the database is
        /// brought online after it.
        /// </summary>
        private string RecoveryStateStr_2(string state)
        {
            return _recoveryStateStr = string.Format(", {0}", state);
        }

        /// <summary>
        /// Adds the full backup's media password with quotes doubled; an empty password gives an
        /// empty string and leaves _mediaPassword unchanged.
        /// </summary>
        private string MediaPassword_1(string mpass)
        {
            if (!string.IsNullOrEmpty(mpass))
            {
                return _mediaPassword = string.Format(", MEDIAPASSWORD='{0}' \r\n", mpass.Replace("'", "''"));
            }
            return string.Empty;
        }

        /// <summary>
        /// Same as MediaPassword_1, applied to the differential backup's password box.
        /// </summary>
        private string MediaPassword_2(string mpass)
        {
            if (!string.IsNullOrEmpty(mpass))
            {
                return _mediaPassword = string.Format(", MEDIAPASSWORD='{0}' \r\n", mpass.Replace("'", "''"));
            }
            return string.Empty;
        }

        public RestoreDB()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adds an unbound-by-default text column whose Name and DataPropertyName are both the
        /// given name, so a data source bound later fills it from a column of that name.
        /// </summary>
        public static DataGridViewTextBoxColumn CreateTextBoxColumn(DataGridView grid, string dataPropertyName,
                                                                           string headerText)
        {
            var newColumn = new DataGridViewTextBoxColumn
                                {
                                    Name = dataPropertyName,
                                    HeaderText = headerText,
                                    MinimumWidth = 75,
                                    AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                                    SortMode = DataGridViewColumnSortMode.Automatic,
                                    DataPropertyName = dataPropertyName
                                };
            grid.Columns.Add(newColumn);
            return newColumn;
        }

        #region dbRestore methods
        /// <summary>
        /// The fields below are public and only read in this file; the form relies on them being
        /// set before a connection is picked.
        /// </summary>
        private bool _isConnected;
        private bool _isErr;
        private string _errMsg;
        public string _serverName;
        public string _dbName;
        public string _userName;
        public string _password;

        public string _remoteUser;
        public string _remotePass;

        /// <summary>
        /// Checks run in order and the later one overwrites the message, so with no server and no
        /// password the user sees "Please Fill Username or Password".
        /// </summary>
        private void isErr()
        {
            var isErr = false;
            var errMsg = "Error";
            if (string.IsNullOrEmpty(_serverName))
            {
                isErr = true;
                errMsg = "Please Select Server";
            }
            if (string.IsNullOrEmpty(_userName) || string.IsNullOrEmpty(_password))
            {
                isErr = true;
                errMsg = "Please Fill Username or Password";
            }
            _isErr = isErr;
            _errMsg = errMsg;
        }

        /// <summary>
        /// Builds an SQL-login connection and Server object from the fields; _isConnected means
        /// only that the checks passed and the objects were built, not that a query has reached the
        /// server.
        /// </summary>
        private void isConnected()
        {
            isErr();
            if (!_isErr)
            {
                var connection = new ServerConnection(_serverName)
                                     {
                                         LoginSecure = false,
                                         Login = _userName,
                                         Password = _password
                                     };
                server = new Server(connection);
                _isConnected = true;
            }
            else
            {
                _isConnected = false;
                MessageBox.Show(_errMsg);
            }
        }

        /// <summary>
        /// Refills the move grid from the selected database: every data file of every file group,
        /// then every log file, each as logical name and current physical path, which the user can
        /// then edit as the restore target.
        /// </summary>
        private void dbSelect()
        {
            try
            {
                isConnected();
                if (_isConnected)
                {
                    db = server.Databases[_dbName];

                    FileGroupCollection fileGroups = db.FileGroups;
                    grdMoveFileNames.Rows.Clear();
                    foreach (FileGroup f in fileGroups)
                    {
                        DataFileCollection dataFiles = f.Files;
                        foreach (DataFile d in dataFiles)
                        {
                            grdMoveFileNames.Rows.Add(d.Name);
                            // After each Add the rows are scanned by logical name, so a name that
                            // repeats also has its earlier rows set to the newest path.
                            for (int i = 0; i < grdMoveFileNames.Rows.Count; i++)
                            {
                                if (grdMoveFileNames.Rows[i].Cells[0].Value.ToString() == d.Name)
                                {
                                    grdMoveFileNames.Rows[i].Cells[1].Value = d.FileName;
                                }
                            }
                        }
                    }
                    LogFileCollection logFiles = db.LogFiles;
                    foreach (LogFile g in logFiles)
                    {
                        grdMoveFileNames.Rows.Add(g.Name);
                        for (int i = 0; i < grdMoveFileNames.Rows.Count; i++)
                        {
                            if (grdMoveFileNames.Rows[i].Cells[0].Value.ToString() == g.Name)
                            {
                                grdMoveFileNames.Rows[i].Cells[1].Value = g.FileName;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failed connection or a missing database, is only shown
                // as a message and leaves the grid as it was.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Needs both a valid connection and the remote credentials, since the file dialog browses
        /// the server with them.
        /// </summary>
        private void btnSelectDiffFile_Click(object sender, EventArgs e)
        {
            try
            {
                isConnected();
                if ((_isConnected && server != null) && (!string.IsNullOrEmpty(_remoteUser) && !string.IsNullOrEmpty(_remotePass)))
                {
                    var ofd = new FileSelectDialog();
                    var show = ofd.ShowDialog(server, _remoteUser, _remotePass);
                    if (show == DialogResult.OK)
                    {
                        // The dialog returns a UNC path to an administrative share, and the server
                        // must see it as a local path. Example: "\\SRV\D$\bak\x.bak" becomes
                        // "D$\bak\x.bak" once "\\SRV\" is removed, then "D:\bak\x.bak" once the
                        // share's "$" is a colon.
                        var fileName = ofd.SelectedFileName();
                        fileName = fileName.Substring(fileName.IndexOf('\\', 2) + 1);
                        fileName = fileName.Substring(0, 1) + ":" + fileName.Substring(2);
                        txtDiffFile.Text = fileName;
                        var restore = new Restore();
                        restore.Devices.AddDevice(fileName, DeviceType.File);
                        // Reads one header row per backup set on the device; the grid shows name,
                        // position and start date, and clicking a row copies its position into the
                        // content number box.
                        DataTable backupHeader = restore.ReadBackupHeader(server);

                        // Columns are rebuilt on each pick and AutoGenerateColumns is turned off
                        // so only these three appear.
                        grdDiffBackups.Columns.Clear();
                        CreateTextBoxColumn(grdDiffBackups, "BackupName", "BackupName");
                        CreateTextBoxColumn(grdDiffBackups, "Position", "Position");
                        CreateTextBoxColumn(grdDiffBackups, "BackupStartDate", "BackupStartDate");
                        grdDiffBackups.AutoGenerateColumns = false;
                        bsDiff.DataSource = backupHeader;
                        grdDiffBackups.DataSource = bsDiff;
                    }
                }
                else
                {
                    MessageBox.Show("Username/Password is null or empty!");
                }
            }
            catch (Exception o)
            {
                MessageBox.Show(o.Message);
            }
        }

        /// <summary>
        /// Same connection and credential checks as the differential picker, without reading the
        /// backup header.
        /// </summary>
        private void btnSelectBackupFile_Click(object sender, EventArgs e)
        {
            try
            {
                isConnected();
                if ((_isConnected && server != null) && (!string.IsNullOrEmpty(_remoteUser) && !string.IsNullOrEmpty(_remotePass)))
                {
                    var ofd = new FileSelectDialog();
                    var show = ofd.ShowDialog(server, _remoteUser, _remotePass);
                    if (show == DialogResult.OK)
                    {
                        var fileName = ofd.SelectedFileName();
                        // Same share-path to drive-path conversion as the differential picker.
                        fileName = fileName.Substring(fileName.IndexOf('\\', 2) + 1);
                        fileName = fileName.Substring(0, 1) + ":" + fileName.Substring(2);
                        txtFullBackupFile.Text = fileName;
                    }
                }
                else
                {
                    MessageBox.Show("Username/Password is null or empty!");
                }
            }
            catch (Exception o)
            {
                MessageBox.Show(o.Message);
            }
        }

        /// <summary>
        /// Enables the full backup inputs only while the box is ticked; the text box states also
        /// drive FromDiskStr and MoveStr.
        /// </summary>
        private void chkFromFullBackup_CheckedChanged(object sender, EventArgs e)
        {
            if (chkFromFullBackup.Checked)
            {
                txtFullBackupFile.Enabled = true;
                btnSelectBackupFile.Enabled = true;
                txtBackupPassword1.Enabled = true;
            }
            else
            {
                txtFullBackupFile.Enabled = false;
                btnSelectBackupFile.Enabled = false;
                txtBackupPassword1.Enabled = false;
            }
        }

        /// <summary>
        /// Enables the differential inputs only while the box is ticked; RecoveryStateStr_1 and
        /// btnCreateSQL also test txtDiffFile.Enabled.
        /// </summary>
        private void chkDiffBackupFile_CheckedChanged(object sender, EventArgs e)
        {
            if (chkDiffBackupFile.Checked)
            {
                txtDiffFile.Enabled = true;
                btnSelectDiffFile.Enabled = true;
                grdDiffBackups.Enabled = true;
                txtBackupPassword2.Enabled = true;
            }
            else
            {
                txtDiffFile.Enabled = false;
                btnSelectDiffFile.Enabled = false;
                grdDiffBackups.Enabled = false;
                txtBackupPassword2.Enabled = false;
            }
        }

        /// <summary>
        /// Assembles the script in order: session kills, RESTORE, FROM, WITH FILE = 1, REPLACE,
        /// MOVE lines, recovery state and password; with a differential file it adds GO and a
        /// second RESTORE using the content number, the same MOVE lines and RECOVERY.
        /// </summary>
        private void btnCreateSQL_Click(object sender, EventArgs e)
        {
            txtSQLStringArea.Clear();
            txtSQLStringArea.Text = string.Empty;
            // KillDBSessions already returns an empty string for a null name; the check just skips
            // the call.
            if (_dbName != null) txtSQLStringArea.Text += KillDBSessions(_dbName);
            txtSQLStringArea.Text += RestoreDbStr(_dbName);
            txtSQLStringArea.Text += FromDiskStr(txtFullBackupFile.Text);
            txtSQLStringArea.Text += WithFileStr("1");
            txtSQLStringArea.Text += RestoreOptionStr(string.Empty);
            DataGridViewRowCollection rows = grdMoveFileNames.Rows;
            var moveFiles = new ArrayList(rows.Count);

            // One MOVE line per grid row, with quotes doubled in both names, e.g. , MOVE N'Data'
            // TO N'D:\x.mdf'.
            for (int i = 0; i < rows.Count; i++)
            {
                string logicalName = rows[i].Cells[0].Value.ToString();
                string restoreFile = rows[i].Cells[1].Value.ToString();
                const string newLine = "\r\n";

                string moveString = string.Format(", MOVE N'{0}' TO N'{1}'" + newLine, logicalName.Replace("'", "''"), restoreFile.Replace("'", "''"));
                moveFiles.Add(moveString);
            }

            txtSQLStringArea.Text += MoveStr(moveFiles);
            txtSQLStringArea.Text += RecoveryStateStr_1("RECOVERY");
            txtSQLStringArea.Text += MediaPassword_1(txtBackupPassword1.Text);
            if (chkDiffBackupFile.Checked && !string.IsNullOrEmpty(txtDiffFile.Text) && txtDiffFile.Enabled)
            {
                txtSQLStringArea.Text += " GO\r\n";
                txtSQLStringArea.Text += RestoreDbStr(_dbName);
                txtSQLStringArea.Text += FromDiskStr(txtDiffFile.Text);
                txtSQLStringArea.Text += WithFileStr(txtFileNumber.Text);

                // The list is rebuilt from the same rows, so both statements move the files to the
                // same paths.
                moveFiles.Clear();

                for (int i = 0; i < rows.Count; i++)
                {
                    string logicalName = rows[i].Cells[0].Value.ToString();
                    string restoreFile = rows[i].Cells[1].Value.ToString();
                    const string newLine = "\r\n";

                    string moveString = string.Format(", MOVE N'{0}' TO N'{1}'" + newLine, logicalName.Replace("'", "''"), restoreFile.Replace("'", "''"));
                    moveFiles.Add(moveString);
                }

                txtSQLStringArea.Text += MoveStr(moveFiles);
                txtSQLStringArea.Text += RecoveryStateStr_2("RECOVERY");
                txtSQLStringArea.Text += MediaPassword_2(txtBackupPassword2.Text);
            }
        }

        /// <summary>
        /// Copies only when there is text.
        /// </summary>
        private void btnClip_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(txtSQLStringArea.Text))
            {
                Clipboard.SetText(txtSQLStringArea.Text);
            }
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the connection list and, on OK, shows the chosen connection and loads its files.
        /// Because | binds tighter than &amp;&amp;, OK plus at least one non-empty field is enough.
        /// </summary>
        private void lblConnectionList_Click(object sender, EventArgs e)
        {
            var frm = new ConnectionList();
            var click = frm.ShowDialog(this);
            if (click == DialogResult.OK &&
                !string.IsNullOrEmpty(_dbName) | !string.IsNullOrEmpty(_serverName) | !string.IsNullOrEmpty(_userName) |
                !string.IsNullOrEmpty(_password))
            {
                string connectionString = string.Format(
                    "{0} on {1} as {2} \r\nwith Remote Login Credentials : \r\n UserName : {3}", _dbName, _serverName,
                    _userName, _remoteUser);
                txtConnectionString.Clear();
                txtConnectionString.Text = connectionString;
                dbSelect();
            }
        }

        /// <summary>
        /// Column 1 is Position because the columns were created as name, position, start date.
        /// </summary>
        private void grdDiffBackups_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            txtFileNumber.Text = grdDiffBackups.CurrentRow.Cells[1].Value.ToString();
        }

        #endregion

    }
}
