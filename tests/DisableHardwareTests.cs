/*
 * Checks that DisableDevice disables and records only the enabled FirmDrive device, and that
 * EnableDevice re-enables just that one.
 */
using System.IO;
using Xunit;

namespace RENROVEL.InstallerHelper.Tests
{
    public class DisableHardwareTests
    {
        [Fact]
        public void EnableDeviceEnablesExactlyTheDevicesThatDisableDeviceDisabled()
        {
            string other = "{4d36e972-e325-11ce-bfc1-08002be10318} PCI\\C enabled\n";
            File.WriteAllText(Machine.Devices, Machine.FirmDriveClass + " USB\\A enabled\n" + Machine.FirmDriveClass + " USB\\B disabled\n" + other);

            DisableHardware.DisableDevice();
            // USB\B was already disabled and PCI\C is of another class, so only USB\A is recorded.
            Assert.Single(DisableHardware._deviceList);
            Assert.Equal(Machine.FirmDriveClass + " USB\\A disabled\n" + Machine.FirmDriveClass + " USB\\B disabled\n" + other, File.ReadAllText(Machine.Devices));

            DisableHardware.EnableDevice();
            Assert.Empty(DisableHardware._deviceList);
            // USB\B stays disabled, as it was before.
            Assert.Equal(Machine.FirmDriveClass + " USB\\A enabled\n" + Machine.FirmDriveClass + " USB\\B disabled\n" + other, File.ReadAllText(Machine.Devices));
        }
    }
}
