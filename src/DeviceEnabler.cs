/*
 * Lists the present devices of one setup class through SetupAPI and lets a caller's predicate
 * choose among them by DevInst. It asks the class installer to enable or disable each chosen
 * device with a global DIF_PROPERTYCHANGE request. IsDisabled reads a device node's status and is
 * the predicate EnableAllDisabledDevices passes. ChangeDeviceState returns only the DevInsts whose
 * change went through, so a caller can later reverse exactly those.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RENROVEL.InstallerHelper
{
    /// <summary>
    /// Enables and disables devices of a setup class through SetupAPI; DisableHardware uses it too.
    /// </summary>
    static class DeviceEnabler
    {
        const int DIGCF_PRESENT = 0x00000002;
        const int DIF_PROPERTYCHANGE = 0x00000012;
        public const int DICS_ENABLE = 0x00000001;
        public const int DICS_DISABLE = 0x00000002;
        const int DICS_FLAG_GLOBAL = 0x00000001;
        /// <summary>
        /// Together with CM_PROB_DISABLED below, a device counts as disabled only when its node
        /// reports a problem and that problem is the disabled one.
        /// </summary>
        const int DN_HAS_PROBLEM = 0x00000400;
        const int CM_PROB_DISABLED = 0x00000016;
        /// <summary>
        /// SetupDiGetClassDevs reports failure with this -1 handle, not with zero.
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            /// <summary>
            /// Reserved is pointer-sized, so the struct is 28 bytes in a 32-bit process (4 + 16 + 4
            /// + 4) and 32 in a 64-bit one (24 after padding, + 8). That is why cbSize is taken
            /// from Marshal.SizeOf.
            /// </summary>
            public IntPtr Reserved;
        }

        /// <summary>
        /// SP_PROPCHANGE_PARAMS with its SP_CLASSINSTALL_HEADER (cbSize, InstallFunction) laid out inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_PROPCHANGE_PARAMS
        {
            public int cbSize;
            public int InstallFunction;
            public int StateChange;
            public int Scope;
            public int HwProfile;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref SP_PROPCHANGE_PARAMS classInstallParams, int classInstallParamsSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiCallClassInstaller(int installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Returns 0 on success and reports its own result code, so no last error is kept.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        static extern int CM_Get_DevNode_Status(out int status, out int problemNumber, int devInst, int flags);

        public static void EnableAllDisabledDevices(Guid classGuid)
        {
            ChangeDeviceState(classGuid, IsDisabled, DICS_ENABLE);
        }

        /// <summary>
        /// A failed status query gives false, so a device whose status can't be read is never
        /// picked as disabled.
        /// </summary>
        public static bool IsDisabled(int devInst)
        {
            int status, problem;
            return CM_Get_DevNode_Status(out status, out problem, devInst, 0) == 0 && (status & DN_HAS_PROBLEM) != 0 && problem == CM_PROB_DISABLED;
        }

        /// <summary>
        /// Sets each present device of the class that pick chooses by its DevInst to stateChange
        /// (DICS_ENABLE or DICS_DISABLE), and returns the DevInst of those changed.
        /// </summary>
        public static List<int> ChangeDeviceState(Guid classGuid, Predicate<int> pick, int stateChange)
        {
            List<int> changed = new List<int>();
            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero, DIGCF_PRESENT);
            if (deviceInfoSet == INVALID_HANDLE_VALUE)
                return changed;
            try
            {
                SP_DEVINFO_DATA device = new SP_DEVINFO_DATA();
                // cbSize must be set before the first enumeration call; the same struct is
                // refilled at each index.
                device.cbSize = Marshal.SizeOf(device);
                // Indices run from 0 until SetupDiEnumDeviceInfo fails, which it does past the
                // last device and on any other error.
                for (int i = 0; SetupDiEnumDeviceInfo(deviceInfoSet, i, ref device); i++)
                {
                    if (!pick(device.DevInst))
                        continue;
                    SP_PROPCHANGE_PARAMS propChange = new SP_PROPCHANGE_PARAMS();
                    // 8 is the header's two 4-byte ints; the full 20-byte struct size goes to
                    // SetupDiSetClassInstallParams separately.
                    propChange.cbSize = 8;
                    propChange.InstallFunction = DIF_PROPERTYCHANGE;
                    propChange.StateChange = stateChange;
                    propChange.Scope = DICS_FLAG_GLOBAL;
                    // Setting the params attaches the request to the device, and calling the class
                    // installer carries it out. The second call runs only if the first succeeds,
                    // and only a device for which both succeed is recorded.
                    if (SetupDiSetClassInstallParams(deviceInfoSet, ref device, ref propChange, Marshal.SizeOf(propChange))
                        && SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, deviceInfoSet, ref device))
                        changed.Add(device.DevInst);
                }
            }
            finally
            {
                // Runs even when pick throws, so the set is freed on every path once it has been
                // opened.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return changed;
        }
    }
}
