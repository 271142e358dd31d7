/*
 * Starts the desktop tool: sets up file logging in a default "logs" location, then runs the main
 * form until it is closed.
 */
using System;
using System.Windows.Forms;
using LORDALIX.Logging;

namespace LiamTestTeams
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
			// File logging is created before any form exists.
			cLogManagerFile.CreateInstance(cLogManagerFile.GetDefaultPath(false, null, null, "logs"), null);
			Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
