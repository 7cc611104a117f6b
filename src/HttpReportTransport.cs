/*
 * Sends a report by requesting the report string as a URL with an HTTP GET and discarding the
 * response.
 */
using System.Net;

namespace WindowsInstaller {
    public class HttpReportTransport: ReportTransport {
        public void SendReport(string reportData) {
            using(WebClient client = new WebClient()) {
                client.DownloadString(reportData);
            }
        }
    }
}
