/*
 * Runs the RestoreDB window as the main form, on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace SQLDBRestore
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new RestoreDB());
        }
    }
}
