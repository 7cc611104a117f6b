/*
 * Restarts Windows through WindowsController. The data and the report are ignored, and a failed
 * exit throws out of Execute.
 */
using System.Collections.Specialized;
using WindowsInstaller.WindowsController;

namespace WindowsInstaller.Commands {
    internal class RebootCommand : Command {
        public void Execute(NameValueCollection data, Report report) {
            WindowsController.WindowsController.ExitWindows(RestartOptions.Reboot);
        }
    }
}
