using System;
using System.Collections.Specialized;
using System.Threading;

namespace WindowsInstaller {
    /// <summary>
    /// Runs its command on a thread of its own with a report made for the handled command name.
    /// </summary>
    public class BaseCommandHandler: Command, CommandHandler {
        public BaseCommandHandler(string commandName, Command command, ReportFactory reportFactory) {
            m_commandName = commandName;
            m_command = command;
            m_reportFactory = reportFactory;
            if(m_commandName == null) {
                throw new ArgumentNullException("commandName");
            }
            if(m_command == null) {
                throw new ArgumentNullException("command");
            }
            if(m_reportFactory == null) {
                throw new ArgumentNullException("reportFactory");
            }
        }
        public string GetHandledCommandName() {
            return m_commandName;
        }
        public void Execute(NameValueCollection data, Report report) {
            try {
                report = m_reportFactory.Create(data, m_commandName);
            } catch(ArgumentException) {
                //the command names no address to report to, so it is refused
                return;
            }
            var thread = new Thread(() => {
                try {
                    m_command.Execute(data, report);
                } catch(Exception ex) {
                    report.Failed(ex.ToString());
                }
            });
            thread.Start();
        }
        private string m_commandName;
        private Command m_command;
        private ReportFactory m_reportFactory;
    }
}
