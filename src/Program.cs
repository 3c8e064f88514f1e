/*
 * Starts the main window with the executable's folder as the database and download directory.
 */
using System;
using System.Windows.Forms;

namespace Tianya
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FrmMain(Application.StartupPath));
        }
    }
}
