using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace WindowsInstaller {
    class WebReportFactory: ReportFactory {
        public WebReportFactory(string pid, string agentId, List<ReportParameter> reportTemplates) {
            m_reportTemplates = reportTemplates;
            m_pid = pid;
            m_agentId = agentId;
            if (m_reportTemplates == null) {
                throw new ArgumentNullException("reportTemplates");
            }
            if (m_reportTemplates.Count == 0) {
                throw new ArgumentException("reportTemplates is empty.");
            }
            if (m_agentId == null) {
                throw new ArgumentNullException("agentId");
            }
            if (m_pid == null) {
                throw new ArgumentNullException("pid");
            }
        }
        #region ReportFactory Members

        public Report Create(NameValueCollection data, string commandName) {
            WebReport report = new WebReport();

            NameValueCollection reportParameters = new NameValueCollection();
            reportParameters.Add("pid", m_pid);
            reportParameters.Add("agentId", m_agentId);
            reportParameters.Add("action", commandName);
            reportParameters.Add("event", "{0}");

            bool hasValidUrl = false;

            //looking through all report notification endpoints to determine if one ore more would like to be notified
            //about this particular transaction (they defined event url for event endpoint for our command)
            foreach (ReportParameter reportTemplate in m_reportTemplates) {
                string eventReportRequestSignatureName = reportTemplate.GetUrl();
                string eventReportRequestAddress = data.Get(eventReportRequestSignatureName);
                
                //skip reporting, because we probably do not support this particular command's status
                //for this kind of reporting service (no url is defined for this type of report for this command)
                if (eventReportRequestAddress == null || eventReportRequestAddress.Length == 0) {
                    continue;
                }
                hasValidUrl = true;
                //replacing quoting for '?name=value' - for common http requests to '?name2=value' moving out
                //of question mark, because jsp would spot 'name' only.
                String complexUrl = URLComposer.Compose(eventReportRequestAddress, reportParameters);
                report.AddParameter(new ReportParameter(complexUrl, reportTemplate.GetTransport()));
            }
            if (!hasValidUrl) {
                throw new ArgumentException("No valid report URL specified for command '" + commandName + "'.");
            }
            return report;
        }

        private List<ReportParameter> m_reportTemplates = new List<ReportParameter>();
        string m_agentId;
        string m_pid;
        #endregion
    }
}
