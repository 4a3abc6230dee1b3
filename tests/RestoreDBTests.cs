/*
 * Checks the script that RestoreDB's Create SQL button writes, and the copy-to-clipboard button.
 * It does this by filling the window's private controls and reading the result back. MakeSql sets
 * one data file and one log file to move, plus a full backup file with its password. Optionally it
 * adds a differential file with set 2 and a second password. Line breaks are normalised to \n
 * before comparing.
 */
using System.Windows.Forms;
using Xunit;

namespace SQLDBRestore.Tests
{
    public class MakeSqlStringTests
    {
        private static string MakeSql(string dbName, bool full, string diffFile = null)
        {
            using (var form = new RestoreDB())
            {
                form.Show();
                form._dbName = dbName;
                var rows = Ui.Get<DataGridView>(form, "grdMoveFileNames").Rows;
                // Data first, then log, which is the order the MOVE clauses are expected in.
                rows.Add(dbName, @"D:\Data\" + dbName + ".mdf");
                rows.Add(dbName + "_log", @"D:\Data\" + dbName + "_log.ldf");
                Ui.Get<CheckBox>(form, "chkFromFullBackup").Checked = full;
                Ui.Get<TextBox>(form, "txtFullBackupFile").Text = @"D:\Backup\" + dbName + "_full.bak";
                Ui.Get<TextBox>(form, "txtBackupPassword1").Text = "pw1";
                if (diffFile != null)
                {
                    Ui.Get<CheckBox>(form, "chkDiffBackupFile").Checked = true;
                    Ui.Get<TextBox>(form, "txtDiffFile").Text = diffFile;
                    Ui.Get<TextBox>(form, "txtFileNumber").Text = "2";
                    Ui.Get<TextBox>(form, "txtBackupPassword2").Text = "pw2";
                }
                Ui.Get<Button>(form, "btnCreateSQL").PerformClick();
                // Normalising \r\n lets the expected strings use plain \n.
                return Ui.Get<RichTextBox>(form, "txtSQLStringArea").Text.Replace("\r\n", "\n");
            }
        }

        [Fact]
        public void FullBackup_WritesWholeScript()
        {
            // The script first kills every other session on the database. It then restores with
            // REPLACE, moves each file, and recovers, with MEDIAPASSWORD taken from the first
            // password box.
            Assert.Equal(
                "DECLARE @SQL varchar(max)\nSET @SQL = ''\n" +
                "SELECT @SQL = @SQL + 'Kill ' + Convert(varchar, SPId) + ';' FROM MASTER..SysProcesses WHERE DBId = DB_ID('Sales') AND SPId <> @@SPId\n" +
                "EXEC(@SQL)\n\n" +
                "RESTORE DATABASE [Sales]\n FROM  DISK = N'D:\\Backup\\Sales_full.bak'\n WITH  FILE = 1\n, REPLACE\n" +
                ", MOVE N'Sales' TO N'D:\\Data\\Sales.mdf'\n, MOVE N'Sales_log' TO N'D:\\Data\\Sales_log.ldf'\n" +
                ", RECOVERY, MEDIAPASSWORD='pw1' \n",
                MakeSql("Sales", true));
        }

        [Fact]
        public void DiffFile_RestoresFullWithNoRecoveryThenTheChosenSet()
        {
            var script = MakeSql("Sales", true, @"D:\Backup\Sales_diff.bak");
            // With a differential file, the full restore ends in NORECOVERY followed by GO. A
            // second RESTORE then reads set 2 of that file with RECOVERY and the second password,
            // and without REPLACE.
            Assert.EndsWith(
                ", NORECOVERY\n, MEDIAPASSWORD='pw1' \n GO\n" +
                "RESTORE DATABASE [Sales]\n FROM  DISK = N'D:\\Backup\\Sales_diff.bak'\n WITH  FILE = 2\n" +
                ", MOVE N'Sales' TO N'D:\\Data\\Sales.mdf'\n, MOVE N'Sales_log' TO N'D:\\Data\\Sales_log.ldf'\n" +
                ", RECOVERY, MEDIAPASSWORD='pw2' \n",
                script);
        }

        [Fact]
        public void FullBackupUnchecked_HasNoFromAndNoMove()
        {
            var script = MakeSql("Sales", false);
            // With the full backup unchecked, the FROM and MOVE clauses are dropped, while FILE =
            // 1 and REPLACE stay.
            Assert.Contains("RESTORE DATABASE [Sales]\n WITH  FILE = 1\n, REPLACE\n, RECOVERY", script);
            Assert.DoesNotContain("FROM  DISK", script);
            Assert.DoesNotContain("MOVE", script);
        }

        [Fact]
        public void QuoteAndBracket_AreDoubled()
        {
            // Quotes inside N'...' literals are doubled, while ] is doubled only inside the
            // bracketed name. So a'b]c gives DB_ID('a''b]c') and [a'b]]c].
            var script = MakeSql("O'Neil]s", true);
            Assert.Contains("DB_ID('O''Neil]s')", script);
            Assert.Contains("RESTORE DATABASE [O'Neil]]s]\n FROM  DISK = N'D:\\Backup\\O''Neil]s_full.bak'", script);
            Assert.Contains(", MOVE N'O''Neil]s_log' TO N'D:\\Data\\O''Neil]s_log.ldf'", script);
        }
    }

    public class CopyToClipboardTests
    {
        private static void Copy(string script)
        {
            using (var form = new RestoreDB())
            {
                form.Show();
                Ui.Get<RichTextBox>(form, "txtSQLStringArea").Text = script;
                Ui.Get<Button>(form, "btnClip").PerformClick();
            }
        }

        [Fact]
        public void Script_LandsOnTheClipboard()
        {
            // Seeding the clipboard shows whether the copy replaced its content.
            Clipboard.SetText("before");
            Copy("RESTORE DATABASE [Sales]");
            Assert.Equal("RESTORE DATABASE [Sales]", Clipboard.GetText());
        }

        [Fact]
        public void EmptyArea_LeavesTheClipboardAlone()
        {
            Clipboard.SetText("before");
            // An empty script is expected to leave the earlier clipboard text in place.
            Copy(string.Empty);
            Assert.Equal("before", Clipboard.GetText());
        }
    }
}
