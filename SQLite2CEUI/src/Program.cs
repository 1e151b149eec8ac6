using System;
using System.Windows.Forms;

namespace SQLite2CEUI
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Must run before any window is created for visual styles to apply.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the main form closes.
            Application.Run(new SqlToLinqConverter());
        }
    }
}
