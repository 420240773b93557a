/*
 * Entry point: sets the UI language from the current UI culture, then runs the main window on a
 * single-threaded-apartment thread.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Welvinix.Diagnostics
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            L.SetLanguage(CultureInfo.CurrentUICulture.Name);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
