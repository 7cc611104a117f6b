/*
 * Holds the notifier only weakly, so one that has been collected is skipped without a word. The
 * data and the report are ignored, and the report is never completed here.
 */
using System;
using System.Collections.Specialized;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Tells the referenced ActionNotifier, while it lives, of an action's new state.
    /// </summary>
    public class ActionNotifyCommand: Command {
        /// <summary>
        /// Only the reference itself must be non-null; its target may already be gone.
        /// </summary>
        public ActionNotifyCommand(WeakReference notifier, ActionType type) {
            m_notifier = notifier;
            m_type = type;
            if(m_notifier == null) {
                throw new ArgumentNullException("notifier");
            }
        }
        public void Execute(NameValueCollection data, Report report) {
            ActionNotifier notifier = m_notifier.Target as ActionNotifier;
            if(notifier != null) {
                notifier.Notify(m_type);
            }
        }
        private WeakReference m_notifier;
        private ActionType m_type;
    }
}
