using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Runtime.InteropServices;

namespace RENROVEL.InstallerHelper
{
    /// <summary>
    /// The installer class that Windows Installer runs once the product's files are copied, with the
    /// custom action data /targetdir="[TARGETDIR]\".
    /// </summary>
    [RunInstaller(true)]
    public class InstallerClass : Installer
    {
        const int SUOI_FORCEDELETE = 0x0001;

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupUninstallOEMInf(string infFileName, int flags, IntPtr reserved);

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            InstallerHelper.InstallThenCleanup(Context.Parameters["targetdir"]);
        }

        /// <summary>
        /// Removes FirmDrive's driver packages, each oem*.inf in %windir%\inf that names FirmDrive, from the driver store.
        /// </summary>
        public static void UnInstallINF()
        {
            string infFolder = Environment.GetEnvironmentVariable("windir") + "\\inf";
            foreach (string inf in Directory.GetFiles(infFolder, "oem*.inf"))
            {
                if (File.ReadAllText(inf).Contains("FirmDrive"))
                    SetupUninstallOEMInf(Path.GetFileName(inf), SUOI_FORCEDELETE, IntPtr.Zero);
            }
        }
    }
}
