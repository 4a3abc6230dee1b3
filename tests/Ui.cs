using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SQLDBRestore.Tests
{
    /// <summary>
    /// Drives the windows as a user would: private controls by name, events raised as a click raises
    /// them, and modal dialogs answered from inside the loop that shows them.
    /// </summary>
    internal static class Ui
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// The stand-in server SQLBOX of stubs/, as the README's start command links it.
        /// </summary>
        internal static void LinkServer()
        {
            var box = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/SQLBOX"));
            Process.Start("ln", "-sfn \"" + box + "\" /SQLBOX").WaitForExit();
        }

        internal static T Get<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, Private).GetValue(form);
        }

        internal static void Raise(Control control, string onEvent, EventArgs e)
        {
            control.GetType().GetMethod(onEvent, Private).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Runs the action on the first shown form that matches, then closes the form if it is still open.
        /// </summary>
        internal static Timer WhenShown(Func<Form, bool> match, Action<Form> act)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null) return;
                timer.Stop();
                try { act(form); }
                finally { if (form.Visible) form.Close(); }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// The text of the message box that the action shows, or null; the box is closed.
        /// </summary>
        internal static string MessageShown(Action action)
        {
            string text = null;
            using (WhenShown(f => f.GetType().Name == "MessageBoxForm", f => text = Get<string>(f, "msgbox_text")))
            {
                action();
            }
            return text;
        }
    }
}
