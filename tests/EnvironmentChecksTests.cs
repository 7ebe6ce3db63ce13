/*
 * Checks that a running process named MfgTool is ended and that every %NAME% marker is replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FUCntr.Tests {
    public class EnvironmentChecksTests {
        [Fact]
        public void MfgToolProceesIsClosed_EndsALeftOverTool() {
            // Under Mono a process is named after its executable, so a copy of sleep stands for the tool.
            string folder = Path.Combine(Path.GetTempPath(), "fucntr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", Path.Combine(folder, "MfgTool"));
            Process leftover = Process.Start(Path.Combine(folder, "MfgTool"), "60");
            try {
                Assert.True(new EnvironmentChecks().MfgToolProceesIsClosed());
                // The method reports that no tool is left, and the process itself is then
                // confirmed to have exited within five seconds.
                Assert.True(leftover.WaitForExit(5000));
            } finally {
                // If the method failed, the sixty-second sleep is ended here so that it does not
                // outlive the test.
                if (!leftover.HasExited) leftover.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ReplaceString_PutsTheNameInEveryPlace() {
            Assert.Equal("Device Field Upgrade Tool", new EnvironmentChecks().ReplaceString("%NAME% Field Upgrade Tool"));
            Assert.Equal(@"x\Device\Device", new EnvironmentChecks().ReplaceString(@"x\%NAME%\%NAME%"));
        }
    }
}
