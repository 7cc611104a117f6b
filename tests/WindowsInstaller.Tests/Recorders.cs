/*
 * Fakes for the report, transport and command interfaces. Each turns every call into a string in a
 * public list, so tests can compare what was sent with plain string arrays.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace WindowsInstaller.Tests {
    // Records what the code under test sends, for the tests to read.
    internal class RecordingReport : Report {
        public readonly List<string> Events = new List<string>();
        public void Started() { Events.Add("started"); }
        public void Completed() { Events.Add("completed"); }
        public void Completed(string result) { Events.Add("completed " + result); }
        /// <summary>
        /// Only the fact of a failure is recorded, not its reason.
        /// </summary>
        public void Failed(string reason) { Events.Add("failed"); }
        public void Cancelled() { Events.Add("cancelled"); }
        /// <summary>
        /// Keeps only the percentage and the action text, as in "25% Copy"; details are dropped.
        /// </summary>
        public void Progress(ulong percents, string actionText, string actionDetailsText) { Events.Add(percents + "% " + actionText); }
        /// <summary>
        /// Log lines below error level are ignored so they do not disturb the event list.
        /// </summary>
        public void Log(int logLevel, string log) { }
        public void LogInfo(string log) { }
        public void LogWarning(string log) { }
        public void LogError(string log) { Events.Add("error"); }
    }

    internal class RecordingTransport : ReportTransport {
        public readonly List<string> Sent = new List<string>();
        public void SendReport(string reportData) { Sent.Add(reportData); }
    }

    internal class Step : Command {
        /// <summary>
        /// The trace list is shared between steps, so a test can read the order in which they ran.
        /// </summary>
        public Step(List<string> trace, string name, bool fails = false) { m_trace = trace; m_name = name; m_fails = fails; }
        public void Execute(NameValueCollection data, Report report) {
            // The name is added before the throw, so a failing step also appears in the trace.
            m_trace.Add(m_name);
            if(m_fails) {
                throw new InvalidOperationException(m_name);
            }
        }
        private List<string> m_trace;
        private string m_name;
        private bool m_fails;
    }
}
