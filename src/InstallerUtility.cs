/*
 * Stops processes, deletes a registry tree and files, and replaces files. Each helper catches its
 * own per-item failures and writes them through InstallerHelper.WriteExceptionEntry instead of
 * throwing, so one locked file or dead process doesn't halt the rest. When a file can't be
 * replaced now, MoveFileWithDelayReboot and CopyFileWithDelayReboot fall back to MoveAtReboot.
 * MoveAtReboot appends the move to the Session Manager's PendingFileRenameOperations list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RENROVEL.InstallerHelper
{
    /// <summary>
    /// The process, registry and file steps of InstallThenCleanup.
    /// </summary>
    static class InstallerUtility
    {
        const string OldFirmDriveRegistryKey = @"SOFTWARE\DalraNex\FirmDrive";
        const string SessionManagerRegistryKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        const string PendingFileRenameOperations = "PendingFileRenameOperations";

        /// <summary>
        /// Logs the failure and returns null, not an empty array, when the lookup throws.
        /// </summary>
        public static Process[] GetProcessesByName(string name)
        {
            try
            {
                return Process.GetProcessesByName(name);
            }
            catch (Exception exp)
            {
                InstallerHelper.WriteExceptionEntry(exp.Message);
                return null;
            }
        }

        public static void KillProcesses(Process[] processes)
        {
            foreach (Process p in processes)
            {
                try
                {
                    p.Kill();
                    // Kill only starts termination; waiting lets the process end before the caller
                    // goes on.
                    p.WaitForExit();
                }
                catch (Exception exp)
                {
                    InstallerHelper.WriteExceptionEntry(p.Id + "  " + exp.Message);
                }
            }
        }

        public static void RemoveOldFirmDriveRegistryKey()
        {
            try
            {
                // Passing false means a missing key is no error.
                Registry.LocalMachine.DeleteSubKeyTree(OldFirmDriveRegistryKey, false);
            }
            catch (Exception exp)
            {
                InstallerHelper.WriteExceptionEntry(exp.Message);
            }
        }

        public static void DeleteFilesWithNameMatch(string folder, string namePart, bool recursive)
        {
            foreach (string f in Directory.GetFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                // Matches on the file name only and case-sensitively: with namePart "___",
                // FirmDriveCore.dll___ is deleted and FirmDriveCore.dll is kept.
                if (!Path.GetFileName(f).Contains(namePart))
                    continue;
                try
                {
                    File.Delete(f);
                }
                catch (Exception exp)
                {
                    InstallerHelper.WriteExceptionEntry(f + "  " + exp.Message);
                }
            }
        }

        /// <summary>
        /// Moves source onto target now, or at the next reboot where target is in use.
        /// </summary>
        public static void MoveFileWithDelayReboot(string source, string target)
        {
            try
            {
                // File.Move won't overwrite, so an existing target is deleted first. If the target
                // is in use, the Delete throws and the move is scheduled instead.
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(source, target);
            }
            catch
            {
                // MoveAtReboot logs its own failures, so nothing is logged here.
                MoveAtReboot(source, target);
            }
        }

        /// <summary>
        /// Copies source over target now; where target is in use, copies it to target + "___" and moves that
        /// onto target at the next reboot.
        /// </summary>
        public static void CopyFileWithDelayReboot(string source, string target)
        {
            try
            {
                File.Copy(source, target, true);
            }
            catch
            {
                try
                {
                    // The side copy holds the new content until the reboot move puts it over
                    // target; if this copy fails too, nothing is scheduled.
                    File.Copy(source, target + "___", true);
                    MoveAtReboot(target + "___", target);
                }
                catch (Exception exp)
                {
                    InstallerHelper.WriteExceptionEntry(source + " -> " + target + "  " + exp.Message);
                }
            }
        }

        /// <summary>
        /// Records the move as MoveFileEx with MOVEFILE_DELAY_UNTIL_REBOOT | MOVEFILE_REPLACE_EXISTING does.
        /// </summary>
        static void MoveAtReboot(string source, string target)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SessionManagerRegistryKey))
                {
                    // Earlier entries are kept; a missing value, or one that isn't a string array,
                    // starts an empty list.
                    string[] pending = key.GetValue(PendingFileRenameOperations) as string[] ?? new string[0];
                    // Each move adds two entries: the source, then the target with a leading "!"
                    // that lets it replace an existing file. Appending keeps earlier moves first.
                    // For example, ["\??\C:\a", "!\??\C:\b"] plus a move of X to Y ends with
                    // "\??\X", "!\??\Y".
                    key.SetValue(PendingFileRenameOperations, pending.Concat(new[] { @"\??\" + source, @"!\??\" + target }).ToArray(), RegistryValueKind.MultiString);
                }
            }
            catch (Exception exp)
            {
                InstallerHelper.WriteExceptionEntry(source + " -> " + target + "  " + exp.Message);
            }
        }
    }
}
