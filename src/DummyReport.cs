using System;

namespace WindowsInstaller {
    /// <summary>
    /// This report just disposes all data being sent, has no real value.
    /// </summary>
    internal class DummyReport : Report {
        public void Started() {
            //do nothing
        }
        public void Completed() {
            //do nothing
        }
        public void Completed(string result) {
            //do nothing
        }
        public void Failed(string reason) {
            //do nothing
        }
        public void Cancelled() {
            //do nothing
        }
        public void Progress(ulong percents, string actionText, string actionDetailsText) {
            //do nothing
        }
        public void Log(int logLevel, string log) {
            //do nothing
        }
        public void LogInfo(string log) {
            //do nothing
        }
        public void LogWarning(string log) {
            //do nothing
        }
        public void LogError(string log) {
            //do nothing
        }
        public void SendLog(string logLevel, string log) {
            //do nothing
        }
    }
}
