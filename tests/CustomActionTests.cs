/*
 * Runs the custom action through Mono's installutil in a child process, then checks the trace it
 * prints, the registry key and the start menu folder. The install tests first write the registry
 * values whose combination picks the branches named in the trace. xUnit calls Dispose after each
 * test, which deletes the helper folder, the key and the start menu folder so no test sees
 * another's leftovers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // Runs Mono's installutil on CustomAction.dll as the README starts it.
    public class CustomActionTests : IDisposable
    {
        /// <summary>
        /// Sits under the default profile in HKEY_USERS; Install writes it, and the NT install test
        /// expects the custom action to have deleted it.
        /// </summary>
        const string PowerManagerKey = @".DEFAULT\Software\GALRALIO\PowerManager";
        static readonly string StartMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft/Windows/Start Menu/Programs/SELSALIO Software/SELSALIO Power Manager Suite");
        /// <summary>
        /// The uninstall test expects these five to be deleted and any other file to keep the
        /// folder.
        /// </summary>
        static readonly string[] ShortcutNames = { "배터리 충전 수준 설정.lnk", "USB 휴면 충전 설정.lnk", "USB 급속 휴면 충전 설정.lnk", "Battery Life Manager.lnk", "USB Always-On Charging Manager.lnk" };
        // Put first on installutil's PATH: with ProgramFiles empty, Mono finds WmiInf.exe there under
        // its name with backslashes, then starts it from the same path with slashes.
        static readonly string HelperFolder = Path.Combine(Path.GetTempPath(), "CustomActionTests");

        public void Dispose()
        {
            if (Directory.Exists(HelperFolder))
                Directory.Delete(HelperFolder, true);
            Registry.Users.DeleteSubKeyTree(PowerManagerKey, false);
            if (Directory.Exists(StartMenuFolder))
                Directory.Delete(StartMenuFolder, true);
        }

        static string InstallUtil(string arguments)
        {
            var psi = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(typeof(CustomAction.CustomAction).Assembly.Location),
            };
            // Lets Mono map the backslash paths it is given onto the Unix file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Sends Trace output to standard output, where the asserted messages are read from.
            psi.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            // Colon is the Unix PATH separator; prepending puts the helper folder ahead of every
            // other entry.
            psi.EnvironmentVariables["PATH"] = HelperFolder + ":" + psi.EnvironmentVariables["PATH"];
            using (var process = Process.Start(psi))
            {
                // Reading to the end before waiting avoids a deadlock when the child fills the
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        // The values that WmiInf.exe leaves on Windows, then an install and commit.
        static string Install(int supportBat, int supportUsb, int isNT, int supportiFFS, int unifiedUSBcharge)
        {
            using (var key = Registry.Users.CreateSubKey(PowerManagerKey))
            {
                key.SetValue("SupportBat", supportBat, RegistryValueKind.DWord);
                key.SetValue("SupportUSB", supportUsb, RegistryValueKind.DWord);
                key.SetValue("isNT", isNT, RegistryValueKind.DWord);
                key.SetValue("supportiFFS", supportiFFS, RegistryValueKind.DWord);
                key.SetValue("unifiedUSBcharge", unifiedUSBcharge, RegistryValueKind.DWord);
            }
            return InstallUtil("CustomAction.dll");
        }

        // A WmiInf.exe that, a second after it exits, counts the installer's handles on its standard input.
        static void WriteWmiInf()
        {
            // The script notes which pipe its standard input is, then leaves a background job
            // that, a second later, counts how many of the installer's descriptors still point at
            // that pipe and writes the count to held; the job's own streams go to /dev/null so it
            // holds none itself.
            string script = "#!/bin/sh\npipe=$(readlink /proc/self/fd/0)\n(sleep 1; ls -l /proc/$PPID/fd | grep -cF \"$pipe\" > '" + HelperFolder + "/held') </dev/null >/dev/null 2>&1 &\n";
            string name = @"\SELSALIO Software\SELSALIO Power Manager Suite\WmiInf.exe";
            // Path.Combine keeps the backslashed name as one file directly in HelperFolder, while
            // the second path turns it into nested folders.
            foreach (string path in new[] { Path.Combine(HelperFolder, name), HelperFolder + name.Replace('\\', '/') })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, script);
            }
            BatteryLifeManagerTests.Run("chmod", "-R +x " + HelperFolder);
        }

        [Fact]
        public void InstallOnNTWithPlainUSBMakesStartMenuFolderAndRemovesKey()
        {
            WriteWmiInf();
            // isNT 1 with supportiFFS and unifiedUSBcharge both 0 should take the plain USB
            // branch.
            string trace = Install(1, 1, 1, 0, 0);

            Assert.Contains("Run WmiInf.exe : OK", trace);
            // 0 means the installer kept no handle to the helper's input a second after the helper
            // exited.
            Assert.Equal("0", File.ReadAllText(Path.Combine(HelperFolder, "held")).Trim());
            Assert.Contains("isNT is 1", trace);
            Assert.Contains("supportiFFS != 1 && unifiedUSBcharge != 1", trace);
            Assert.True(Directory.Exists(StartMenuFolder));
            Assert.Null(Registry.Users.OpenSubKey(PowerManagerKey));
        }

        [Fact]
        public void InstallOffNTWithUnifiedUSBTakesFastAIOBranch()
        {
            // isNT 0 with unifiedUSBcharge 1 selects the other side of both checks.
            string trace = Install(1, 1, 0, 0, 1);

            Assert.Contains("isNT is NOT 1", trace);
            Assert.Contains("supportiFFS == 1 || unifiedUSBcharge == 1", trace);
        }

        [Fact]
        public void UninstallDeletesShortcutsAndFolderOnlyWhenEmpty()
        {
            Directory.CreateDirectory(StartMenuFolder);
            foreach (string name in ShortcutNames)
                File.WriteAllText(Path.Combine(StartMenuFolder, name), "");
            // Only the five shortcuts, so the emptied folder should go.
            InstallUtil("/u CustomAction.dll");
            Assert.False(Directory.Exists(StartMenuFolder));

            Directory.CreateDirectory(StartMenuFolder);
            // The extra file must survive and keep the folder.
            foreach (string name in ShortcutNames.Concat(new[] { "other.txt" }))
                File.WriteAllText(Path.Combine(StartMenuFolder, name), "");
            InstallUtil("/u CustomAction.dll");
            Assert.Equal(new[] { "other.txt" }, Directory.GetFiles(StartMenuFolder).Select(Path.GetFileName));
        }
    }
}
