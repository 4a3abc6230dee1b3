/*
 * Lets the user browse a SQL Server machine's drive shares and pick a file on it.
 * ShowDialog(Server, ...) logs on to the machine's IPC$ share and adds a top node for each drive
 * share that exists. It then shows the dialog modally and drops the logon afterwards. Folders fill
 * in lazily on BeforeExpand. A node's FullPath is the UNC path used both for listing and for the
 * result.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo;

namespace SQLDBRestore
{
    public class FileSelectDialog : Form
    {
        #region declarations
        private TreeView trvFiles;
        private Button btnOK;
        private Button btnCancel;
        private string _fileName;
        #endregion

        /// <summary>
        /// Marshalled in declared field order as the Win32 NETRESOURCE. Only lpRemoteName is set;
        /// the other fields stay 0 or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// Returns 0 on success or a Win32 error code.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        /// <summary>
        /// PathSeparator "\\" makes a node's FullPath a UNC path.
        /// </summary>
        private void InitializeComponent()
        {
            this.trvFiles = new TreeView();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // trvFiles
            // 
            this.trvFiles.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
                        | AnchorStyles.Left) 
                        | AnchorStyles.Right)));
            this.trvFiles.HideSelection = false;
            this.trvFiles.Location = new System.Drawing.Point(6, 7);
            this.trvFiles.Name = "trvFiles";
            this.trvFiles.PathSeparator = "\\";
            this.trvFiles.Size = new System.Drawing.Size(372, 320);
            this.trvFiles.TabIndex = 0;
            this.trvFiles.BeforeExpand += new TreeViewCancelEventHandler(this.trvFiles_BeforeExpand);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(239, 333);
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
            this.btnCancel.Location = new System.Drawing.Point(312, 333);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(66, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // FileSelectDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 362);
            this.Controls.Add(this.trvFiles);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MinimizeBox = false;
            this.Name = "FileSelectDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Select File";
            this.ResumeLayout(false);

        }

        public FileSelectDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Logs on to the server's machine (its name without the instance part) with the remote login,
        /// shows its drive shares \\machine\A$ ... \\machine\Z$ that exist, and cancels the logon when
        /// the dialog closes. A failed logon throws.
        /// </summary>
        public DialogResult ShowDialog(Server server, string remoteUser, string remotePass)
        {
            // SQLBOX\INST gives SQLBOX; a name without an instance part is used whole.
            var machine = server.Name.Split('\\')[0];
            var ipcShare = string.Format(@"\\{0}\IPC$", machine);
            // The IPC$ logon lets the drive shares below be reached with these credentials.
            var result = WNetAddConnection2(new NetResource { lpRemoteName = ipcShare }, remotePass, remoteUser, 0);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
            // The finally runs after the dialog returns, and also when probing the drives throws.
            try
            {
                // All 26 letters are probed. Directory.Exists is false for a share that is missing
                // or refused, so that share is skipped.
                for (var drive = 'A'; drive <= 'Z'; drive++)
                {
                    var share = string.Format(@"\\{0}\{1}$", machine, drive);
                    if (Directory.Exists(share))
                    {
                        trvFiles.Nodes.Add(FolderNode(share));
                    }
                }
                // Browsing happens inside this modal call, while the logon is still open.
                return ShowDialog();
            }
            finally
            {
                // fForce true drops the connection even with files still open. The result is
                // ignored.
                WNetCancelConnection2(ipcShare, 0, true);
            }
        }

        /// <summary>
        /// The selected file as a UNC path on the server's share, such as \\SRV\D$\bak\x.bak.
        /// </summary>
        public string SelectedFileName()
        {
            // Null until OK accepts an existing file.
            return _fileName;
        }

        /// <summary>
        /// A folder gets an empty child so that it can be expanded; its content loads then.
        /// </summary>
        private static TreeNode FolderNode(string text)
        {
            var node = new TreeNode(text);
            node.Nodes.Add(string.Empty);
            return node;
        }

        private void trvFiles_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // FullPath joins the node texts from the root, so \\SRV\D$ and Backup give
            // \\SRV\D$\Backup. A child therefore holds only its last segment.
            var folder = e.Node.FullPath;
            // Clearing removes the placeholder and reloads the folder on every expand. Folders are
            // listed first, then files as leaf nodes.
            e.Node.Nodes.Clear();
            foreach (var directory in Directory.GetDirectories(folder))
            {
                e.Node.Nodes.Add(FolderNode(Path.GetFileName(directory)));
            }
            foreach (var file in Directory.GetFiles(folder))
            {
                e.Node.Nodes.Add(Path.GetFileName(file));
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // With nothing or a folder selected, DialogResult stays unset and the dialog stays
            // open.
            if (trvFiles.SelectedNode != null && File.Exists(trvFiles.SelectedNode.FullPath))
            {
                _fileName = trvFiles.SelectedNode.FullPath;
                DialogResult = DialogResult.OK;
            }
        }
    }
}
