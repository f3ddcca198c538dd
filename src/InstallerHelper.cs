/*
 * Runs the post-install stage of a driver package. It flattens OS-specific driver folders, puts
 * staged files into place, stops and replaces a daemon executable, installs the driver package and
 * sets folder permissions, with a small tip window as the parent of every dialog.
 * InstallThenCleanup drives the sequence, using Execute, CopyAll, IsWin10 and
 * AddSecurityControll2File along with helper classes that disable and re-enable the device. Its
 * finally block repeats leftover-file cleanup and device re-enabling on every exit. RunCommand,
 * SyncExecuteProcess and the wait helpers form a separate start-and-wait path. WriteExceptionEntry
 * is the shared logger, holding one lazily opened append stream in static state.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

namespace RENROVEL.InstallerHelper
{
    /// <summary>
    /// Static holder for installer steps; all state lives in the static fields near the end of the
    /// class, so it is shared by every caller in the process.
    /// </summary>
    static class InstallerHelper
    {
        /// <summary>
        /// Exited-event handler that signals setupOperationComplete, an AutoResetEvent created
        /// unsignaled, so one waiter on that event is released per signal.
        /// </summary>
        public static void setupExeExited(Object sender, EventArgs e)
        {
            setupOperationComplete.Set();
        }

        /// <summary>
        /// Runs an executable hidden and with its output redirected. It does nothing if the file is
        /// missing and returns no exit code or output to the caller.
        /// </summary>
        public static void Execute(string exePath, string args)
        {
            if (File.Exists(exePath))
            {
                Process pcs = new Process();
                // A space is put before the arguments, so passing "/stop" yields " /stop" as the
                // command line tail.
                ProcessStartInfo psi = new ProcessStartInfo(exePath, " " + args);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                pcs.StartInfo = psi;
                pcs.Start();
                // Waits at most five seconds for exit, but ReadToEnd below then blocks until the
                // child closes its output stream, so a slow child can still hold the caller past
                // five seconds.
                pcs.WaitForExit(5000);
                pcs.StandardOutput.ReadToEnd();
                pcs.Close();
            }
        }

        /// <summary>
        /// Queries WMI for every processor and returns true as soon as any one reports a 32-bit
        /// address width; with no rows returned it reports false.
        /// </summary>
        public static bool Is32bSystem
        {
            get
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select AddressWidth from Win32_Processor");
                foreach (ManagementObject info in searcher.Get())
                {
                    if (info["AddressWidth"].ToString() == "32")
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Product code kept as a constant; only the switch string built from it below is public.
        /// </summary>
        const string FirmDriveRuntimeCode = "{43BBC926-13D8-4BDF-8314-8B281D8E6C91}";
        /// <summary>
        /// Command-line text made of the switches "/qb /x" followed by the product code above.
        /// </summary>
        public const string uniFirmDriveRuntimeStr = "/qb /x " + FirmDriveRuntimeCode;

        /// <summary>
        /// Post-install sequence, run once after files are laid down. Every path is relative to the
        /// parent of the folder holding the running assembly. The targetDir parameter is not read;
        /// the location comes from the assembly path instead.
        /// </summary>
        public static void InstallThenCleanup(string targetDir)
        {
            // Set when a driver file could not be copied directly. In that case the device has
            // already been disabled and the copy deferred to reboot, so the later disable step is
            // skipped.
            bool isDelayReboot = false;
            TipWindow form = new TipWindow();
            form.TipText = "Installer is doing post-processing...";
            form.Show();
            // Nudges the tip window right by 20 pixels and down to 1.4 times its Y. For example, Y
            // of 200 becomes 280, so dialogs owned by it don't sit exactly on top of it.
            form.Location = new Point(form.Location.X + 20, (int)(form.Location.Y * 1.4));
            // Parent of the assembly's folder: an assembly in C:\App\Bin\x.exe gives C:\App, under
            // which Driver, Bin and Patch are expected.
            string currentRunningDir = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).Parent.FullName;

            // A running BELDEVIA process is only killed if the user answers Yes; answering No
            // continues the install with it still running.
            Process[] previousProcesses = InstallerUtility.GetProcessesByName("BELDEVIA");
            if (previousProcesses!= null&&previousProcesses.Length > 0)
            {
                if (DialogResult.Yes == MessageBox.Show(form, "BELDEVIA is currently running, that may cause installation failure of FirmDriveRuntime. Close BELDEVIA now?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                   InstallerUtility.KillProcesses(previousProcesses);
            }
      

            try
            {
                // Chooses which OS-specific driver set is promoted. Windows 8 and later take the
                // Win10 folders; older systems take the Win7 folders.
                if (!IsWin10())
                {
                    try
                    {
                        // Copies the Win7 contents up into the plain x86 and x64 driver folders,
                        // overwriting files there, and then removes all four OS subfolders. If any
                        // step throws, the remaining deletes are skipped, the message is shown and
                        // the install continues.
                        CopyAll(currentRunningDir + "\\Driver\\x86\\Win7\\", currentRunningDir + "\\Driver\\x86\\", true);
                        CopyAll(currentRunningDir + "\\Driver\\x64\\Win7\\", currentRunningDir + "\\Driver\\x64\\", true);
                        Directory.Delete(currentRunningDir + "\\Driver\\x86\\Win7\\", true);
                        Directory.Delete(currentRunningDir + "\\Driver\\x64\\Win7\\", true);
                        Directory.Delete(currentRunningDir + "\\Driver\\x86\\Win10\\", true);
                        Directory.Delete(currentRunningDir + "\\Driver\\x64\\Win10\\", true);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(form, e.Message);
                    }
                }
                else
                {
                    try
                    {
                        // Mirror of the branch above with the Win10 folders promoted; the same
                        // four subfolders are deleted afterwards.
                        CopyAll(currentRunningDir + "\\Driver\\x86\\Win10\\", currentRunningDir + "\\Driver\\x86\\", true);
                        CopyAll(currentRunningDir + "\\Driver\\x64\\Win10\\", currentRunningDir + "\\Driver\\x64\\", true);
                        Directory.Delete(currentRunningDir + "\\Driver\\x86\\Win7\\", true);
                        Directory.Delete(currentRunningDir + "\\Driver\\x64\\Win7\\", true);
                        Directory.Delete(currentRunningDir + "\\Driver\\x86\\Win10\\", true);
                        Directory.Delete(currentRunningDir + "\\Driver\\x64\\Win10\\", true);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(form, e.Message);
                    }
                }
                
                // Cleanup before copying: the old registry key is removed and leftovers whose
                // names match ".dll___" or ".sys___" under Bin and Driver are deleted. The same
                // deletes run again in the finally block.
                InstallerUtility.RemoveOldFirmDriveRegistryKey();
                InstallerUtility.DeleteFilesWithNameMatch(string.Format("{0}\\Bin", currentRunningDir), ".dll___", true);
                InstallerUtility.DeleteFilesWithNameMatch(string.Format("{0}\\Driver", currentRunningDir), ".dll___", true);
                InstallerUtility.DeleteFilesWithNameMatch(string.Format("{0}\\Driver", currentRunningDir), ".sys___", true);


                // FirmDriveDaemonFilePath is assigned in both architecture branches, so the
                // /install and /start calls near the end always get a non-empty path.
                string FirmDriveDaemonFilePath = string.Empty, sBasePathNew = string.Empty, sBasePathOld = string.Empty, sEXEOld = string.Empty;
                if (Environment.Is64BitOperatingSystem)
                {
                    // Applies the x64 KMDF update package through wusa silently and without
                    // restarting. It waits for wusa to finish so the framework is in place before
                    // driver files are copied.
                    Process.Start("wusa", "\"" + currentRunningDir + "\\Patch\\x64\\kmdf-1.11-Win-6.1-x64.msu\" /quiet /norestart").WaitForExit();
                    string sysfolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    // SystemX86 is the 32-bit system folder on a 64-bit OS; the x86 core DLL goes
                    // there and the x64 one goes to the native System folder.
                    string sysfolderI386 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                    try
                    {
                        // Copies both kernel drivers into drivers with overwrite. If either copy
                        // throws, the catch disables the device, marks the reboot-deferred path
                        // and schedules both copies through CopyFileWithDelayReboot instead.
                        File.Copy(currentRunningDir + "\\Driver\\x64\\FirmDrive.sys", sysfolder + "\\drivers\\FirmDrive.sys", true);
                        File.Copy(currentRunningDir + "\\Driver\\x64\\NORLAVIA.sys", sysfolder + "\\drivers\\NORLAVIA.sys", true);
                    }
                    catch
                    {
                        MessageBox.Show(form, "The installer will disable the FirmDrive device to install FirmDrive, please make sure your application used FirmDrive device  has been closed.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        DisableHardware.DisableDevice();
                        isDelayReboot = true;
                        InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x64\\FirmDrive.sys", sysfolder + "\\drivers\\FirmDrive.sys");
                        InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x64\\NORLAVIA.sys", sysfolder + "\\drivers\\NORLAVIA.sys");
                    }

                    // User-mode DLLs always go through the delay-reboot copy helper. The source
                    // "FirmDriveCore_.dll" lands as "FirmDriveCore.dll", dropping the staging
                    // underscore.
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Bin\\x86\\FirmDriveCore_.dll", sysfolderI386 + "\\FirmDriveCore.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Bin\\x64\\FirmDriveCore_.dll", sysfolder + "\\FirmDriveCore.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x64\\FirmDriveCls.dll", sysfolder + "\\FirmDriveCls.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x64\\FirmDriveCo.dll", sysfolder + "\\FirmDriveCo.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x64\\WdfCoinstaller01011.dll", sysfolder + "\\WdfCoinstaller01011.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x64\\winusbcoinstaller2.dll", sysfolder + "\\winusbcoinstaller2.dll");

                   
                    FirmDriveDaemonFilePath = currentRunningDir + "\\Bin\\x64\\FirmDriveDaemon.exe";
                    // Candidate paths for other daemon builds are derived by replacing "ZALBERIO"
                    // with "DalraNex". When the path contains no "ZALBERIO", Replace returns the
                    // same text.
                    sBasePathNew = FirmDriveDaemonFilePath.Replace("ZALBERIO", "DalraNex");
                    sEXEOld = currentRunningDir + "\\Bin\\x64\\FirmDriveUSBDaemon.exe";
                    sBasePathOld = sEXEOld.Replace("ZALBERIO", "DalraNex");

                    try
                    {
                        // Each daemon is stopped and given three seconds to exit before its file
                        // is deleted, so the executable is not removed while it is still running.
                        // The copy in the other architecture folder is deleted too.
                        if (File.Exists(FirmDriveDaemonFilePath))
                        {
                            Execute(FirmDriveDaemonFilePath, "/stop");
                            Thread.Sleep(3000);
                            File.Delete(FirmDriveDaemonFilePath);
                            if(File.Exists(currentRunningDir + "\\Bin\\x86\\FirmDriveDaemon.exe"))
                                File.Delete(currentRunningDir + "\\Bin\\x86\\FirmDriveDaemon.exe");
                        }
                        // The derived daemons are also sent /uninstall after /stop, each followed
                        // by a three-second pause, before their files and x86 twins are deleted.
                        if (File.Exists(sBasePathNew))
                        {
                            Execute(sBasePathNew, "/stop");
                            Thread.Sleep(3000);
                            Execute(sBasePathNew, "/uninstall");
                            Thread.Sleep(3000);
                            File.Delete(sBasePathNew);
                            if (File.Exists(sBasePathNew.Replace("x64", "x86")))
                                File.Delete(sBasePathNew.Replace("x64", "x86"));
                        }
                        if (File.Exists(sBasePathOld))
                        {
                            Execute(sBasePathOld, "/stop");
                            Thread.Sleep(3000);
                            Execute(sBasePathOld, "/uninstall");
                            Thread.Sleep(3000);
                            File.Delete(sBasePathOld);
                            if (File.Exists(sBasePathOld.Replace("x64", "x86")))
                                File.Delete(sBasePathOld.Replace("x64", "x86"));
                        }
                        // Staged files ending in "_" are moved onto their final names through the
                        // delay-reboot move helper, after the old daemons have been stopped and
                        // deleted.
                        InstallerUtility.MoveFileWithDelayReboot(currentRunningDir + "\\Bin\\x64\\FirmDriveDaemon_.exe", FirmDriveDaemonFilePath);
                        InstallerUtility.MoveFileWithDelayReboot(currentRunningDir + "\\Bin\\x86\\FirmDriveDaemon_.exe", currentRunningDir + "\\Bin\\x86\\FirmDriveDaemon.exe");
                        InstallerUtility.MoveFileWithDelayReboot(currentRunningDir + "\\Bin\\x64\\FirmDriveCore_.dll", currentRunningDir + "\\Bin\\x64\\FirmDriveCore.dll");
                        InstallerUtility.MoveFileWithDelayReboot(currentRunningDir + "\\Bin\\x86\\FirmDriveCore_.dll", currentRunningDir + "\\Bin\\x86\\FirmDriveCore.dll");
                    }
                    catch (Exception e2)
                    {
                        MessageBox.Show(form, e2.Message);
                    }
                }
                else
                {
                    // 32-bit branch: same order as the x64 branch, but with the x86 update package
                    // and the single System folder for every DLL.
                    Process.Start("wusa", "\"" + currentRunningDir + "\\Patch\\x86\\kmdf-1.11-Win-6.1-x86.msu\" /quiet /norestart").WaitForExit();
                    string sysfolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
                    try
                    {
                        File.Copy(currentRunningDir + "\\Driver\\x86\\FirmDrive.sys", sysfolder + "\\drivers\\FirmDrive.sys", true);
                        // NORLAVIA.sys is only copied on systems before Windows 8, here and in the
                        // deferred fallback in the catch.
                        if (!IsWin10())
                            File.Copy(currentRunningDir + "\\Driver\\x86\\NORLAVIA.sys", sysfolder + "\\drivers\\NORLAVIA.sys", true);

                    }
                    catch
                    {
                        MessageBox.Show(form, "The installer will disable the FirmDrive device to install FirmDrive, please make sure your application used FirmDrive device  has been closed.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        DisableHardware.DisableDevice();
                        isDelayReboot = true;
                        InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x86\\FirmDrive.sys", sysfolder + "\\drivers\\FirmDrive.sys");
                        if (!IsWin10())
                            InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x86\\NORLAVIA.sys", sysfolder + "\\drivers\\NORLAVIA.sys");
                    }
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Bin\\x86\\FirmDriveCore_.dll", sysfolder + "\\FirmDriveCore.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x86\\FirmDriveCls.dll", sysfolder + "\\FirmDriveCls.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x86\\FirmDriveCo.dll", sysfolder + "\\FirmDriveCo.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x86\\WdfCoinstaller01011.dll", sysfolder + "\\WdfCoinstaller01011.dll");
                    InstallerUtility.CopyFileWithDelayReboot(currentRunningDir + "\\Driver\\x86\\winusbcoinstaller2.dll", sysfolder + "\\winusbcoinstaller2.dll");

                   
                    FirmDriveDaemonFilePath = currentRunningDir + "\\Bin\\x86\\FirmDriveDaemon.exe";
                    sBasePathNew = FirmDriveDaemonFilePath.Replace("ZALBERIO", "DalraNex");
                    sEXEOld = currentRunningDir + "\\Bin\\x86\\FirmDriveUSBDaemon.exe";
                    sBasePathOld = sEXEOld.Replace("ZALBERIO", "DalraNex");

                    try
                    {
                        // Stops and deletes the x86 daemon. The x64 copy, if present, is deleted
                        // as well, so both folders are emptied before the staged files are moved
                        // in.
                        if (File.Exists(FirmDriveDaemonFilePath))
                        {
                            Execute(FirmDriveDaemonFilePath, "/stop");
                            Thread.Sleep(3000);
                            File.Delete(FirmDriveDaemonFilePath);
                            if (File.Exists(currentRunningDir + "\\Bin\\x64\\FirmDriveDaemon.exe"))
                                File.Delete(currentRunningDir + "\\Bin\\x64\\FirmDriveDaemon.exe");
                        }
                        if (File.Exists(sBasePathNew))
                        {
                            Execute(sBasePathNew, "/stop");
                            Thread.Sleep(3000);
                            Execute(sBasePathNew, "/uninstall");
                            Thread.Sleep(3000);
                            File.Delete(sBasePathNew);
                            // Mirror of the x64 branch, with the sibling path found by replacing
                            // "x86" with "x64".
                            if (File.Exists(sBasePathNew.Replace("x86", "x64")))
                                File.Delete(sBasePathNew.Replace("x86", "x64"));
                        }
                        if (File.Exists(sBasePathOld))
                        {
                            Execute(sBasePathOld, "/stop");
                            Thread.Sleep(3000);
                            Execute(sBasePathOld, "/uninstall");
                            Thread.Sleep(3000);
                            File.Delete(sBasePathOld);
                            if (File.Exists(sBasePathOld.Replace("x86", "x64")))
                                File.Delete(sBasePathOld.Replace("x86", "x64"));
                        }
                        InstallerUtility.MoveFileWithDelayReboot(currentRunningDir + "\\Bin\\x86\\FirmDriveDaemon_.exe", FirmDriveDaemonFilePath);
                        InstallerUtility.MoveFileWithDelayReboot(currentRunningDir + "\\Bin\\x64\\FirmDriveDaemon_.exe", currentRunningDir + "\\Bin\\x64\\FirmDriveDaemon.exe");
                        InstallerUtility.MoveFileWithDelayReboot(currentRunningDir + "\\Bin\\x64\\FirmDriveCore_.dll", currentRunningDir + "\\Bin\\x64\\FirmDriveCore.dll");
                        InstallerUtility.MoveFileWithDelayReboot(currentRunningDir + "\\Bin\\x86\\FirmDriveCore_.dll", currentRunningDir + "\\Bin\\x86\\FirmDriveCore.dll");
                    }
                    catch (Exception e2)
                    {
                        MessageBox.Show(form, e2.Message);
                    }
                }

                // When the direct copy succeeded, the device is disabled only now, just before the
                // driver package is reinstalled. The warning appears afterwards and only if
                // DisableDevice recorded any device in _deviceList.
                if (!isDelayReboot)
                {
                    DisableHardware.DisableDevice();
                    if (DisableHardware._deviceList.Count > 0)
                        MessageBox.Show(form, "The installer will disable the FirmDrive device to install FirmDrive, please make sure your application used FirmDrive device  has been closed.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // The old INF package is removed before dpinst installs the one from the flattened
                // driver folder.
                InstallerClass.UnInstallINF();


                Process process = new Process();
                if (Environment.Is64BitOperatingSystem)
                {
                    process.StartInfo.FileName = currentRunningDir + "\\Driver\\x64\\dpinst64.exe";
                    // Runs DPInst for the architecture matching the OS against the flattened
                    // Driver\x64 or Driver\x86 folder. /SW suppresses its wizard and /LM selects
                    // legacy mode.
                    process.StartInfo.Arguments = " /PATH \"" + currentRunningDir + "\\Driver\\x64\"" + " /SW /LM";
                }
                else
                {
                    process.StartInfo.FileName = currentRunningDir + "\\Driver\\x86\\dpinst.exe";
                    process.StartInfo.Arguments = " /PATH \"" + currentRunningDir + "\\Driver\\x86\"" + " /SW /LM";
                }
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = true;
                process.Start();
                // Waits for the driver install without a timeout; the Patch folder is deleted only
                // after this, since the update packages were already applied.
                process.WaitForExit();
                Directory.Delete(currentRunningDir + "\\Patch", true);

                // Sets HiberbootEnabled to 0 through reg.exe, which turns off Windows fast
                // startup.
                Process.Start("REG", " ADD \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power\" /V HiberbootEnabled /T REG_dWORD /D 0 /F").WaitForExit();

                // The shared data folder under CommonApplicationData is created if missing and
                // then given an Everyone Modify rule. The rule inherits to files and subfolders,
                // so non-admin processes can write there.
                string fdmFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\FirmDrive\\FDM";
                if (!Directory.Exists(fdmFolder))
                    Directory.CreateDirectory(fdmFolder);
                if (Directory.Exists(fdmFolder))
                {
                    DirectorySecurity dirSecurity = Directory.GetAccessControl(fdmFolder);
                    SecurityIdentifier everyoneID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(everyoneID, FileSystemRights.Modify, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    Directory.SetAccessControl(fdmFolder, dirSecurity);
                }
                string fdmDatabase = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\FirmDrive\\FDM\\FDM.db";
                // The database file, if it already exists, gets explicit Modify rules for Everyone
                // and Users as well.
                if (File.Exists(fdmDatabase))
                {
                    AddSecurityControll2File(fdmDatabase);
                }
                // The daemon is installed first and started 200 ms later from the path chosen for
                // this OS architecture.
                Execute(FirmDriveDaemonFilePath, "/install");
                Thread.Sleep(200);
                Execute(FirmDriveDaemonFilePath, "/start");
                //restart on driver
                Thread.Sleep(1500);
                // The device is re-enabled twice, with 1.5-second pauses: first through
                // DisableHardware, then every disabled device of its class GUID. Failures in
                // either are swallowed so the completion dialog still appears.
                try
                {
                    DisableHardware.EnableDevice();
                }
                catch { }
                Thread.Sleep(1500);
                try
                {
                    DeviceEnabler.EnableAllDisabledDevices(DisableHardware.FirmDriveClassGuid);
                }
                catch { }
                if (DialogResult.Yes == MessageBox.Show(form, "The installation has been successfully completed. We suggest to reboot now.\r\nClick \"Yes\" to reboot now, and \"No\" for later.", "Installation is completed", MessageBoxButtons.YesNo, MessageBoxIcon.Information))
                {
                    // A Yes answer restarts immediately, with no delay, through shutdown -r -t 0.
                    Process.Start("shutdown", "-r -t 0");
                }
                form.Close();
                // Returning from inside try still runs the finally block, so the cleanup and
                // re-enable steps run a second time on success.
                return;
            }
            catch (Exception exp)
            {
                // Any exception not caught inside the steps ends the sequence here. It is logged
                // to the temp-folder file and shown to the user; the tip window is not closed on
                // this path.
                WriteExceptionEntry(exp.Message);
                MessageBox.Show(form, string.Format("Error message during installation:{0}", exp.Message));
            }
            finally
            {
                // Runs on every exit. It deletes the staging leftovers again and re-enables the
                // device, each step in its own empty catch so one failure doesn't skip the rest.
                try
                {
                    InstallerUtility.DeleteFilesWithNameMatch(string.Format("{0}\\Bin", currentRunningDir), ".dll___", true);
                    InstallerUtility.DeleteFilesWithNameMatch(string.Format("{0}\\Driver", currentRunningDir), ".dll___", true);
                    InstallerUtility.DeleteFilesWithNameMatch(string.Format("{0}\\Driver", currentRunningDir), ".sys___", true);
                }
                catch { }
                try
                {
                    DisableHardware.EnableDevice();
                }
                catch { }
                Thread.Sleep(1500);
                try
                {
                    DeviceEnabler.EnableAllDisabledDevices(DisableHardware.FirmDriveClassGuid);
                }
                catch { }
            }
        }

        /// <summary>
        /// True for Windows 8 and later: major 6 with minor 2 or more, or major 10. For example,
        /// 6.1 gives false and 6.3 gives true.
        /// </summary>
        public static bool IsWin10()
        {
            if ((Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2) || Environment.OSVersion.Version.Major == 10) //win8 win10
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Recursively copies a folder tree, so Win7\a.sys goes to x86\a.sys and Win7\sub\b.inf to
        /// x86\sub\b.inf. A failure to create the target is ignored here, but the file copy that
        /// follows then throws to the caller.
        /// </summary>
        private static void CopyAll(string sourceDir, string targetDir, bool overWrite)
        {
            try
            {
                Directory.CreateDirectory(targetDir);
            }
            catch
            {
            }
            //复制文件
            foreach (string f in Directory.GetFiles(sourceDir))
                File.Copy(f, Path.Combine(targetDir, Path.GetFileName(f)), overWrite);

            //复制子目录   
            foreach (string d in Directory.GetDirectories(sourceDir))
                CopyAll(d, Path.Combine(targetDir, Path.GetFileName(d)), overWrite);
        }
        /// <summary>
        /// Adds Allow Modify rules for Everyone and the built-in Users group to one file, on top of
        /// its existing rules, and writes the updated ACL back.
        /// </summary>
        private static void AddSecurityControll2File(string filePath)
        {
            FileInfo fInfo = new FileInfo(filePath);
            FileSecurity fSecurity = fInfo.GetAccessControl();
            fSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Modify, AccessControlType.Allow));
            fSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify, AccessControlType.Allow));
            fInfo.SetAccessControl(fSecurity);
        }
       
        /// <summary>
        /// Starts a command without arguments, delegating to the two-argument overload.
        /// </summary>
        public static Process RunCommand(string command)
        {
            return RunCommand(command, null);
        }
        /// <summary>
        /// Starts a process and returns it. It returns null instead of throwing for the four caught
        /// exception types, each of which is logged with the command line. Other exceptions
        /// propagate.
        /// </summary>
        public static Process RunCommand(string command, string arguments)
        {
            Process p = null;
            try
            {
                // Null or empty arguments use the single-argument Process.Start, so an empty
                // string is never passed as arguments.
                if (string.IsNullOrEmpty(arguments))
                    p = Process.Start(command);
                else
                    p = Process.Start(command, arguments);

            }
            catch (ObjectDisposedException exp)
            {
                InstallerHelper.WriteExceptionEntry(command + " " + (arguments ?? "") + "  " + exp.Message);
            }
            catch (System.ArgumentException exr)
            {
                InstallerHelper.WriteExceptionEntry(command + " " + (arguments ?? "") + "  " + exr.Message);
            }
            catch (System.IO.FileNotFoundException exf)
            {
                InstallerHelper.WriteExceptionEntry(command + " " + (arguments ?? "") + "  " + exf.Message);
            }
            catch (System.ComponentModel.Win32Exception exw)
            {
                InstallerHelper.WriteExceptionEntry(command + " " + (arguments ?? "") + "  " + exw.Message);
            }

            return p;
        }
        /// <summary>
        /// Waits for exit without any timeout, polling every 50 ms and refreshing the given form
        /// between polls so it keeps repainting. It never kills the process; with a null form it
        /// just waits.
        /// </summary>
        public static void WaitForExitAndKillWhenNoResponding(Process p, Form f)
        {
            while (!p.WaitForExit(50))
            {
                if (f != null)
                    f.Refresh();
                continue;
            }
        }
        public static void WaitForExitAndKillWhenNoResponding(Process p)
        {
            WaitForExitAndKillWhenNoResponding(p, null);
        }
        /// <summary>
        /// Runs a command and blocks until it exits. It returns at once when RunCommand gave null,
        /// because the start failed and was logged.
        /// </summary>
        public static void SyncExecuteProcess(string command, string arguments, Form f)
        {
            Process p = RunCommand(command, arguments);
            if (p == null)
                return;
            InstallerHelper.WaitForExitAndKillWhenNoResponding(p, f);
            p.Close();
        }
        public static void SyncExecuteProcess(string command, string arguments)
        {
            InstallerHelper.SyncExecuteProcess(command, arguments, null);
        }

        public static void SyncExecuteProcess(string command)
        {
            InstallerHelper.SyncExecuteProcess(command, null);
        }

        /// <summary>
        /// Shared event signalled by setupExeExited.
        /// </summary>
        static AutoResetEvent setupOperationComplete = new AutoResetEvent(false);
        /// <summary>
        /// Log writer opened on first use by WriteExceptionEntry and kept open for the rest of the
        /// process.
        /// </summary>
        static StreamWriter logFileStreamWriter = null;
        /// <summary>
        /// File name fixed once, when the type is initialized, using yyyyMMdd, so one process keeps
        /// writing to the same day's file even after midnight.
        /// </summary>
        static String logFileName = string.Format("\\MsiInstallerHelperLog({0:yyyyMMdd}).txt", DateTime.Now);
        /// <summary>
        /// Logs a message with a timestamp and the caller's file, line and method to the console
        /// and to an append file in the TMP folder.
        /// </summary>
        public static void WriteExceptionEntry(string message)
        {
            if (null == logFileStreamWriter)
                try
                {
                    // If opening the file fails, the writer stays null and the message goes to the
                    // console only; the open is tried again on the next call.
                    logFileStreamWriter = new StreamWriter(new FileStream(Environment.GetEnvironmentVariable("TMP") + logFileName, FileMode.Append));
                }
                catch (System.Exception exf)
                {
                    Console.WriteLine(exf);
                }
            // Frame 1 is the caller of this method. Its file name and line number come back empty
            // or zero when no debug symbols are available.
            StackFrame sfTrace = new StackFrame(1, true);
            string newMessageEx = "" + DateTime.Now.ToLocalTime().ToString() + ":  " + message +
                                "  {" + sfTrace.GetFileName() + ":Line " + sfTrace.GetFileLineNumber() +
                                ": [" + sfTrace.GetMethod() + "]}";

            Console.WriteLine(newMessageEx);
            if (null != logFileStreamWriter)
            {
                logFileStreamWriter.WriteLine(newMessageEx);
                // Keeps the position at the end before flushing, so each entry is written out
                // right away and appended after earlier ones.
                logFileStreamWriter.BaseStream.Seek(0, SeekOrigin.End);
                logFileStreamWriter.Flush();
            }
        }

        static void msiInstallProcess_Exited(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Reads NtfsDisable8dot3NameCreation under the FileSystem key, opened writable. It returns
        /// 1 when one of the three caught exceptions occurs. If the value is absent,
        /// Convert.ToInt32 of null yields 0.
        /// </summary>
        private static int GetRegistryNtfsDisableValue()
        {
            int ntfs_disable = 1;
            try
            {
                ntfs_disable = Convert.ToInt32(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem", true).GetValue("NtfsDisable8dot3NameCreation"));
            }
            catch (System.Security.SecurityException exp)
            {
                InstallerHelper.WriteExceptionEntry(exp.Message);
            }
            catch (System.ArgumentException expa)
            {
                InstallerHelper.WriteExceptionEntry(expa.Message);
            }
            catch (ObjectDisposedException expo)
            {
                InstallerHelper.WriteExceptionEntry(expo.Message);
            }

            return ntfs_disable;
        }
    }
}
