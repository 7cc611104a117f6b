/*
 * Runs the installer form, given the command-line arguments, in a message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace WindowsInstaller
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new InstallerForm(args));
        }
    }
}
