using System;
using System.Collections.Generic;

namespace RENROVEL.InstallerHelper
{
    /// <summary>
    /// Disables the FirmDrive devices while their drivers change, and enables them again.
    /// </summary>
    static class DisableHardware
    {
        public static readonly Guid FirmDriveClassGuid = new Guid("{557cb8e3-0371-48a1-812b-f19f47ce8d44}");

        /// <summary>
        /// The DevInst of each device that DisableDevice disabled.
        /// </summary>
        public static List<int> _deviceList = new List<int>();

        public static void DisableDevice()
        {
            _deviceList.AddRange(DeviceEnabler.ChangeDeviceState(FirmDriveClassGuid, devInst => !DeviceEnabler.IsDisabled(devInst), DeviceEnabler.DICS_DISABLE));
        }

        public static void EnableDevice()
        {
            DeviceEnabler.ChangeDeviceState(FirmDriveClassGuid, _deviceList.Contains, DeviceEnabler.DICS_ENABLE);
            _deviceList.Clear();
        }
    }
}
