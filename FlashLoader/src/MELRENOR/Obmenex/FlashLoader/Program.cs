/*
 * Entry point: turns on visual styles and GDI text rendering, which must happen before any form
 * exists, then runs Form1 on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace Talvevan.MELRENOR.Obmenex.FlashLoader
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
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
