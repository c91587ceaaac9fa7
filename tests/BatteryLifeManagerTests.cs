/*
 * Runs the application's entry assembly inside this process and uses Application.Idle handlers to
 * see which windows open and to close them, so each run can finish. The first test starts a second
 * run while the first window is still open and expects no more than one Form1 at any time. The
 * second test adds root to a group with gid 546 before the run, expects only a notice with another
 * title, and deletes the group afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BatteryLifeManager;
using Xunit;

namespace Tests
{
    public class BatteryLifeManagerTests
    {
        // Both copies run in this process: Mono keeps named mutexes inside one process.
        [Fact]
        public void FirstCopyOpensForm1AndSecondCopyExitsWithoutWindow()
        {
            string exe = typeof(Form1).Assembly.Location;
            // Stays null until the first Form1 shows; once set, it stops later idle calls from
            // starting yet another copy.
            string title = null;
            int mostWindows = 0;
            EventHandler onIdle = (sender, e) =>
            {
                var forms = Application.OpenForms.OfType<Form1>().ToList();
                mostWindows = Math.Max(mostWindows, forms.Count);
                if (forms.Count == 0)
                    return;
                if (title == null)
                {
                    // The second copy, while the first one's window is open.
                    title = forms[0].Text;
                    AppDomain.CurrentDomain.ExecuteAssembly(exe);
                }
                // On idle calls during the nested run this closes any window that run opened;
                // afterwards it closes the first copy's window, so the outer run ends.
                forms.Last().Close();
            };
            Application.Idle += onIdle;
            try
            {
                AppDomain.CurrentDomain.ExecuteAssembly(exe);
            }
            finally
            {
                // Unhooked so the handler does not fire during later tests.
                Application.Idle -= onIdle;
            }

            Assert.Equal("Battery Life Manager", title);
            Assert.Equal(1, mostWindows);
        }

        internal static void Run(string command, string arguments)
        {
            using (var process = System.Diagnostics.Process.Start(command, arguments))
                process.WaitForExit();
        }

        // Mono answers the RID of the built-in Guests group, 546, by the Unix group of that gid.
        [Fact]
        public void GuestsMemberGetsNoticeAndNoWindow()
        {
            Run("groupadd", "-g 546 -U root Guests");
            var shown = new List<Form>();
            EventHandler onIdle = (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Forms of every type are recorded, so a Form1 would show up among the titles
                    // too.
                    shown.Add(form);
                    form.Close();
                }
            };
            Application.Idle += onIdle;
            try
            {
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(Form1).Assembly.Location);
            }
            finally
            {
                Application.Idle -= onIdle;
                Run("groupdel", "Guests");
            }

            // Exactly one window, the notice, and no Form1.
            Assert.Equal(new[] { "SELSALIO Power Manager Suite" }, shown.Select(form => form.Text));
        }
    }
}
