/*
 * Holds the relative paths of the installer's update packages, drivers, binaries and coinstaller
 * DLLs, each kept as an x64 and x86 pair that differs only in its architecture folder, plus a
 * three-placeholder directory format and two name strings.
 */
namespace RENROVEL.InstallerHelper
{
    /// <summary>
    /// With no access modifier the class is internal, so these constants are visible only inside
    /// this assembly; being const, their values are compiled into each use site.
    /// </summary>
    class InstallerConstant
    {
        /// <summary>
        /// Takes three string.Format arguments and ends with a backslash, so a file name can be
        /// appended directly; filling it with fewer than three arguments throws FormatException.
        /// </summary>
        public const string SeeSharpDirectoryFormat = @"{0}\SeeSharp\{1}\{2}\";
        public const string Manufacturer = @"ZALBERIO";
        public const string ProductName = @"FirmDriveRuntime";

        /// <summary>
        /// The paths are verbatim strings, so each backslash is a literal path separator and not an
        /// escape.
        /// </summary>
        public const string KB_KMDF_1_11_x64 = @"Patch\x64\kmdf-1.11-Win-6.1-x64.msu";
        public const string KB_KMDF_1_11_x86 = @"Patch\x86\kmdf-1.11-Win-6.1-x86.msu";
        public const string KB3033929_x64 = @"Patch\x64\Windows6.1-KB3033929-x64.msu";
        public const string KB3033929_x86 = @"Patch\x86\Windows6.1-KB3033929-x86.msu";
        public const string KB3035131_x64 = @"Patch\x64\Windows6.1-KB3035131-x64.msu";
        public const string KB3035131_x86 = @"Patch\x86\Windows6.1-KB3035131-x86.msu";

        public const string FirmDrive_sys_x64 = @"Driver\x64\FirmDrive.sys";
        public const string FirmDrive_sys_x86 = @"Driver\x86\FirmDrive.sys";
        public const string JYUSBK_sys_x64 = @"Driver\x64\JYUSBK.sys";
        public const string JYUSBK_sys_x86 = @"Driver\x86\JYUSBK.sys";

        // 现用DLL
        public const string FirmDriveCore_dll_x64_ = @"Bin\x64\FirmDriveCore_.dll";
        /// <summary>
        /// Differs from the DLL paths below only by the trailing underscore in the file name.
        /// </summary>
        public const string FirmDriveCore_dll_x86_ = @"Bin\x86\FirmDriveCore_.dll";

        // 过渡用DLL
        public const string FirmDriveCore_dll_x64 = @"Bin\x64\FirmDriveCore.dll";
        public const string FirmDriveCore_dll_x86 = @"Bin\x86\FirmDriveCore.dll";


        public const string FirmDriveOldDaemon_exe_x64 = @"Bin\x64\FirmDriveUSBDaemon.exe";
        public const string FirmDriveOldDaemon_exe_x86 = @"Bin\x86\FirmDriveUSBDaemon.exe";

        public const string FirmDriveDaemon_exe_x64 = @"Bin\x64\FirmDriveDaemon.exe";
        public const string FirmDriveDaemon_exe_x86 = @"Bin\x86\FirmDriveDaemon.exe";

        /// <summary>
        /// Same executable name as the pair above with a trailing underscore added.
        /// </summary>
        public const string FirmDriveDaemon_exe_x64_ = @"Bin\x64\FirmDriveDaemon_.exe";
        public const string FirmDriveDaemon_exe_x86_ = @"Bin\x86\FirmDriveDaemon_.exe";

        // 驱动环境
        public const string FirmDriveCls_dll_x64 = @"Driver\x64\FirmDriveCls.dll";
        public const string FirmDriveCls_dll_x86 = @"Driver\x86\FirmDriveCls.dll";

        public const string FirmDriveCo_dll_x64 = @"Driver\x64\FirmDriveCo.dll";
        public const string FirmDriveCo_dll_x86 = @"Driver\x86\FirmDriveCo.dll";

        public const string WdfCoinstaller01011_dll_x64 = @"Driver\x64\WdfCoinstaller01011.dll";
        public const string WdfCoinstaller01011_dll_x86 = @"Driver\x86\WdfCoinstaller01011.dll";

        public const string Winusbcoinstaller2_dll_x64 = @"Driver\x64\winusbcoinstaller2.dll";
        public const string Winusbcoinstaller2_dll_x86 = @"Driver\x86\winusbcoinstaller2.dll";

        /// <summary>
        /// The trailing backslash lets a bare file name be concatenated onto these folder paths
        /// without adding a separator.
        /// </summary>
        public const string FirmDrive_Drv_Comm_Path_x64 = @"Driver\x64\";
        public const string FirmDrive_Drv_Comm_Path_x86 = @"Driver\x86\";

    }
}
