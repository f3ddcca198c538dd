/*
 * Runs InstallerClass.Install on a freshly laid-out product folder and a prepared machine state,
 * and a timer answers every modal box Yes. Afterwards it checks which driver set was copied up and
 * that the leftovers, the Patch folder and the old registry key are gone. It also checks the
 * daemon and core replacement, the commands issued with whole paths, the removal of FirmDrive's
 * oem inf, and device states during and after the step. Finally it checks that a
 * PlatformNotSupportedException was logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RENROVEL.InstallerHelper.Tests
{
    public class PostInstallStepTest
    {
        // InstallThenCleanup works on the parent of the folder that holds the helper.
        static readonly string Product = Directory.GetParent(Path.GetDirectoryName(typeof(InstallerClass).Assembly.Location)).FullName;
        /// <summary>
        /// Root-folder files that the finally block deletes after each run.
        /// </summary>
        static readonly string[] SystemFiles = { "/FirmDriveCore.dll", "/FirmDriveCls.dll", "/FirmDriveCo.dll", "/WdfCoinstaller01011.dll", "/winusbcoinstaller2.dll" };
        /// <summary>
        /// A class besides FirmDrive, whose disabled device must stay disabled.
        /// </summary>
        const string OtherClass = "{4d36e972-e325-11ce-bfc1-08002be10318}";

        static string P(string relative)
        {
            return Path.Combine(Product, relative);
        }

        /// <summary>
        /// Deletes Bin, Driver and Patch first, so files from an earlier run can't satisfy the
        /// asserts.
        /// </summary>
        static void LayOutProduct()
        {
            foreach (string folder in new[] { "Bin", "Driver", "Patch" })
                if (Directory.Exists(P(folder)))
                    Directory.Delete(P(folder), true);
            foreach (string arch in new[] { "x64", "x86" })
            {
                foreach (string set in new[] { "Win7", "Win10" })
                    foreach (string file in new[] { "FirmDrive.sys", "NORLAVIA.sys", "FirmDriveCls.dll", "FirmDriveCo.dll", "WdfCoinstaller01011.dll", "winusbcoinstaller2.dll" })
                    {
                        Directory.CreateDirectory(P("Driver/" + arch + "/" + set));
                        // Each driver file holds its set's name, so the content later shows which
                        // set was copied; for example, Driver/x64/Win10/FirmDrive.sys holds
                        // "Win10".
                        File.WriteAllText(P("Driver/" + arch + "/" + set + "/" + file), set);
                    }
                Directory.CreateDirectory(P("Patch/" + arch));
                File.WriteAllText(P("Patch/" + arch + "/kmdf-1.11-Win-6.1-" + arch + ".msu"), "msu");
                // The old and new daemons differ only in their last line, which the asserts read.
                Machine.StandIn(P("Bin/" + arch + "/FirmDriveDaemon.exe"), "old daemon");
                Machine.StandIn(P("Bin/" + arch + "/FirmDriveDaemon_.exe"), "new daemon");
                File.WriteAllText(P("Bin/" + arch + "/FirmDriveCore_.dll"), "new core");
            }
            Machine.StandIn(P("Driver/x64/dpinst64.exe"), "dpinst64");
            Machine.StandIn(P("Driver/x86/dpinst.exe"), "dpinst");
            // Leftovers with the ___ suffix, which the step must delete.
            File.WriteAllText(P("Bin/x64/FirmDriveCore.dll___"), "leftover");
            File.WriteAllText(P("Driver/x86/FirmDrive.sys___"), "leftover");
        }

        [Fact]
        public void InstallRunsThePostInstallStepUpToTheAclGrant()
        {
            LayOutProduct();
            // USB\A is enabled, USB\B is already disabled, and PCI\C, of the other class, is
            // disabled.
            File.WriteAllText(Machine.Devices, Machine.FirmDriveClass + " USB\\A enabled\n" + Machine.FirmDriveClass + " USB\\B disabled\n" + OtherClass + " PCI\\C disabled\n");
            // Only oem1.inf names FirmDrive; its .pnf must go with it while oem2.inf stays.
            File.WriteAllText(Path.Combine(Machine.Windir, "inf/oem1.inf"), "[Version]\nProvider=FirmDrive\n");
            File.WriteAllText(Path.Combine(Machine.Windir, "inf/oem1.pnf"), "pnf");
            File.WriteAllText(Path.Combine(Machine.Windir, "inf/oem2.inf"), "[Version]\nProvider=Other\n");
            // The subkey makes the old key a tree that must be deleted whole.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DalraNex\FirmDrive\Paths").Close();
            string beldeviaPath = Path.Combine(Machine.Scratch, "BELDEVIA");
            File.Copy("/bin/sleep", beldeviaPath, true);
            // A copy of sleep named BELDEVIA, running for 600 seconds, gives the step a process to
            // find and kill.
            Process beldevia = Process.Start(beldeviaPath, "600");

            // Each message box is answered Yes; the device file is read while it is up.
            List<string> boxTitles = new List<string>();
            string devicesDuringStep = null;
            // A Windows Forms timer ticks through the message loop, which a modal box keeps
            // running, so it can answer boxes while Install waits on them.
            Timer answer = new Timer { Interval = 200 };
            answer.Tick += delegate
            {
                // ToList copies the open forms first, since answering a box closes it and changes
                // the collection.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.DialogResult == DialogResult.None).ToList())
                {
                    boxTitles.Add(box.Text);
                    // Each answer overwrites this, so the device file as read at the last box is
                    // what is kept.
                    devicesDuringStep = File.ReadAllText(Machine.Devices);
                    box.DialogResult = DialogResult.Yes;
                }
            };
            answer.Start();
            try
            {
                InstallerClass installer = new InstallerClass();
                installer.Context = new InstallContext(null, new[] { "/targetdir=" + Product + "\\" });
                installer.Install(new Hashtable());
            }
            finally
            {
                // Runs even if Install throws, removing what the step put outside the product
                // folder and stopping BELDEVIA if it still runs.
                answer.Stop();
                foreach (string file in SystemFiles)
                    File.Delete(file);
                if (Directory.Exists("/usr/share/FirmDrive"))
                    Directory.Delete("/usr/share/FirmDrive", true);
                if (!beldevia.HasExited)
                    beldevia.Kill();
            }

            // BELDEVIA's warning, the warning before the device is disabled, then the ACL grant's error.
            Assert.Equal(new[] { "Warning", "Warning", "" }, boxTitles);
            Assert.True(beldevia.WaitForExit(1000));
            // The expected set follows the same IsWin10 check.
            string set = InstallerHelper.IsWin10() ? "Win10" : "Win7";
            Assert.Equal(set, File.ReadAllText(P("Driver/x64/FirmDrive.sys")));
            Assert.Equal(set, File.ReadAllText(P("Driver/x86/winusbcoinstaller2.dll")));
            // The Win7 and Win10 subfolders are gone once a set is copied up.
            Assert.Empty(Directory.GetDirectories(P("Driver/x64")).Concat(Directory.GetDirectories(P("Driver/x86"))));
            Assert.False(File.Exists(P("Bin/x64/FirmDriveCore.dll___")) || File.Exists(P("Driver/x86/FirmDrive.sys___")));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DalraNex\FirmDrive"));
            foreach (string arch in new[] { "x64", "x86" })
            {
                Assert.EndsWith("# new daemon\n", File.ReadAllText(P("Bin/" + arch + "/FirmDriveDaemon.exe")));
                Assert.Equal("new core", File.ReadAllText(P("Bin/" + arch + "/FirmDriveCore.dll")));
                // The underscore-named files were moved onto the names without it, not copied.
                Assert.False(File.Exists(P("Bin/" + arch + "/FirmDriveDaemon_.exe")) || File.Exists(P("Bin/" + arch + "/FirmDriveCore_.dll")));
            }
            Assert.False(Directory.Exists(P("Patch")));

            // The stand-ins log each argument after a |: the paths in the product folder, whose name has a space, come whole.
            string[] calls = File.ReadAllLines(Machine.StandInLog);
            Assert.Contains(calls, c => c.StartsWith(P("Bin/x64/FirmDriveDaemon.exe") + "|/stop"));
            // EndsWith leaves open which folder wusa is run from.
            Assert.Contains(calls, c => c.EndsWith("/wusa|" + Product + "\\Patch\\x64\\kmdf-1.11-Win-6.1-x64.msu|/quiet|/norestart"));
            Assert.Contains(calls, c => c.StartsWith(P("Driver/x64/dpinst64.exe") + "|/PATH|" + Product + "\\Driver\\x64|/SW|/LM"));
            // The HiberbootEnabled value is set to 0 through REG ADD under HKLM.
            Assert.Contains(calls, c => c.Contains("/REG|ADD|HKLM") && c.EndsWith("|/V|HiberbootEnabled|/T|REG_dWORD|/D|0|/F"));
            Assert.DoesNotContain(calls, c => c.Contains("/shutdown|"));

            Assert.False(File.Exists(Path.Combine(Machine.Windir, "inf/oem1.inf")) || File.Exists(Path.Combine(Machine.Windir, "inf/oem1.pnf")));
            Assert.True(File.Exists(Path.Combine(Machine.Windir, "inf/oem2.inf")));
            // At the last box, the ACL grant's error, both FirmDrive devices were disabled and
            // PCI\C was untouched.
            Assert.Equal(Machine.FirmDriveClass + " USB\\A disabled\n" + Machine.FirmDriveClass + " USB\\B disabled\n" + OtherClass + " PCI\\C disabled\n", devicesDuringStep);
            // After Install both FirmDrive devices are enabled, USB\B included, unlike in
            // DisableHardwareTests, while PCI\C stays disabled.
            Assert.Equal(Machine.FirmDriveClass + " USB\\A enabled\n" + Machine.FirmDriveClass + " USB\\B enabled\n" + OtherClass + " PCI\\C disabled\n", File.ReadAllText(Machine.Devices));
            // The ACL grant's PlatformNotSupportedException message was written to the helper's
            // log.
            Assert.Contains(new PlatformNotSupportedException().Message, File.ReadAllText(Machine.HelperLog));
        }
    }
}
