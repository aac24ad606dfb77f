/*
 * Starts the Windows Forms application with visual styles and runs Form1 until it closes, which
 * ends the program.
 */
using System;
using System.Data.OleDb;
using System.Windows.Forms;

namespace DbToPPC
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
