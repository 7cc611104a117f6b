/*
 * Reads the default value of the firefox.exe App Paths key under HKLM and starts that executable.
 * When the key or the value is missing or empty, it throws and leaves the report untouched.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using Microsoft.Win32;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Starts the Firefox that the registry's App Paths entry names.
    /// </summary>
    internal class RunFirefoxCommand : Command {
        const string AppPathKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\firefox.exe";

        public void Execute(NameValueCollection data, Report report) {
            string path;
            using(RegistryKey key = Registry.LocalMachine.OpenSubKey(AppPathKey)) {
                // The empty name reads the key's default value.
                path = key == null ? null : key.GetValue("") as string;
            }
            if(path == null || path.Length == 0) {
                throw new ApplicationException("Firefox is not installed.");
            }
            Process.Start(path);
        }
    }
}
