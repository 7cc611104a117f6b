/*
 * Drives the Windows Installer engine for one package. RunEngine turns off the engine's own UI,
 * enables verbose logging appended to the parameters' log path, installs this object's external UI
 * handler for the given message filter, runs the engine call, and turns a non-success code into a
 * failure. Every outcome, including a logging failure before Started, goes to the report instead
 * of out of the method. The finally block puts back the earlier UI level and handler. Subclasses
 * reuse RunEngine with their own engine call and filter.
 */
using System;
using System.Collections.Specialized;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Installs the package that the parameters name, with their command line and log file.
    /// </summary>
    internal class InstallMsiCommand : MsiCommand {
        public InstallMsiCommand(InstallMsiParameters parameters, ValueSource<bool> canceledState, ProgressCallback progressCallback)
            : base(canceledState, progressCallback) {
            m_parameters = parameters;
            if(m_parameters == null) {
                throw new ArgumentNullException("parameters");
            }
        }
        protected override void Run(NameValueCollection data, Report report) {
            RunEngine(report, MsiInstallLogMode.ExternalUI, "install", () =>
                MsiInterop.MsiInstallProduct(m_parameters.GetMsiFullPath(), m_parameters.GetInstallParameters()));
        }
        protected void RunEngine(Report report, MsiInstallLogMode messageFilter, string action, Func<MsiError> engineCall) {
            IntPtr ignore = IntPtr.Zero;
            // MsiSetInternalUI returns the previous level, which is kept so the finally block can
            // restore it.
            MsiInstallUILevel uiLevel = MsiInterop.MsiSetInternalUI(MsiInstallUILevel.None | MsiInstallUILevel.SourceResOnly, ref ignore);
            MsiInstallUIHandler oldHandler = null;
            bool handlerSet = false;
            try {
                Prepare();
                MsiError logResult = MsiInterop.MsiEnableLog(MsiInstallLogMode.Verbose, m_parameters.GetLogFullPath(), MsiLogAttribute.Append);
                if(logResult != MsiError.Success) {
                    throw new ApplicationException(string.Format("Failed to {0} -- {1}", action, logResult));
                }
                report.Started();
                oldHandler = MsiInterop.MsiSetExternalUI(m_newHandler, messageFilter, IntPtr.Zero);
                // The flag keeps the finally block from restoring a handler when a failure came
                // before one was installed.
                handlerSet = true;
                MsiError error = engineCall();
                if(error != MsiError.Success) {
                    throw new ApplicationException(string.Format("Failed to {0} -- {1}", action, error));
                }
                report.Completed();
            } catch(Exception ex) {
                report.Failed(ex.ToString());
            } finally {
                m_handlersMap.Clear();
                if(handlerSet) {
                    MsiInterop.MsiSetExternalUI(oldHandler, MsiInstallLogMode.None, IntPtr.Zero);
                }
                MsiInterop.MsiSetInternalUI(uiLevel, ref ignore);
            }
        }
        protected InstallMsiParameters m_parameters;
    }
}
