/*
 * Fans one report out to a list of transports, in the order they were added; null transports are
 * ignored when added.
 */
using System;
using System.Collections.Generic;

namespace WindowsInstaller {
    internal class ComplexTransport: ReportTransport {
        public void Add(ReportTransport delegatedTransport) {
            if(delegatedTransport == null) {
                return;
            }
            m_transports.Add(delegatedTransport);
        }
        public void SendReport(string reportData) {
            foreach(ReportTransport transport in m_transports) {
                // Each transport's exception is ignored, so one failing transport does not keep
                // the later ones from receiving the report.
                try {
                    transport.SendReport(reportData);
                } catch (Exception) {
                    //swallow
                }
            }

        }
        private List<ReportTransport> m_transports = new List<ReportTransport>();
    }
}
