/*
 * Runs installer commands. A transaction runs a list of commands and then either its commit list
 * or its rollback list. An abstract base drives the Windows Installer engine for its subclasses:
 * it checks a shared canceled flag before running and on each engine message, hands the progress
 * callback the current report, and routes engine messages by kind to handlers. Uninstalling
 * follows a fixed order: switch off the engine's own UI, fill the handler map, log verbosely to a
 * temp file, look up the product, install the external UI handler, configure the product as
 * absent, then restore the previous UI settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
namespace WindowsInstaller.Commands {
    /// <summary>
    /// Groups commands into one unit that either finishes with its commit commands or, after a
    /// failure, runs its rollback commands.
    /// </summary>
    public class TransactionCommand : Command {
        /// <summary>
        /// Main commands run in the order they are added; null is rejected so no list ever holds
        /// one.
        /// </summary>
        public void Add(Command command) {
            if(command == null) {
                throw new ArgumentNullException("command");
            }
            m_commands.Add(command);
        }
        /// <summary>
        /// Rollback commands run only after a main command throws, and every one of them runs no
        /// matter how many main commands had finished before the failure.
        /// </summary>
        public void AddRollback(Command command) {
            if(command == null) {
                throw new ArgumentNullException("command");
            }
            m_rollBackCommands.Add(command);
        }
        /// <summary>
        /// Commit commands run only when every main command returned without throwing.
        /// </summary>
        public void AddCommit(Command command) {
            if(command == null) {
                throw new ArgumentNullException("command");
            }
            m_commitCommands.Add(command);
        }
        /// <summary>
        /// Example: with main commands A, B, C and B throwing, C is skipped, the error is logged,
        /// all rollback commands run and no commit command runs; with no exception, the commit
        /// commands run after C.
        /// </summary>
        public void Execute(NameValueCollection data, Report report) {
            // Without a report nothing runs at all, neither main, rollback nor commit commands.
            if(report == null) return;
            try {
                foreach(Command command in m_commands) {
                    command.Execute(data, report);
                }
            } catch(Exception ex) {
                // The first exception stops the remaining main commands; its full text, stack
                // trace included, goes to the report before rolling back.
                report.LogError(ex.ToString());
                DoRollback(data, report);
                // Returning here keeps the commit commands from running after a rollback.
                return;
            }
            DoCommit(data, report);
        }
        /// <summary>
        /// An exception from a rollback command is logged and ends the rollback, so the later
        /// rollback commands are skipped; it is not rethrown, so Execute still returns normally.
        /// </summary>
        private void DoRollback(NameValueCollection data, Report report) {
            try {
                foreach(Command command in m_rollBackCommands) {
                    command.Execute(data, report);
                }
            } catch(Exception ex) {
                report.LogError(ex.ToString());
            }
        }
        /// <summary>
        /// Same handling as the rollback: the first failing commit command is logged and the
        /// remaining commit commands are skipped.
        /// </summary>
        private void DoCommit(NameValueCollection data, Report report) {
            try {
                foreach(Command command in m_commitCommands) {
                    command.Execute(data, report);
                }
            } catch(Exception ex) {
                report.LogError(ex.ToString());
            }
        }
        /// <summary>
        /// The three lists are separate so each phase runs only its own commands, always in
        /// insertion order.
        /// </summary>
        List<Command> m_commands = new List<Command>();
        List<Command> m_rollBackCommands = new List<Command>();
        List<Command> m_commitCommands = new List<Command>();
    }
    /// <summary>
    /// Shared by the commands that drive the Windows Installer engine: the engine's messages go
    /// through the handler map, and a set canceled state stops the engine.
    /// </summary>
    internal abstract class MsiCommand : Command {
        /// <summary>
        /// The delegate is built once and kept in a field, which keeps it reachable for as long as
        /// the engine may call back through it.
        /// </summary>
        protected MsiCommand(ValueSource<bool> canceledState, ProgressCallback progressCallback) {
            m_progressCallback = progressCallback;
            m_canceledState = canceledState;
            m_newHandler = new MsiInstallUIHandler(OnHandle);

            if(m_progressCallback == null) {
                throw new ArgumentNullException("progressCallback");
            }
            if(m_canceledState == null) {
                throw new ArgumentNullException("canceledState");
            }
        }
        /// <summary>
        /// Stores the report for the message callback, so OnHandle can report a cancel that happens
        /// while the engine is running.
        /// </summary>
        public void Execute(NameValueCollection data, Report report) {
            m_report = report;
            if(m_report == null) return;
            // The progress callback gets this report before Run, so progress from the engine goes
            // to the report of the current command.
            m_progressCallback.SetReport(m_report);
            // A cancel set before starting reports Cancelled and never calls Run.
            if(m_canceledState.GetValue()) {
                m_report.Cancelled();
                return;
            }
            Run(data, m_report);
        }
        protected abstract void Run(NameValueCollection data, Report report);
        /// <summary>
        /// Reads the value stored under the "productId" key; a missing or empty value ends the
        /// command with a generic exception.
        /// </summary>
        protected static string GetUpgradeCode(NameValueCollection data) {
            string productId = data.Get("productId");
            if(productId == null || productId.Length == 0) {
                throw new Exception("Internal error.");
            }
            return productId;
        }
        /// <summary>
        /// Maps every expected message kind to a handler whose number is what OnHandle gives back
        /// to the engine.
        /// </summary>
        protected virtual void Prepare() {
            // Clearing first matters because Dictionary.Add throws on a key that is already
            // present, and Prepare can run more than once for one command.
            m_handlersMap.Clear();
            // Most kinds return 1, while out-of-disk-space, files-in-use and resolve-source
            // messages return 0.
            int ignore = 1;
            int stop = 0;
            m_handlersMap.Add(MsiInstallMessage.Info, new DummyMessageHandler(ignore));
            m_handlersMap.Add(MsiInstallMessage.Initialize, new DummyMessageHandler(ignore));
            m_handlersMap.Add(MsiInstallMessage.ShowDialog, new DummyMessageHandler(ignore));
            m_handlersMap.Add(MsiInstallMessage.Terminate, new DummyMessageHandler(ignore));
            m_handlersMap.Add(MsiInstallMessage.User, new DummyMessageHandler(ignore));
            m_handlersMap.Add(MsiInstallMessage.Error, new DummyMessageHandler(ignore));
            m_handlersMap.Add(MsiInstallMessage.FatalExit, new DummyMessageHandler(ignore));
            m_handlersMap.Add(MsiInstallMessage.Warning, new DummyMessageHandler(ignore));

            // Only action data, action start and progress messages reach the progress callback;
            // the others just return their fixed value.
            m_handlersMap.Add(MsiInstallMessage.ActionData, new ActionDataMessageHandler(ignore, m_progressCallback));
            m_handlersMap.Add(MsiInstallMessage.ActionStart, new ActionMessageHandler(ignore, m_progressCallback));
            m_handlersMap.Add(MsiInstallMessage.CommonData, new DummyMessageHandler(ignore));
            m_handlersMap.Add(MsiInstallMessage.Progress, new ProgressMessageHandler(ignore, m_progressCallback));

            m_handlersMap.Add(MsiInstallMessage.OutOfDiskSpace, new DummyMessageHandler(stop));
            m_handlersMap.Add(MsiInstallMessage.FilesInUse, new DummyMessageHandler(stop));
            m_handlersMap.Add(MsiInstallMessage.ResolveSource, new DummyMessageHandler(stop));
        }
        /// <summary>
        /// Called by the engine for each message; every path returns an int, and exceptions are
        /// caught here so none travels back into the native caller.
        /// </summary>
        private int OnHandle(IntPtr handle, uint messageType, string message) {
            try {
                // The cancel flag is checked on every message, so a cancel set during the run
                // stops the engine at its next message, and each call made while the flag is set
                // reports Cancelled.
                if(m_canceledState.GetValue()) {
                    if(m_report != null) {
                        m_report.Cancelled();
                    }
                    return (int)DialogResult.Cancel; // IDCANCEL: the engine stops with 1602
                }
                // Keeps only the top byte of the message type, which selects the message kind; the
                // low bits are dropped before the lookup.
                MsiInstallMessage messageKind = (MsiInstallMessage)(messageType & 0xFF000000u);
                MessageHandler handler = null;
                // A kind missing from the map shows a message box and returns 0.
                if(!m_handlersMap.TryGetValue(messageKind, out handler)) {
                    MessageBox.Show(string.Format("Not found for action {0}", messageType));
                    return 0;

                }
                if(handler == null) {
                    MessageBox.Show(string.Format("Null for action {0}", messageType));
                    return 0;
                }
                return handler.Handle(message);
            } catch(Exception ex) {
                MessageBox.Show(ex.ToString());
            }
            return 0;
        }
        /// <summary>
        /// Index 0 asks only for the first product related to the upgrade code.
        /// </summary>
        internal static string GetProductId(string upgradeCode) {
            string productId = new string(' ', 39); // GUID size + \0
            MsiError error = MsiInterop.MsiEnumRelatedProducts(upgradeCode, 0, 0, productId);
            // No related product yields an empty string rather than an error.
            if(error == MsiError.NoMoreItems) {
                return "";
            }
            // Any other engine result ends the lookup with an exception carrying the error value.
            if(error != MsiError.Success) {
                throw new ApplicationException(string.Format("Failed to uninstall -- {0}", error));
            }
            return productId.Trim();
        }
        protected Report m_report;
        protected ProgressCallback m_progressCallback;
        protected ValueSource<bool> m_canceledState;
        protected MsiInstallUIHandler m_newHandler;
        protected Dictionary<MsiInstallMessage, MessageHandler> m_handlersMap = new Dictionary<MsiInstallMessage, MessageHandler>();
    }
    /// <summary>
    /// Removes the product found through the upgrade code given in the command data, writing the
    /// engine's log to a temp file whose path goes to the log consumer.
    /// </summary>
    internal class UninstallMsiCommand : MsiCommand {
        public UninstallMsiCommand(ValueSource<bool> canceledState, ValueConsumer<string> logFileConsumer, ProgressCallback progressCallback)
            : base(canceledState, progressCallback) {
            m_logFileConsumer = logFileConsumer;

            if(m_logFileConsumer == null) {
                throw new ArgumentNullException("logFileConsumer");
            }
        }
        /// <summary>
        /// The data value is treated as an upgrade code and turned into a product code inside
        /// UninstallMsi.
        /// </summary>
        protected override void Run(NameValueCollection data, Report report) {
            string productId = GetUpgradeCode(data);
            Prepare();
            UninstallMsi(productId, report);
        }
        private void ExecuteUninstall(string productId) {
            // Absent removes the product, and REBOOT=ReallySuppress keeps the engine from
            // restarting the machine; any result other than success throws.
            MsiError error = MsiInterop.MsiConfigureProductEx(productId, MsiInstallLevel.Default, MsiInstallState.Absent, "REBOOT=ReallySuppress");
            if(error != MsiError.Success) {
                throw new ApplicationException(string.Format("Failed to uninstall -- {0}", error));
            }
        }

        private void UninstallMsi(string upgradeCode, Report report) {
            IntPtr ignore = IntPtr.Zero;
            // Turns off the engine's own UI except source resolution and keeps the previous level
            // so the finally block can restore it.
            MsiInstallUILevel uiLevel = MsiInterop.MsiSetInternalUI(MsiInstallUILevel.None | MsiInstallUILevel.SourceResOnly, ref ignore);
            MsiInstallUIHandler oldHandler = null;
            // Records whether the external handler was installed, so the finally block restores
            // the old one only in that case.
            bool handlerSet = false;
            try {
                Prepare();
                // GetTempFileName creates an empty file; the consumer gets its path before logging
                // starts, and the engine appends its verbose log to that file.
                string logFile = System.IO.Path.GetTempFileName();
                m_logFileConsumer.SetValue(logFile);
                if(logFile != null && logFile.Length > 0) {
                    MsiError logResult = MsiInterop.MsiEnableLog(MsiInstallLogMode.Verbose, logFile, MsiLogAttribute.Append);
                    if(logResult != MsiError.Success) {
                        throw new ApplicationException(string.Format("Failed to uninstall -- {0}", logResult));
                    }
                }
                // The product lookup runs before Started, so a lookup failure is reported as
                // Failed with no Started before it.
                string productId = GetProductId(upgradeCode);
                report.Started();
                oldHandler = MsiInterop.MsiSetExternalUI(m_newHandler, MsiInstallLogMode.ExternalUI, IntPtr.Zero);
                handlerSet = true;
                ExecuteUninstall(productId);
                report.Completed();
            } catch(Exception ex) {
                // Failures are reported through Failed and not rethrown, so an enclosing
                // TransactionCommand sees the command return normally and goes on to its commit
                // commands.
                report.Failed(ex.ToString());
            } finally {
                // Cleanup runs on success and failure alike: the map is emptied, the previous
                // external handler is put back if one was replaced, and the saved internal UI
                // level is restored.
                m_handlersMap.Clear();
                if(handlerSet) {
                    MsiInterop.MsiSetExternalUI(oldHandler, MsiInstallLogMode.None, IntPtr.Zero);
                }
                MsiInterop.MsiSetInternalUI(uiLevel, ref ignore);
            }
        }
        private ValueConsumer<string> m_logFileConsumer;
    }
}
