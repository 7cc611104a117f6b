/*
 * Sets the given canceled state to true and then completes the report; the data is ignored.
 */
using System;
using System.Collections.Specialized;

namespace WindowsInstaller.Commands {
    public class CancelCommand: Command {
        public CancelCommand(ValueConsumer<bool> canceledState) {
            m_canceledState = canceledState;
            if(m_canceledState == null) {
                throw new ArgumentNullException("canceledState");
            }
        }
        public void Execute(NameValueCollection data, Report report) {
            // The state is changed before Completed, so anyone hearing of completion sees it set.
            m_canceledState.SetValue(true);
            report.Completed();
        }
        private ValueConsumer<bool> m_canceledState;
    }
}
