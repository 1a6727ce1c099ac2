/*
 * Enables visual styles, sets controls to GDI text rendering by default, and runs the export
 * window's message loop until the window closes.
 */
namespace BulkADExportTool
{
    using System;
    using System.Windows.Forms;

    static class Program
    {
        /// <summary>
        /// The program's start.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ADExportToolForm());
        }
    }
}
