/*
 * Writes its fixed value into the model each time it runs, so one instance can set the canceled
 * state and another can clear it. The report is never touched.
 */
using System;
using System.Collections.Specialized;

namespace WindowsInstaller.Commands {
    public class SetActionCanceledStateCommand: Command {
        public SetActionCanceledStateCommand(ValueConsumer<bool> model, bool value) {
            m_model = model;
            m_value = value;
            if(m_model == null) {
                throw new ArgumentNullException("model");
            }
        }
        public void Execute(NameValueCollection data, Report report) {
            m_model.SetValue(m_value);
        }
        private ValueConsumer<bool> m_model;
        private bool m_value;
    }
}
