/*
 * Starts the application by enabling visual styles and running the detection wizard until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace MelneRa
{
    static class Program
    {
        // 程序入口：直接打开检测向导
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new WizardForm());
        }
    }
}
