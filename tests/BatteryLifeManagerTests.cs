using System;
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
                forms.Last().Close();
            };
            Application.Idle += onIdle;
            try
            {
                AppDomain.CurrentDomain.ExecuteAssembly(exe);
            }
            finally
            {
                Application.Idle -= onIdle;
            }

            Assert.Equal("Battery Life Manager", title);
            Assert.Equal(1, mostWindows);
        }
    }
}
