/*
 * Tests the controller against the tool copied from the test output folder. Each test runs in a
 * fresh temporary root that holds the tool and its source files, with MFGTOOL_DEVICE pointing at a
 * folder there that counts as the connected device while it exists. The tests drive init, Start
 * and SendMsg, then poll the controller's properties and drained output with WaitFor, since the
 * tool answers asynchronously. Dispose closes the tool before it restores the directory and
 * deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The controller's files are looked up in the current directory, which the tests change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FUCntr.Tests {
    /// <summary>
    /// Each test runs in a start-up folder of its own, with the six source files and the stand-in
    /// tool, as the program lays them out; the stand-in device is the folder "device" there.
    /// </summary>
    public class MfgToolControllerTests : IDisposable {
        private readonly string root = Path.Combine(Path.GetTempPath(), "fucntr-" + Guid.NewGuid().ToString("N"));
        private readonly string device;
        private readonly string previous = Environment.CurrentDirectory;
        private readonly MfgToolController mfgApp;

        public MfgToolControllerTests() {
            Directory.CreateDirectory(root);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MfgTool.exe"), Path.Combine(root, "MfgTool.exe"));
            foreach (string name in new[] { "player.ini", "uce_ivt.sb", "ucl.xml", "ebootivt.sb" }) File.WriteAllText(Path.Combine(root, name), name);
            // Seed 1 keeps the 600 KiB image the same on each run. At 32 KiB per chunk it takes 19
            // chunks, which is slow enough to catch progress before completion.
            byte[] image = new byte[600 * 1024];
            new Random(1).NextBytes(image);
            File.WriteAllBytes(Path.Combine(root, "NK.nb0"), image);
            device = Path.Combine(root, "device");
            // The variable is set before the tool starts so that the child process inherits it.
            Environment.SetEnvironmentVariable("MFGTOOL_DEVICE", device);
            Environment.CurrentDirectory = root;
            mfgApp = new MfgToolController(root);
        }

        public void Dispose() {
            mfgApp.close();
            Environment.CurrentDirectory = previous;
            Directory.Delete(root, true);
        }

        private static void WaitFor(Func<bool> condition) {
            // WaitFor makes up to 200 tries 50 ms apart, about ten seconds, then checks once more
            // so that a timeout fails the test.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        private string Started() {
            string msg;
            Assert.True(mfgApp.init(out msg), msg);
            Assert.True(mfgApp.Start());
            // The tool reports the device once at start, so later checks begin from a known state.
            return OutputUntil("Device: ");
        }

        /// <summary>
        /// The tool's output gathered until it holds the text.
        /// </summary>
        private string OutputUntil(string text) {
            string output = "";
            // Each poll drains the controller's buffer into output, so text split over several
            // polls is still found.
            WaitFor(() => { string str; mfgApp.get_strBuilder(out str); output += str; return output.Contains(text); });
            return output;
        }

        [Fact]
        public void Init_LaysOutTheFilesAndRemovesTheOldLog() {
            File.WriteAllText(Path.Combine(root, "mfgtool.log"), "old");
            string msg;

            Assert.True(mfgApp.init(out msg), msg);

            Assert.False(File.Exists(Path.Combine(root, "mfgtool.log")));
            FilesAndPaths paths = new FilesAndPaths(root);
            for (ushort i = 0; i < 6; i++) {
                Assert.Equal(File.ReadAllBytes(paths.files(i)), File.ReadAllBytes(paths.filesPath(i)));
            }
            Assert.True(File.Exists(Path.Combine(root, "a/Profiles/Device/OS firmware/files/NK.nb0")));
        }

        [Fact]
        public void Init_NamesTheFirstMissingFile() {
            File.Delete(Path.Combine(root, "NK.nb0"));
            string msg;

            Assert.False(mfgApp.init(out msg));
            Assert.Equal("NK.nb0 is missing", msg);
            Assert.False(Directory.Exists(Path.Combine(root, "a")));
        }

        [Fact]
        public void Init_FailsWhenTheLayoutCannotBeMade() {
            // A file in the folder's place lets the log removal and the check pass but makes the
            // layout fail.
            File.WriteAllText(Path.Combine(root, "a"), "a file where the folder belongs");
            string msg;

            Assert.False(mfgApp.init(out msg));
            Assert.Equal("Exception: make_mfg_files_periphery", msg);
        }

        [Fact]
        public void Start_FailsWithoutTheTool() {
            Assert.False(mfgApp.Start());
            Assert.False(mfgApp.IS_ALIVE);
        }

        [Fact]
        public void Scan_FollowsTheDeviceAndTheTool() {
            Assert.Contains("Device: none", Started());
            Assert.False(mfgApp.Identify);

            Directory.CreateDirectory(device);
            mfgApp.SendMsg("Scan");
            WaitFor(() => mfgApp.Identify);
            // No Scan is sent here; the tool's own watch, which polls every 200 ms, reports the
            // removal.
            Directory.Delete(device);
            WaitFor(() => !mfgApp.Identify);

            Process.GetProcessById(ToolId()).Kill();
            WaitFor(() => !mfgApp.IS_ALIVE);
            mfgApp.SendMsg("Scan");
        }

        private int ToolId() {
            foreach (Process process in Process.GetProcesses()) {
                try {
                    // The tool is found by a command line that holds the root path; this reads
                    // /proc and so needs Linux.
                    if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(root)) return process.Id;
                } catch (Exception) { }
            }
            throw new InvalidOperationException("the tool is not running");
        }

        [Fact]
        public void Download_WritesEveryFirmwareFileToTheDevice() {
            Directory.CreateDirectory(device);
            Started();
            WaitFor(() => mfgApp.Identify);

            mfgApp.SendMsg("Start");
            WaitFor(() => mfgApp.Completed);

            Assert.False(mfgApp.Error);
            // The last chunk of the last file brings both the overall count and the file's count
            // to 100.
            Assert.Equal(100, mfgApp.ApplicationProgress);
            Assert.Equal(100, mfgApp.ApplicationTaskProgress);
            foreach (string name in new[] { "uce_ivt.sb", "ucl.xml", "NK.nb0", "ebootivt.sb" }) {
                Assert.Equal(File.ReadAllBytes(Path.Combine(root, name)), File.ReadAllBytes(Path.Combine(device, name)));
            }
            // Only the profile's firmware folder is written to the device, and player.ini is not
            // in it.
            Assert.False(File.Exists(Path.Combine(device, "player.ini")));

            mfgApp.close();
            Assert.False(mfgApp.IS_ALIVE);
            // A second close and a send after close both return quietly, since the field is null
            // by then.
            mfgApp.close();
            mfgApp.SendMsg("Scan");
        }

        [Fact]
        public void Download_ReportsAnErrorWhenTheDeviceIsRemoved() {
            Directory.CreateDirectory(device);
            Started();
            mfgApp.SendMsg("Start");
            // Waiting for progress makes sure the download is under way; the tool checks the
            // device before each chunk.
            WaitFor(() => mfgApp.ApplicationProgress > 0);

            Directory.Delete(device, true);

            WaitFor(() => mfgApp.Error);
            Assert.False(mfgApp.Completed);
        }

        [Fact]
        public void SendMsg_ReachesTheToolAndItsAnswerIsLogged() {
            Started();

            mfgApp.SendMsg("hello");

            string output = OutputUntil("hello");
            // Started already drained the device report and the folder never appears, so the
            // answer is the only output.
            Assert.Equal("Unknown command: hello" + Environment.NewLine, output);
            mfgApp.get_strBuilder(out output);
            Assert.Equal("", output);
        }
    }
}
