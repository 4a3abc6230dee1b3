/*
 * Exercises both dialogs through the RestoreDB window, the way a user would. Each test links the
 * SQLBOX server folder and shows a fresh window. It then arms a handler that answers the dialog
 * once it appears, and triggers the dialog. Finally it checks the message box text and the
 * controls the window fills. The ConnectionList tests write Connections.xml first and delete it
 * afterwards. The FileSelectDialog tests preset the window's connection fields and walk the tree
 * under \\SQLBOX\D$.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SQLDBRestore.Tests
{
    public class ConnectionListTests : IDisposable
    {
        private readonly string _connectionsFile = Path.Combine(Application.StartupPath, "Connections.xml");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own window, and
        /// Dispose runs after each one.
        /// </summary>
        private readonly RestoreDB _form = new RestoreDB();

        public ConnectionListTests()
        {
            Ui.LinkServer();
            _form.Show();
        }

        public void Dispose()
        {
            _form.Dispose();
            // Removes the file the test wrote and btnOK rewrote, so the next test starts with no
            // saved connections.
            File.Delete(_connectionsFile);
        }

        /// <summary>
        /// Saves a decoy and the given connection, then picks the second in the dialog; the message
        /// box that follows, if any, is returned.
        /// </summary>
        private string PickConnection(string password, string dbName)
        {
            // The decoy row holds only ServerName, so picking it by mistake would give null for
            // every other field. Grid row 1 is the second Connection element.
            File.WriteAllText(_connectionsFile,
                "<DocumentElement><Connection><ServerName>NOSERVER</ServerName></Connection>" +
                "<Connection><ServerName>SQLBOX</ServerName><DbName>" + dbName + "</DbName><UserName>sa</UserName>" +
                "<Password>" + password + "</Password><RemoteUser>admin</RemoteUser><RemotePass>secret</RemotePass></Connection></DocumentElement>");
            // Armed before the click, because the click blocks in the dialog's modal loop. The
            // handler runs from a timer tick inside that loop.
            Ui.WhenShown(f => f is ConnectionList, f =>
            {
                var grid = Ui.Get<DataGridView>(f, "grdConnections");
                grid.CurrentCell = grid.Rows[1].Cells[0];
                Ui.Get<Button>(f, "btnOK").PerformClick();
            });
            // Clicking the label opens the list. Any message box the window raises while using the
            // chosen connection is captured and closed.
            return Ui.MessageShown(() => Ui.Raise(Ui.Get<Label>(_form, "lblConnectionList"), "OnClick", EventArgs.Empty));
        }

        [Fact]
        public void PickedConnection_ListsEachDataFileAndTheLogFileOnce()
        {
            // Null means no message box was shown, so the login matched.
            Assert.Null(PickConnection("Passw0rd", "Sales"));
            Assert.StartsWith("Sales on SQLBOX as sa", Ui.Get<RichTextBox>(_form, "txtConnectionString").Text);
            var files = Ui.Get<DataGridView>(_form, "grdMoveFileNames").Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value);
            // Each logical name is paired with its server path: the data files of the file groups
            // come first, then the log file.
            Assert.Equal(new[] { @"Sales=D:\Data\Sales.mdf", @"Sales_Archive=D:\Data\Sales_Archive.ndf", @"Sales_log=D:\Data\Sales_log.ldf" }, files);
        }

        /// <summary>
        /// The cases are an empty password, a password the server's login check rejects, and a
        /// database name the server does not list, whose lookup returns null.
        /// </summary>
        [Theory]
        [InlineData("", "Sales", "Please Fill Username or Password")]
        [InlineData("wrong", "Sales", "Login failed for user 'sa'.")]
        [InlineData("Passw0rd", "Nowhere", "Object reference not set to an instance of an object")]
        public void BadConnection_ShowsTheError(string password, string dbName, string message)
        {
            Assert.Equal(message, PickConnection(password, dbName));
            // Whatever the error, the file grid is expected to stay empty.
            Assert.Equal(0, Ui.Get<DataGridView>(_form, "grdMoveFileNames").Rows.Count);
        }
    }

    public class FileSelectDialogTests : IDisposable
    {
        /// <summary>
        /// The connection fields are preset, so the file buttons can log on without going through
        /// the connection list.
        /// </summary>
        private readonly RestoreDB _form = new RestoreDB
        {
            _serverName = "SQLBOX", _dbName = "Sales", _userName = "sa", _password = "Passw0rd",
            _remoteUser = "admin", _remotePass = "secret"
        };

        public FileSelectDialogTests()
        {
            Ui.LinkServer();
            _form.Show();
        }

        public void Dispose()
        {
            _form.Dispose();
        }

        /// <summary>
        /// Picks the file at the given path below \\SQLBOX\D$, a folder at a time.
        /// </summary>
        private void PickFile(string check, string button, string path)
        {
            // Ticks the option that the button belongs to before clicking the button.
            Ui.Get<CheckBox>(_form, check).Checked = true;
            Ui.WhenShown(f => f is FileSelectDialog, f =>
            {
                var tree = Ui.Get<TreeView>(f, "trvFiles");
                // Drive nodes carry the full UNC text. Each segment expands the current node and
                // takes the child of that name, so a missing segment fails Single.
                var node = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == @"\\SQLBOX\D$");
                foreach (var name in path.Split('\\'))
                {
                    node.Expand();
                    node = node.Nodes.Cast<TreeNode>().Single(n => n.Text == name);
                }
                tree.SelectedNode = node;
                Ui.Get<Button>(f, "btnOK").PerformClick();
            });
            Assert.Null(Ui.MessageShown(() => Ui.Get<Button>(_form, button).PerformClick()));
        }

        [Theory]
        [InlineData(@"Backup\Sales_full.bak")]
        [InlineData(@"Backup\SQLBOX_Old\Sales_full.bak")]
        public void FullBackupFile_IsPickedAsTheServersLocalPath(string path)
        {
            PickFile("chkFromFullBackup", "btnSelectBackupFile", path);
            // \\SQLBOX\D$\Backup\x.bak is expected back as D:\Backup\x.bak.
            Assert.Equal(@"D:\" + path, Ui.Get<TextBox>(_form, "txtFullBackupFile").Text);
        }

        [Theory]
        [InlineData(@"Backup\Sales_diff.bak")]
        [InlineData(@"Backup\SQLBOX_Old\Sales_diff.bak")]
        public void DiffFile_ListsItsSetsAndClickingOneSetsTheContentNumber(string path)
        {
            PickFile("chkDiffBackupFile", "btnSelectDiffFile", path);
            Assert.Equal(@"D:\" + path, Ui.Get<TextBox>(_form, "txtDiffFile").Text);
            var sets = Ui.Get<DataGridView>(_form, "grdDiffBackups");
            // A position is the 1-based line of a set in the file, so a two-set file lists 1 and
            // 2.
            Assert.Equal(new[] { "1", "2" }, sets.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Position"].Value.ToString()));
            sets.CurrentCell = sets.Rows[1].Cells[0];
            // Setting CurrentCell raises no CellClick, so the click handler is invoked by
            // reflection for row 1.
            Ui.Raise(sets, "OnCellClick", new DataGridViewCellEventArgs(0, 1));
            Assert.Equal("2", Ui.Get<TextBox>(_form, "txtFileNumber").Text);
        }

        [Fact]
        public void NoRemoteLogin_ShowsTheErrorAndNoDialog()
        {
            // With no remote password, the button is expected to stop before any logon.
            _form._remotePass = null;
            var opened = false;
            // Disposing the timer at the end of the using block stops it, so the unused handler
            // cannot fire during a later test.
            using (Ui.WhenShown(f => f is FileSelectDialog, f => opened = true))
            {
                Ui.Get<CheckBox>(_form, "chkFromFullBackup").Checked = true;
                Assert.Equal("Username/Password is null or empty!", Ui.MessageShown(() => Ui.Get<Button>(_form, "btnSelectBackupFile").PerformClick()));
            }
            Assert.False(opened);
        }
    }
}
