using System;

namespace WindowsInstaller {
    /// <summary>
    /// Pairs a report address (or the name of the query parameter holding it) with the transport
    /// that delivers reports to it.
    /// </summary>
    public class ReportParameter {
        public ReportParameter(string url, ReportTransport transport) {
            m_url = url;
            m_transport = transport;
            if(m_url == null) {
                throw new ArgumentNullException("url");
            }
            if(m_transport == null) {
                throw new ArgumentNullException("transport");
            }
        }
        public string GetUrl() {
            return m_url;
        }
        public ReportTransport GetTransport() {
            return m_transport;
        }
        private string m_url;
        private ReportTransport m_transport;
    }
}
