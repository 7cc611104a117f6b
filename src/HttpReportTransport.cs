using System.Net;

namespace WindowsInstaller {
    public class HttpReportTransport: ReportTransport {
        public void SendReport(string reportData) {
            m_client.DownloadString(reportData);
        }
        private WebClient m_client = new WebClient();
    }
}
