/*
 * Runs the added commands one after another, in order, with the same data and report. An exception
 * from one skips the rest and leaves Execute.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace WindowsInstaller {
    public class ComplexCommand: Command {
        public void Add(Command command) {
            if(command == null) {
                throw new ArgumentNullException("command");
            }
            m_commands.Add(command);
        }
        public void Execute(NameValueCollection data, Report report) {
            foreach(Command command in m_commands) {
                command.Execute(data, report);
            }
        }
        private List<Command> m_commands = new List<Command>();
    }
}
