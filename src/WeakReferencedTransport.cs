using System;

namespace WindowsInstaller {
    //This class provides possibility to cancel clients notification when notifing class is being destructed
    //While object destruction we should not use any client - use this class to delegate the transport. It does for us.
    internal class WeakReferencedTransport: ReportTransport {
        public WeakReferencedTransport(System.WeakReference weakRefTransport) {
            m_weakRefTransport = weakRefTransport;
            if(m_weakRefTransport == null) {
                throw new ArgumentNullException("Referenced transport.");
            }
            ReportTransport transport = m_weakRefTransport.Target as ReportTransport;
            if(transport == null) {
                throw new Exception("Invalid type specified, expected cast to ReportTransport.");
            }
        }
        public void SendReport(string reportData) {
            ReportTransport transport = m_weakRefTransport.Target as ReportTransport;
            if(transport != null) {
                transport.SendReport(reportData);
            }
        }

        private WeakReference m_weakRefTransport;
    }
}
