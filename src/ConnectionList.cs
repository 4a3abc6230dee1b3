/*
 * Shows the saved connections in an editable grid bound to one DataTable. The constructor builds
 * six text columns and loads Connections.xml from the program folder when that file exists. OK
 * commits pending edits, writes the whole table back to that file, and copies the current row into
 * fields of the RestoreDB window that owns the dialog. Cancel closes without writing anything.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SQLDBRestore
{
    public class ConnectionList : Form
    {
        #region declarations
        private DataGridView grdConnections;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// One row per connection; the table name is also the element name each row gets in the
        /// XML, as in &lt;Connection&gt;.
        /// </summary>
        private readonly DataTable _connections = new DataTable("Connection");
        private readonly string _connectionsFile = Path.Combine(Application.StartupPath, "Connections.xml");
        #endregion

        private void InitializeComponent()
        {
            this.grdConnections = new DataGridView();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.grdConnections)).BeginInit();
            this.SuspendLayout();
            // 
            // grdConnections
            // 
            this.grdConnections.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
                        | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.grdConnections.BackgroundColor = SystemColors.Window;
            this.grdConnections.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdConnections.Location = new System.Drawing.Point(6, 7);
            this.grdConnections.Name = "grdConnections";
            this.grdConnections.RowHeadersWidth = 20;
            this.grdConnections.Size = new System.Drawing.Size(651, 220);
            this.grdConnections.TabIndex = 0;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(518, 233);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(66, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(591, 233);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(66, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // ConnectionList
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(663, 262);
            this.Controls.Add(this.grdConnections);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MinimizeBox = false;
            this.Name = "ConnectionList";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Connection List";
            ((System.ComponentModel.ISupportInitialize)(this.grdConnections)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// The saved connections are read from Connections.xml beside the program, when it exists.
        /// </summary>
        public ConnectionList()
        {
            InitializeComponent();
            // The columns are defined before ReadXml because WriteXml here writes values only,
            // with no schema.
            foreach (var column in new[] { "ServerName", "DbName", "UserName", "Password", "RemoteUser", "RemotePass" })
            {
                _connections.Columns.Add(column);
            }
            if (File.Exists(_connectionsFile))
            {
                _connections.ReadXml(_connectionsFile);
            }
            // The grid edits the table directly, so rows added or changed in the grid are what
            // WriteXml saves.
            grdConnections.DataSource = _connections;
        }

        /// <summary>
        /// Saves the list, then hands the selected connection to the RestoreDB window that opened the dialog.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // Both commits are needed before writing: EndEdit pushes the cell still being typed,
            // and EndCurrentEdit ends the row edit so that a new row is included.
            grdConnections.EndEdit();
            BindingContext[_connections].EndCurrentEdit();
            _connections.WriteXml(_connectionsFile);
            var owner = (RestoreDB)Owner;
            // An empty grid has no current row and leaves the owner's fields unchanged. An empty
            // cell holds DBNull, which "as string" turns into null.
            var current = grdConnections.CurrentRow?.DataBoundItem as DataRowView;
            if (current != null)
            {
                owner._serverName = current["ServerName"] as string;
                owner._dbName = current["DbName"] as string;
                owner._userName = current["UserName"] as string;
                owner._password = current["Password"] as string;
                owner._remoteUser = current["RemoteUser"] as string;
                owner._remotePass = current["RemotePass"] as string;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
