/*
 * Entry point that turns on visual styles and runs Main_Form as the message loop until that form
 * closes.
 */
using System;
using System.Windows.Forms;

namespace Cong_GDBHYT
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main_Form());
        }
    }
}
