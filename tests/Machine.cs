using System;
using System.IO;

namespace RENROVEL.InstallerHelper.Tests
{
    /// <summary>
    /// The scratch places that stand in for the machine's: %TMP%, %windir%, the SetupAPI stand-in's device
    /// file and the stand-ins' log. Set once, before the helper's log is first opened.
    /// </summary>
    static class Machine
    {
        public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "InstallerHelper.Tests");
        public static readonly string Devices = Path.Combine(Scratch, "devices.txt");
        public static readonly string StandInLog = Path.Combine(Scratch, "stand-ins.log");
        public static readonly string Windir = Path.Combine(Scratch, "Windows");
        public static readonly string HelperLog = Path.Combine(Scratch, string.Format("MsiInstallerHelperLog({0:yyyyMMdd}).txt", DateTime.Now));
        public const string EarlierLogLine = "a line of an earlier run";
        public const string FirmDriveClass = "{557cb8e3-0371-48a1-812b-f19f47ce8d44}";

        static Machine()
        {
            if (Directory.Exists(Scratch))
                Directory.Delete(Scratch, true);
            Directory.CreateDirectory(Path.Combine(Windir, "inf"));
            File.WriteAllText(HelperLog, EarlierLogLine + "\n");
            Environment.SetEnvironmentVariable("TMP", Scratch);
            Environment.SetEnvironmentVariable("windir", Windir);
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", Devices);
            Environment.SetEnvironmentVariable("STUB_LOG", StandInLog);
        }

        /// <summary>
        /// A copy of the stand-in program (stubs/standin.sh, run bit kept) at path, with a last line of its own.
        /// </summary>
        public static void StandIn(string path, string mark)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/standin.sh"), path, true);
            File.AppendAllText(path, "# " + mark + "\n");
        }
    }
}
