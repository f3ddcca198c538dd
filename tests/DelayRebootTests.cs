/*
 * Checks both delayed-replace fallbacks against targets that can't be replaced now. It also checks
 * that the pending rename list keeps its earlier pair and gains new pairs in call order.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace RENROVEL.InstallerHelper.Tests
{
    public class DelayRebootTests
    {
        const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";

        // A folder in the target's place can't be replaced, as a file in use can't. Mono copies into such a
        // folder, so it holds a folder of the source's name too.
        [Fact]
        public void ATargetThatCantBeReplacedIsCopiedBesideItAndMovedAtTheNextReboot()
        {
            string source = Path.Combine(Machine.Scratch, "FirmDriveCls.dll");
            string copyTarget = Path.Combine(Machine.Scratch, "System32/FirmDriveCls.dll");
            string moveTarget = Path.Combine(Machine.Scratch, "System32/FirmDriveDaemon.exe");
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
            Directory.CreateDirectory(Path.Combine(copyTarget, "FirmDriveCls.dll"));
            Directory.CreateDirectory(moveTarget);
            // An existing pair that must survive the appends.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SessionManager))
                key.SetValue("PendingFileRenameOperations", new[] { @"\??\C:\a", @"!\??\C:\b" }, RegistryValueKind.MultiString);

            InstallerUtility.CopyFileWithDelayReboot(source, copyTarget);
            // The copy left source in place, so this move fails only because a folder stands at
            // moveTarget.
            InstallerUtility.MoveFileWithDelayReboot(source, moveTarget);

            // The side copy holds the source's bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(copyTarget + "___"));
            // The copy's pair names the side file, and the move's pair names source itself.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SessionManager))
                Assert.Equal(new[] { @"\??\C:\a", @"!\??\C:\b", @"\??\" + copyTarget + "___", @"!\??\" + copyTarget, @"\??\" + source, @"!\??\" + moveTarget },
                    (string[])key.GetValue("PendingFileRenameOperations"));
        }
    }
}
