/*
 * Starts the Windows Forms application with visual styles enabled and runs the main form, unless
 * that form was already disposed during its construction.
 */
using System;

namespace FUCntr {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main() {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            frmMain form = new frmMain();
            if (!form.IsDisposed) System.Windows.Forms.Application.Run(form);
        }
    }
}
