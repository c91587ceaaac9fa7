/*
 * Hooks the .NET installer lifecycle to set up and tear down the product's Start Menu shortcuts
 * and helper processes. During commit, the base class raises OnCommitting and then OnCommitted.
 * OnCommitting runs WmiInf.exe to completion, starts PowerManager.exe without waiting, and pauses
 * for 10 seconds. OnCommitted waits 3 more seconds and reads capability flags from the .DEFAULT
 * user hive. It picks shortcut names by UI culture and target executables by those flags, then
 * creates the shortcuts through CreateShortcut, deletes the registry key and marks the install
 * folder read-only. OnBeforeUninstall deletes every shortcut name that commit could have produced.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;
using System.Threading;
using IWshRuntimeLibrary;

namespace CustomAction
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find this class and instantiate it when the
    /// assembly runs as a custom action.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class CustomAction : System.Configuration.Install.Installer
    {
        #region Overrides
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
        }

        /// <summary>
        /// Uses late-bound COM through the WScript.Shell ProgID. A missing ProgID or a failed Save
        /// throws, and OnCommitted's outer catch swallows the exception.
        /// </summary>
        public void CreateShortcut(string linkfilepath,
                                         string targetfilepath,
                                         string lnkDescription)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            // Call a member method that initializes an instance of the type.
            IWshRuntimeLibrary.WshShell shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(t);
            // The shell returns an untyped object, which is cast to IWshShortcut because the path
            // ends in .lnk. Nothing is written to disk until Save.
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(linkfilepath);

            shortcut.TargetPath = targetfilepath;
            shortcut.Description = lnkDescription;
            // Save writes the .lnk file, replacing any existing one, and fails if the parent
            // folder does not exist.
            shortcut.Save();
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
        }

        protected override void OnAfterRollback(IDictionary savedState)
        {
            base.OnAfterRollback(savedState);
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
        }

        protected override void OnBeforeRollback(IDictionary savedState)
        {
            base.OnBeforeRollback(savedState);
        }

        /// <summary>
        /// Deletes both the Korean and the English names. The names used at commit depended on the
        /// UI culture at that time, which may differ now.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            string Path_BatteryLifeSetting = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\배터리 충전 수준 설정.lnk";
            string Path_USBChargerSetting = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\USB 휴면 충전 설정.lnk";
            string Path_USBChargerFastSetting = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\USB 급속 휴면 충전 설정.lnk";
            string Path_BatteryLifeSetting_EN = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\Battery Life Manager.lnk";
            string Path_USBChargerSetting_EN = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\USB Always-On Charging Manager.lnk";

            // File.Delete does not throw for a missing file. Other errors are swallowed one at a
            // time so the remaining deletions still run.
            try { File.Delete(Path_BatteryLifeSetting); } catch { }
            try { File.Delete(Path_USBChargerSetting); } catch { }
            try { File.Delete(Path_USBChargerFastSetting); } catch { }
            try { File.Delete(Path_BatteryLifeSetting_EN); } catch { }
            try { File.Delete(Path_USBChargerSetting_EN); } catch { }
            // Directory.Delete without the recursive flag removes the folder only if it is empty.
            // The parent folder is left in place.
            try { Directory.Delete(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite"); } catch { }
            
            base.OnBeforeUninstall(savedState);
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            try
            {
                // OnCommitting has already slept 10 seconds, so these reads start at least 13
                // seconds after WmiInf.exe exited and PowerManager.exe was started.
                Trace.Write("OnCommitted: + 3 seconds");
                Thread.Sleep(3000);
                Trace.Write("OnCommitted: + 3 done ");

                // These defaults apply when no reads succeed. Traced through the branches below,
                // the defaults create both shortcuts, take the isNT branch, and point the USB
                // shortcut at USBchargerFast.exe because unified is 1.
                Int32 rtnSUPPORT_BAT = 1;
                Int32 rtnSUPPORT_USB = 1;
                Int32 isntOS = 1;
                Int32 supportiFFS = 0;
                Int32 unified = 1;
                // Registry.GetValue expects a full key name that starts with the hive.
                string registryPath = @"HKEY_USERS\.DEFAULT\Software\GALRALIO\PowerManager";
                RegistryKey Registry_SettingHive = Registry.CurrentUser.OpenSubKey(registryPath, true);
                try
                {
                    // A missing value yields the -1 default. A missing key yields null and the
                    // cast throws, as does a non-DWORD value. Because the reads run in order, a
                    // throw keeps the values read so far and leaves the rest at their defaults.
                    rtnSUPPORT_BAT = (Int32)Registry.GetValue(registryPath, "SupportBat", -1);
                    rtnSUPPORT_USB = (Int32)Registry.GetValue(registryPath, "SupportUSB", -1);
                    isntOS = (Int32)Registry.GetValue(registryPath, "isNT", -1);
                    supportiFFS = (Int32)Registry.GetValue(registryPath, "supportiFFS", -1);
                    unified = (Int32)Registry.GetValue(registryPath, "unifiedUSBcharge", -1);
                    Trace.Write("-_-_-_-_-_-_-_-_-_-_-_-_-_-");
                    Trace.Write(rtnSUPPORT_BAT.ToString());
                    Trace.Write(rtnSUPPORT_USB.ToString());
                    Trace.Write(isntOS.ToString());
                    Trace.Write(supportiFFS.ToString());
                    Trace.Write(unified.ToString());
                    Trace.Write("-_-_-_-_-_-_-_-_-_-_-_-_-_-");
                 }
                catch { }

                //Create shortcut
                string curUICulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
                // The folder is created first because Save in CreateShortcut fails without it.
                // CreateDirectory does nothing if the folder already exists.
                try { Directory.CreateDirectory(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite"); } catch { }

                string BatteryLifeShellPath;
                string USBChargerShellPath;
                // Only an exact "ko-KR" name gets the Korean shortcut names. Every other culture
                // gets the English names, which have a single USB name whatever the flags.
                if (curUICulture == "ko-KR")
                {
                    BatteryLifeShellPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\배터리 충전 수준 설정.lnk";

                    // The Korean USB shortcut name follows the same supportiFFS/unified test that
                    // picks the fast executable below.
                    if (supportiFFS == 1 || unified == 1)
                    {
                        Trace.Write("supportiFFS == 1 || unifiedUSBcharge == 1");
                        USBChargerShellPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\USB 급속 휴면 충전 설정.lnk";
                    }
                    else
                    {
                        Trace.Write("supportiFFS != 1 && unifiedUSBcharge != 1");
                        USBChargerShellPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\USB 휴면 충전 설정.lnk";
                    }
                }
                else
                {
                    BatteryLifeShellPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\Battery Life Manager.lnk";
                    USBChargerShellPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software\SELSALIO Power Manager Suite\USB Always-On Charging Manager.lnk";
                }

                // The battery target is the same on every branch; only the USB target varies.
                string BatteryLifeTargetPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software\SELSALIO Power Manager Suite\BatteryLifeManager.exe";
                string USBChargerTargetPath;
                // For example, isNT=0 with supportiFFS=0 and unified=0 selects USBchargerAIO.exe.
                // The battery shortcut is created only inside this isNT==1 branch, so isNT=0 never
                // gets one, even with SupportBat=1.
                if (isntOS == 1)
                {
                    Trace.Write("isNT is 1");
                    if (supportiFFS == 1 || unified == 1)
                    {
                        Trace.Write("supportiFFS == 1 || unifiedUSBcharge == 1");
                        USBChargerTargetPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software\SELSALIO Power Manager Suite\USBchargerFast.exe";
                    }
                    else
                    {
                        Trace.Write("supportiFFS != 1 && unifiedUSBcharge != 1");
                        USBChargerTargetPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software\SELSALIO Power Manager Suite\USBcharger.exe";
                    }


                    if (rtnSUPPORT_BAT == 1)
                    {
                        // The description uses the shell's indirect-string form "@file,-id", which
                        // loads resource string 104 from PowerManager.exe.
                        CreateShortcut(BatteryLifeShellPath, BatteryLifeTargetPath, @"@%ProgramFiles%\SELSALIO Software\SELSALIO Power Manager Suite\PowerManager.exe,-104");
                    }
                }
                else
                {
                    Trace.Write("isNT is NOT 1");
                    Trace.Write(isntOS.ToString());
                    if (supportiFFS == 1 || unified == 1)
                    {
                        Trace.Write("supportiFFS == 1 || unifiedUSBcharge == 1");
                        USBChargerTargetPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software\SELSALIO Power Manager Suite\USBchargerFastAIO.exe";
                    }
                    else
                    {
                        Trace.Write("supportiFFS != 1 && unifiedUSBcharge != 1");
                        USBChargerTargetPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software\SELSALIO Power Manager Suite\USBchargerAIO.exe";
                    }
                }
                // Runs on both isNT branches. Any SupportUSB value other than 1, including the -1
                // for a missing value, skips the USB shortcut. An exception from the battery
                // shortcut above also skips this one, because both share the outer try.
                if (rtnSUPPORT_USB == 1)
                {
                    CreateShortcut(USBChargerShellPath, USBChargerTargetPath, @"@%ProgramFiles%\SELSALIO Software\SELSALIO Power Manager Suite\PowerManager.exe,-105");
                }
            }
            catch { }
            // Sits in its own try, so the key is removed even when reading or shortcut creation
            // failed.
            try
            {
                Registry.Users.DeleteSubKeyTree(@".DEFAULT\Software\GALRALIO\PowerManager");
            }
            catch { }

            string attribPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software\SELSALIO Power Manager Suite";
            ProcessStartInfo psi = new ProcessStartInfo();
            // Runs cmd.exe from the system folder, so no PATH lookup is involved.
            psi.FileName = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\cmd.exe");
            // /s and /d apply the read-only attribute to every file and subfolder under the
            // install folder.
            psi.Arguments = @"/c attrib +r """ + attribPath + @""" /d /s";
            // Commit does not wait for attrib. Process.Start can return null, hence the
            // null-conditional Dispose, which releases only the handle.
            try { Process.Start(psi)?.Dispose(); } catch { }

            base.OnCommitted(savedState);
        }
        /// <summary>
        /// Runs before OnCommitted, so the helpers start before the shortcut logic runs.
        /// </summary>
        protected override void OnCommitting(IDictionary savedState)
        {
            Trace.Write("OnCommitting");
            ProcessStartInfo psWmiInf = new ProcessStartInfo();
            psWmiInf.FileName = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software\SELSALIO Power Manager Suite\WmiInf.exe");
            psWmiInf.CreateNoWindow = true;
            psWmiInf.RedirectStandardError = true;
            psWmiInf.RedirectStandardInput = true;
            psWmiInf.RedirectStandardOutput = true;
            // UseShellExecute must be false for the stream redirection set above to be allowed.
            psWmiInf.UseShellExecute = false;

            Process procWmiInf;
            try
            {
                // Blocks until WmiInf.exe exits. The exit code is not checked, so "OK" means it
                // started and finished, not that it succeeded.
                procWmiInf = Process.Start(psWmiInf);
                procWmiInf.WaitForExit();
                procWmiInf.Dispose();
                Trace.Write("OnCommitting: Run WmiInf.exe : OK");
            }
            catch
            {
                // A missing executable or start failure is only traced, and commit continues.
                Trace.Write("OnCommitting: Run WmiInf.exe : Failed");
            }

            ProcessStartInfo psLaunchPowerManagerExe = new ProcessStartInfo();
            psLaunchPowerManagerExe.FileName = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software\SELSALIO Power Manager Suite\PowerManager.exe");
            psLaunchPowerManagerExe.CreateNoWindow = true;
            psLaunchPowerManagerExe.RedirectStandardError = true;
            psLaunchPowerManagerExe.RedirectStandardInput = true;
            psLaunchPowerManagerExe.RedirectStandardOutput = true;
            psLaunchPowerManagerExe.UseShellExecute = false;
            try
            {
                // PowerManager.exe is not waited on; the installer goes on while it runs.
                Process.Start(psLaunchPowerManagerExe);
                Trace.Write("OnCommitting: Run PowerManager.exe : OK");
            }
            catch 
            {
                Trace.Write("OnCommitting: Run PowerManager.exe : Failed");
            }

            Trace.Write("OnCommitting: + 10 seconds");
            // Holds the commit for 10 seconds after the launches before the base raises
            // OnCommitted.
            Thread.Sleep(10000);
            Trace.Write("OnCommitting: + 10 done");

            base.OnCommitting(savedState);
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
        }
        #endregion
    }
}
