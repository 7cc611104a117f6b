/*
 * Supplies the pieces an installer run is built from. These are a thread-safe running flag, a
 * temp-file log of reports and redirected values, and handlers that turn Windows Installer
 * messages into progress callback calls. There is also a handler that answers a source request by
 * copying the package to the temp folder, install parameters built from an XML config file, and a
 * callback that turns engine counts into percentages for a report. The message handlers share one
 * callback, so increments count only after a reset message, and nothing is reported until a report
 * is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace WindowsInstaller {
    /// <summary>
    /// Running flag read and written under one lock, so any thread sees the latest Start or Finish.
    /// </summary>
    public class ActionState {
        public bool IsRunning() {
            lock(m_lock) {
                return m_isRunning;
            }
        }
        public void Start() {
            SetRunningState(true);
        }
        public void Finish() {
            SetRunningState(false);
        }
        private void SetRunningState(bool value) {
            lock(m_lock) {
                m_isRunning = value;
            }
        }
        object m_lock = new object();
        bool m_isRunning = false;
    }

    /// <summary>
    /// Writes each sent report and each redirected value into a new temp file, framed by separator
    /// lines and flushed at once so the text reaches the file immediately.
    /// </summary>
    internal class LoggingReportTransport: ReportTransport, ValueConsumer<string> {
        public LoggingReportTransport() {
            string fileName = Path.GetTempFileName();
            m_writer = new StreamWriter(fileName, false);
        }
        public void SendReport(string reportData) {
            m_writer.WriteLine(@"------------ Sending ----------------------");
            m_writer.WriteLine(reportData);
            m_writer.WriteLine(@"-------------------------------------------");
            m_writer.Flush();
        }
        public void SetValue(string value) {
            m_writer.WriteLine(@"------------ Redirected To ----------------------");
            m_writer.WriteLine(value);
            m_writer.WriteLine(@"-------------------------------------------");
            m_writer.Flush();
        }

        StreamWriter m_writer;
    }

    public class ActionDataMessageHandler: MessageHandler {
        public ActionDataMessageHandler(int valueToReturn, ProgressCallback progressCallback) {
            m_valueToReturn = valueToReturn;
            m_progressCallback = progressCallback;
            if(m_progressCallback == null) {
                throw new ArgumentNullException("progressCallback");
            }
        }
        /// <summary>
        /// Passes the message text unchanged to the callback as action details and returns the
        /// value it was built with.
        /// </summary>
        public int Handle(string message) {
            m_progressCallback.SetActionDetails(message);
            return m_valueToReturn;
        }
        private int m_valueToReturn;
        private ProgressCallback m_progressCallback;
    }
    public class ActionMessageHandler: MessageHandler {
        public ActionMessageHandler(int valueToReturn, ProgressCallback progressCallback) {
            m_valueToReturn = valueToReturn;
            m_progressCallback = progressCallback;
            if(m_progressCallback == null) {
                throw new ArgumentNullException("progressCallback");
            }
        }
        public int Handle(string message) {
            // Keeps the text after the last '.', so "InstallFiles. Copying files" gives " Copying
            // files" with its leading space; text without a dot is passed whole, because
            // LastIndexOf returns -1.
            m_progressCallback.SetAction(message.Substring(message.LastIndexOf(".") + 1));
            return m_valueToReturn;
        }
        private int m_valueToReturn;
        private ProgressCallback m_progressCallback;
    }
    /// <summary>
    /// This handler only returns received value, has no real implementation.
    /// </summary>
    public class DummyMessageHandler: MessageHandler {
        public DummyMessageHandler(int valueToReturn) {
            m_valueToReturn = valueToReturn;
        }
        public int Handle(string message) {
            return m_valueToReturn;
        }
        private int m_valueToReturn;
    }
    public class ProgressMessageHandler: MessageHandler {

        public ProgressMessageHandler(int valueToReturn, ProgressCallback callback) {
            m_valueToReturn = valueToReturn;
            m_callback = callback;
            if(m_callback == null) {
                throw new ArgumentNullException("progressCallback");
            }
        }
        /// <summary>
        /// Collects the number after each "n: " label, in order; a field counts only when
        /// whitespace follows its number, so "1: 0 2: 1500 3: 0 " gives ["0", "1500", "0", null].
        /// More than four fields gives null, which Handle treats as a message to ignore.
        /// </summary>
        private string[] ParseSourceString(string s) {
            string[] parts = new string[4];
            Regex reg = new Regex(@"\d:\s\d+\s"); //like '1: 150'
            MatchCollection mc = reg.Matches(s);
            int i = 0;
            foreach (Match match in mc) {
                if(i >= 4) { //we support only up to 4 (that's enough for now)
                    return null;
                }
                parts[i++] = match.Value.Substring(match.Value.IndexOf(':') + 2).Trim();
            }
            return parts;
        }
        public int Handle(string message) {
            string[] parts = ParseSourceString(message);
            if(parts == null || parts[0] == null) {
                return m_valueToReturn;
            }
            // Only the first character of field 1 selects the case. Type 0 resets: "1: 0 2: 1500
            // 3: 0 " sets maximum 1500, forward direction and value 0. Type 2 adds field 2: after
            // that reset, "1: 2 2: 150 " moves the value to 150, which is 10 percent.
            switch (parts[0][0]) {
                case '0':
                    m_callback.SetMaximum(int.Parse(parts[1]));
                    m_callback.SetInverse(parts[2][0] == '1');
                    m_callback.Reset();
                    m_inited = true;
                    break;
                case '2':
                    // Increments arriving before the first reset are dropped, since no total is
                    // known yet.
                    if (m_inited) {
                        m_callback.ChangeValue(int.Parse(parts[1]));
                    }
                    break;
            }
            return m_valueToReturn;
        }
        int m_valueToReturn;
        bool m_inited;
        ProgressCallback m_callback;
    }


    public class ResolveSourceMessageHandler: MessageHandler {
        InstallMsiParameters m_msiParameters;
        ValueConsumer<string> m_newFileRegistry;

        public ResolveSourceMessageHandler(InstallMsiParameters msiParameters, ValueConsumer<string> newFileRegistry) {
            m_msiParameters = msiParameters;
            m_newFileRegistry = newFileRegistry;
            if (m_msiParameters == null) {
                throw new ArgumentNullException("Msi parameters");
            }
            if (m_newFileRegistry == null) {
                throw new ArgumentNullException("File registry");
            }
        }
        private List<string> ParseSourceString(string s) {
            List<string> constants = new List<string>();
            // Unlike the progress parser, a field may hold any non-space text, so the second field
            // can be a file name.
            Regex reg = new Regex(@"\d:\s\S+\s");
            MatchCollection mc = reg.Matches(s);
            foreach (Match match in mc) {
                constants.Add(match.Value.Substring(match.Value.IndexOf(':') + 2).Trim());
            }
            return constants;
        }

        /// <summary>
        /// Copies the package into the temp folder under the requested name, records that path
        /// before copying, and returns 1 to the engine. File.Copy does not overwrite, so an
        /// existing file of that name makes it throw.
        /// </summary>
        public int Handle(string message) {
            List<string> parts = ParseSourceString(message);
            if (parts.Count < 2) {
                throw new ApplicationException("Internal error: handled resolve-source message does not contain source name. '" + message + "'.");
            }
            String fileName = parts[1];
            if (fileName == null) {
                throw new ApplicationException("Internal error: required file-name is absent in resolve-source message");
            }
            if (fileName.Length == 0) {
                throw new ApplicationException("Internal error: required file-name is empty in resolve-source message");
            }
            // Path.GetTempPath ends with a separator, so plain concatenation gives a path inside
            // the temp folder.
            fileName = Path.GetTempPath() + fileName;
            m_newFileRegistry.SetValue(fileName);
            File.Copy(m_msiParameters.GetMsiFullPath(), fileName);
            return 1;
        }
    }

    public class ModelBasedInstallMsiParameters: InstallMsiParameters {
        public ModelBasedInstallMsiParameters(ValueSource<string> msiFileName, ValueSource<string> msiParametersSource, ValueConsumer<string> logFileName, string agentId) {
            m_msiFileName = msiFileName;
            m_msiParametersSource = msiParametersSource;
            m_logFileName = logFileName;
            m_agentId = agentId;
            if(m_agentId == null) {
                throw new ArgumentNullException("agentId");
            }
            if(m_agentId.Length == 0) {
                throw new ArgumentException("AgentId is empty.");
            }
            if(m_msiFileName == null) {
                throw new ArgumentNullException("msiFileName");
            }
            if(m_logFileName == null) {
                throw new ArgumentNullException("logFileName");
            }
            if(m_msiParametersSource == null) {
                throw new ArgumentNullException("msiParametersSource");
            }
        }
        public string GetMsiFullPath() {
            return m_msiFileName.GetValue();
        }
        public string GetInstallParameters() {
            // Example: a source value of " A=1 B=2 " and agent id x give "A=1 B=2 AGENT_ID=x"; an
            // empty source gives " AGENT_ID=x".
            return m_msiParametersSource.GetValue().Trim() + " AGENT_ID=" + m_agentId;
        }
        public string GetLogFullPath() {
            // Each call creates a new empty temp file and reports its path to the consumer, so
            // repeated calls yield different paths.
            string fileName = Path.GetTempFileName();
            m_logFileName.SetValue(fileName);
            return fileName;
        }
        private ValueSource<string> m_msiFileName;
        private ValueSource<string> m_msiParametersSource;
        private ValueConsumer<string> m_logFileName;
        private string m_agentId;
    }
    public class MsiParametersSource: ValueSource<string> {
        public MsiParametersSource(ValueSource<string> configFileName) {
            m_configFileName = configFileName;
            if (m_configFileName == null) {
                throw new ArgumentNullException("configFileName");
            }
        }
        public string GetValue() { //format is "name=<value> name=<value>"
            string fileName = m_configFileName.GetValue();
            if (fileName == null || fileName.Length == 0 || !File.Exists(fileName)) {
                return "";
            }
            FileStream stream = null;
            try {
                string result = "";
                stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                using (XmlReader reader = XmlReader.Create(stream)) {
                    if (reader.ReadToFollowing("parameter")) {
                        do {
                            string name = reader.GetAttribute("name");
                            string value = reader.ReadInnerXml().Trim();
                            result += name + "=" + value + " ";
                        } while ((reader.NodeType == XmlNodeType.Element && reader.Name == "parameter") ||
                            reader.ReadToNextSibling("parameter")); // ReadInnerXml may have moved onto the next one
                    }
                }
                return result;
            } catch (Exception e) {
                throw e;
            } finally {
                // The stream is closed whether reading succeeds or throws.
                if (stream != null) {
                    stream.Close();
                }
            }
        }
        private ValueSource<string> m_configFileName;
    }
    /// <summary>
    /// Keeps progress state under one lock and sends the percentage, action and details to the
    /// current report on every change except SetMaximum and SetInverse.
    /// </summary>
    public class ReportingProgressCallback: ProgressCallback {
        public void SetAction(string action) {
            lock(m_sync) {
                m_action = action;
            }
            SendOnChange();
        }
        public void SetActionDetails(string actionDetails) {
            lock(m_sync) {
                m_actionDetails = actionDetails;
            }
            SendOnChange();
        }
        public void SetMaximum(long value) {
            lock(m_sync) {
                m_maximum = value;
            }
        }
        public void SetValue(long progressValue) {
            lock(m_sync) {
                m_value = progressValue;
            }
            SendOnChange();
        }
        public void ChangeValue(long changeBy) {
            lock(m_sync) {
                if(m_isInverse) {
                    m_value -= changeBy;
                } else {
                    m_value += changeBy;
                }
            }
            SendOnChange();
        }
        public void SetInverse(bool isInverse) {
            lock(m_sync) {
                m_isInverse = isInverse;
            }
        }
        public void Reset() {
            lock(m_sync) {
                // In inverse mode the value counts down from the maximum, so a reset reports 100
                // percent and each increment lowers it.
                if(m_isInverse) {
                    m_value = m_maximum;
                } else {
                    m_value = 0;
                }
            }
            SendOnChange();
        }
        private void SendOnChange() {
            lock(m_sync) {
                // Example: maximum 1500 and value 150 give 150 / 1500 * 100 = 10; a maximum of 0
                // or less gives 0. The report is called with the lock held, so progress calls
                // reach it one at a time.
                ulong percents = (ulong)(m_maximum > 0 ? (m_value / (float)m_maximum * 100) : 0);
                if(m_report == null){
                    return;
                }
                m_report.Progress(percents, m_action, m_actionDetails);
            }
        }
        public void SetReport(Report report) {
            lock(m_sync) {
                m_report = report;
            }
        }

        bool m_isInverse;
        long m_maximum;
        long m_value;
        string m_action;
        string m_actionDetails;
        Report m_report;
        object m_sync = new object();
    }
}
