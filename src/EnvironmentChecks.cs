using System;
using System.Diagnostics;

namespace FUCntr {
    /// <summary>
    /// Puts the product's name into the texts and clears away a tool left over from an earlier run.
    /// </summary>
    internal class EnvironmentChecks {
        private const string productname = "Device";
        private const string mfgtoolprocess = "MfgTool";

        public string ReplaceString(string str) {
            return str.Replace("%NAME%", productname);
        }

        /// <summary>
        /// Ends every process named MfgTool; true when none is left.
        /// </summary>
        public bool MfgToolProceesIsClosed() {
            foreach (Process process in Process.GetProcessesByName(mfgtoolprocess)) {
                try {
                    process.Kill();
                    process.WaitForExit(5000);
                } catch (Exception) { }
            }
            return Process.GetProcessesByName(mfgtoolprocess).Length == 0;
        }
    }
}
