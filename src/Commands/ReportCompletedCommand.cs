using System.Collections.Specialized;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Completes the report with no result and does nothing else; the data is ignored.
    /// </summary>
    public class ReportCompletedCommand: Command {
        public void Execute(NameValueCollection data, Report report) {
            report.Completed();
        }
    }
}
