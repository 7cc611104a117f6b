using System.Collections.Specialized;

namespace WindowsInstaller {
    /// <summary>
    /// Makes reports that send nothing, for commands nobody waits to hear from.
    /// </summary>
    internal class NoCallbackReportFactory: ReportFactory {
        public Report Create(NameValueCollection data, string commandName) {
            return new DummyReport();
        }
    }
}
