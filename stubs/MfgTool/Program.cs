// Stand-in for MfgTool, the program that flashes the device over USB, which cannot be had here.
// The device is a stand-in too: the folder that MFGTOOL_DEVICE names, connected while it exists.
// It speaks the tool's lines on its input and output:
//   out "Device: connected" / "Device: none" at its start, when the device comes or goes, and on "Scan";
//   in "Start": every file of the profile's "OS firmware" folder (files/ included) is written to the
//   device in chunks, with "Progress: <overall %> <task %>", then "Completed", or "Error: <reason>";
//   any other line is answered as an unknown command. It ends when its input closes.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace MfgTool {
    static class Program {
        private const int chunk = 32 * 1024;
        private const int pace = 25; // ms per chunk, so that the wizard's download stages can be seen
        private static readonly string device = Environment.GetEnvironmentVariable("MFGTOOL_DEVICE");
        // The last state reported, so that a device that comes and goes between two looks is
        // still reported as gone.
        private static volatile bool reported;

        static void Main() {
            Report();
            new Thread(() => {
                while (true) {
                    Thread.Sleep(200);
                    if (Connected() != reported) Report();
                }
            }) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line == "Scan") Report();
                else if (line == "Start") Download();
                else Say("Unknown command: " + line);
            }
        }

        private static bool Connected() {
            return !string.IsNullOrEmpty(device) && Directory.Exists(device);
        }

        private static void Report() {
            lock (typeof(Program)) {
                reported = Connected();
                Say(reported ? "Device: connected" : "Device: none");
            }
        }

        private static void Say(string line) {
            lock (typeof(Program)) {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private static long Percent(long part, long whole) {
            return whole == 0 ? 100 : part * 100 / whole;
        }

        private static void Download() {
            try {
                // FUCntr starts it by a path with backslashes, which Mono keeps in its own location.
                string home = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));
                string profiles = Path.Combine(home, "Profiles");
                string firmware = Path.Combine(Directory.GetDirectories(profiles).First(), "OS firmware");
                string[] files = Directory.GetFiles(firmware, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                long total = files.Sum(f => new FileInfo(f).Length), done = 0;
                byte[] buffer = new byte[chunk];
                foreach (string file in files) {
                    using (FileStream source = File.OpenRead(file))
                    using (FileStream target = File.Create(Path.Combine(device, Path.GetFileName(file)))) {
                        do {
                            if (!Connected()) throw new IOException("device not connected");
                            int read = source.Read(buffer, 0, chunk);
                            target.Write(buffer, 0, read);
                            target.Flush();
                            done += read;
                            Say("Progress: " + Percent(done, total) + " " + Percent(source.Position, source.Length));
                            Thread.Sleep(pace);
                        } while (source.Position < source.Length);
                    }
                }
                Say("Completed");
            } catch (Exception ex) {
                Say("Error: " + ex.Message);
            }
        }
    }
}
