using System;



using System.Windows.Forms;



using System.Threading;

using System.Security.Principal;

using System.Globalization;



namespace BatteryLifeManager

{
    // BLM 실행.

    static class Program

    {

        /// <summary>

        /// The main entry point for the application.

        /// </summary>

        [STAThread]

        static void Main()

        {

            // 시스템 언어

            string language = CultureInfo.CurrentUICulture.Name;



            // Guest 에 대한 대응.

            WindowsIdentity currentUser = WindowsIdentity.GetCurrent();

            WindowsPrincipal userPrincipal = new WindowsPrincipal(currentUser);

            // A member of the built-in Guests group stops here, before the mutex is taken. The group
            // is asked by its RID, 546, which no language renames; Mono takes the RID for a gid.
            if (userPrincipal.IsInRole((int)WindowsBuiltInRole.Guest))

            {

                // Only the exact name "ko-KR" gets the Korean notice; every other culture gets
                // English.
                if (language == "ko-KR")

                {

                    // Guest 계정에서 앱 실행으로 인한 메시지.

                    MessageBox.Show("Guest 계정에서는 SELSALIO Power Manager Suite 기능을 사용하실 수 없습니다.", "SELSALIO Power Manager Suite", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    return;

                }

                else

                {

                    // Guest 계정에서 앱 실행으로 인한 메시지.

                    MessageBox.Show("Cannot use SELSALIO Power Manager Suite under Guest account.", "SELSALIO Power Manager Suite", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    return;

                }

            }



            bool createdNew;

            // The named mutex is shared by every process in this session; createdNew is true only
            // for the first copy, which then owns it.
            Mutex mutex = new Mutex(true, "BatteryLifeManager", out createdNew);

            // A second copy finds the mutex already present and exits silently without any window.
            if (createdNew == true)

            {

                Application.EnableVisualStyles();

                Application.SetCompatibleTextRenderingDefault(false);

                Application.Run(new Form1());



                // Prevents garbage collection of the mutex instance.

                GC.KeepAlive(mutex);

            }

        }

    }

}
