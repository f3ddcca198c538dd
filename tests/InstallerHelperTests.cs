/*
 * Runs InstallerHelper's process helpers against real programs and checks their effects on disk
 * and in the logs.
 */
using System.IO;
using Xunit;

namespace RENROVEL.InstallerHelper.Tests
{
    public class InstallerHelperTests
    {
        [Fact]
        public void ExecuteRunsAProgramWithItsArguments()
        {
            string program = Path.Combine(Machine.Scratch, "Bin/FirmDriveDaemon.exe");
            Machine.StandIn(program, "daemon");
            InstallerHelper.Execute(program, "/install");
            // The copied program logs its path and each argument, joined by |.
            Assert.Contains(program + "|/install", File.ReadAllLines(Machine.StandInLog));
        }

        [Fact]
        public void SyncExecuteProcessWaitsUntilTheCommandEnds()
        {
            string done = Path.Combine(Machine.Scratch, "done");
            // The file appears a second after start, so it exists here only if the call waited.
            InstallerHelper.SyncExecuteProcess("sh", "-c 'sleep 1; touch " + done + "'");
            Assert.True(File.Exists(done));
        }

        [Fact]
        public void RunCommandOfAMissingProgramReturnsNullAndAppendsItToTheLog()
        {
            string missing = Path.Combine(Machine.Scratch, "no-such-program");
            Assert.Null(InstallerHelper.RunCommand(missing, "/x"));
            string[] log = File.ReadAllLines(Machine.HelperLog);
            // The earlier line stays first because the log is appended to, not rewritten.
            Assert.Equal(Machine.EarlierLogLine, log[0]);
            Assert.Contains(log, line => line.Contains(missing + " /x"));
        }
    }
}
