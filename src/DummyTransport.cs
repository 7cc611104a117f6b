namespace WindowsInstaller {
    internal class DummyTransport: ReportTransport {
        public void SendReport(string reportData) {
            //no actual implementation, ignoring for the debugging purposes
        }
    }
}
