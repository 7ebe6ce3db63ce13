/*
 * Prepares the tool's files, launches the tool with redirected input and output, and turns each
 * output line into state that callers poll. The calls go in the order init, Start, SendMsg and the
 * getters, then close. The output handler runs on another thread and shares two things with the
 * caller: the text buffer, under a lock, and the volatile fields. Completed and error are only
 * ever set to true, so once set they stay set for the life of the instance.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace FUCntr {
    /// <summary>
    /// Lays out the tool's files, runs the tool and follows its output. The state members are set
    /// on the thread that reads the output, line by line as it arrives:
    /// "Device: connected" / "Device: none", "Progress: overall task", "Completed", "Error: reason".
    /// </summary>
    internal class MfgToolController {
        private FilesAndPaths mypaths;
        private Process mfgtool;
        private StringBuilder strBuilder = new StringBuilder();
        private volatile bool identify, completed, error;
        /// <summary>
        /// These keep the values of the last well-formed progress line; both are zero until one
        /// arrives.
        /// </summary>
        private volatile ushort progress, taskprogress;

        public MfgToolController(string start_Up_Path) {
            mypaths = new FilesAndPaths(start_Up_Path);
        }

        public bool Identify { get { return identify; } }

        public bool Completed { get { return completed; } }

        public bool Error { get { return error; } }

        public ushort ApplicationProgress { get { return progress; } }

        public ushort ApplicationTaskProgress { get { return taskprogress; } }

        /// <summary>
        /// This is false before Start, after a failed Start and after close, because the field is
        /// null then.
        /// </summary>
        public bool IS_ALIVE { get { return mfgtool != null && !mfgtool.HasExited; } }

        /// <summary>
        /// Removes the old log, checks the sources and copies them into place; stops at the first
        /// failure with its message.
        /// </summary>
        public bool init(out string msg) {
            msg = "";
            if (!mypaths.deleteLogFile()) {
                msg = strings.deleteLogFilefailed;
                return false;
            }
            // The check runs before any copy, so a missing source leaves nothing laid out.
            if (!mypaths.check_existen_of_Mfg_Files(out msg)) return false;
            return mypaths.make_mfg_files_periphery(out msg);
        }

        public bool Start() {
            try {
                ProcessStartInfo info = new ProcessStartInfo(mypaths.ApplicationName);
                info.WorkingDirectory = mypaths.StartUpPath;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardInput = true;
                info.RedirectStandardOutput = true;
                mfgtool = new Process();
                mfgtool.StartInfo = info;
                mfgtool.OutputDataReceived += OutputReceived;
                mfgtool.Start();
                // Asynchronous reading can only begin after the process has started; from then on
                // each line goes to OutputReceived.
                mfgtool.BeginOutputReadLine();
                return true;
            } catch (Exception) {
                mfgtool = null;
                return false;
            }
        }

        /// <summary>
        /// A tool that has ended or been closed takes no more lines.
        /// </summary>
        public void SendMsg(string str) {
            try {
                mfgtool.StandardInput.WriteLine(str);
                mfgtool.StandardInput.Flush();
            } catch (Exception) { }
        }

        public void get_strBuilder(out string str) {
            // Reading and clearing under the handler's lock means a line appended in between is
            // neither lost nor returned twice. Each call yields only the text that arrived since
            // the last call, or an empty string.
            lock (strBuilder) {
                str = strBuilder.ToString();
                strBuilder.Clear();
            }
        }

        public void close() {
            if (mfgtool == null) return;
            // A tool that exits between the check and Kill throws, which is ignored. Disposing the
            // process and nulling the field makes a second call return at the null check.
            try {
                if (!mfgtool.HasExited) {
                    mfgtool.Kill();
                    mfgtool.WaitForExit(5000);
                }
            } catch (Exception) { }
            mfgtool.Dispose();
            mfgtool = null;
        }

        private void OutputReceived(object sender, DataReceivedEventArgs e) {
            string line = e.Data;
            if (line == null) return;
            lock (strBuilder) {
                strBuilder.AppendLine(line);
            }

            if (line == "Device: connected") {
                identify = true;
            } else if (line == "Device: none") {
                identify = false;
            } else if (line == "Completed") {
                completed = true;
            } else if (line.StartsWith("Error:")) {
                error = true;
            } else if (line.StartsWith("Progress:")) {
                // "Progress:" is nine characters, so "Progress: 42 7" leaves "42 7", which gives
                // overall 42 and task 7. A line without exactly two numbers in the ushort range
                // changes neither value.
                string[] values = line.Substring(9).Trim().Split(' ');
                ushort overall, task;
                if (values.Length == 2 && ushort.TryParse(values[0], out overall) && ushort.TryParse(values[1], out task)) {
                    progress = overall;
                    taskprogress = task;
                }
            }
        }
    }
}
