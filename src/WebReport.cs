/*
 * Turns report events into URLs, one per registered template. Each template's URL gets the event
 * name put in place of {0}, has event-specific query text appended, and goes to that template's
 * transport.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace WindowsInstaller {
    internal class WebReport: Report {
        /// <summary>
        /// Example: template "a?event={0}" and Progress(10, "Copy", "") send
        /// "a?event=progress&amp;percents=10&amp;text=Copy". A transport exception stops the
        /// remaining templates and reaches the caller.
        /// </summary>
        private void Send(string reportEvent, string additionalData) {
            foreach (ReportParameter reportTemplate in m_reportTemplates) {
                reportTemplate.GetTransport().SendReport(string.Format(reportTemplate.GetUrl(), reportEvent) + additionalData);
            }
        }

        public void AddParameter(ReportParameter reportParameter) {
            if (reportParameter == null) {
                throw new ArgumentNullException("reportParameter");
            }

            m_reportTemplates.Add(reportParameter);
        }

        List<ReportParameter> m_reportTemplates = new List<ReportParameter>();

        #region Report Members

        public void Started() {
            Send("started", "");
        }

        public void Completed() {
            Send("finished", "&result=success");
        }

        public void Completed(string result) {
            // The result text is appended as given, without encoding.
            Send("finished", "&result=success&" + result);
        }


        public void Failed(string reason) {
            Send("finished", "&result=failed&failReason=" + EncodeForURL(reason));
        }

        public void Cancelled() {
            Send("cancelled", "");
        }

        public void Progress(ulong percents, string actionText, string actionDetailsText) {
            string additional = "&percents=" + percents + "&text=" + EncodeForURL(actionText);
            if (actionDetailsText != null && actionDetailsText.Length > 0) {
                additional += "&details=" + EncodeForURL(actionDetailsText);
            }
            Send("progress", additional);
        }

        /// <summary>
        /// Sends nothing; only LogInfo, LogWarning and LogError reach the transports.
        /// </summary>
        public void Log(int logLevel, string log) {
            //for now the log level is not supported, but maybe implemented in the future
        }

        public void LogInfo(string log) {
            SendLog("info", log);
        }

        public void LogWarning(string log) {
            SendLog("warning", log);
        }
        public void LogError(string log) {
            SendLog("error", log);
        }
        private void SendLog(string logLevel, string log) {
            Send("log", "&level=" + logLevel + "&text=" + EncodeForURL(log));
        }
        private string EncodeForURL(string value) {
            // HttpUtility.UrlEncode turns spaces into '+' and leaves '!', '(', ')' and '*' as they
            // are; the replacements percent-encode those four characters.
            string encodedValue = HttpUtility.UrlEncode(value);
            //avoid encoding of simple characters from the old html encoding rules (this particular crap feature caused not complete
            //conversion from html to url-encoding
            return encodedValue
                .Replace("!", "%21")
                .Replace("(", "%28")
                .Replace(")", "%29")
                .Replace("*", "%2a");
        }
        #endregion
    }
}
