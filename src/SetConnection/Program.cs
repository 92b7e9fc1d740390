using System;
using System.Windows.Forms;

namespace SetConnection
{
    static class Program
    {
        /// <summary>
        /// Opens the main window, which lists the cradles found on USB.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UI.MainForm());
        }
    }
}
