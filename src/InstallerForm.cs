using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Web;
using System.Collections.Specialized;

namespace WindowsInstaller
{
    public class InstallerForm : Form, ActionNotifier, ReportTransport, FatalErrorHandler
    {
        public class WebWidgetNavigator {
            public WebWidgetNavigator(WebBrowser webWidget, string fileName) {
                m_fileName = fileName;
                m_webWidget = webWidget;
            }

            public void NavigateTo(string url)
            {
                if (m_webWidget.InvokeRequired) {
                    m_webWidget.Invoke((MethodInvoker)delegate { 
                        m_webWidget.Navigate(url); 
                    });
                } else {
                        m_webWidget.Navigate(url);
                }
            }

            private void ShowConnectionError(string error)
            {
                try {
                    m_webWidget.Navigate(m_fileName);
                } catch (Exception ex) {
                    ex.ToString();
                }
            }

            private WebBrowser  m_webWidget;
            private string      m_fileName;
        }

        private class ArgumentHandler
        {
            public ArgumentHandler(string argumentPrefix, ValueConsumer<string> model)
            {
                m_argumentPrefix = argumentPrefix;
                m_model = model;

                if(m_argumentPrefix == null) {
                    throw new ArgumentNullException("argument prefix");
                }

                if (m_argumentPrefix.Length == 0) {
                    throw new ArgumentException("argument prefix is empty");
                }

                if (m_model == null) {
                    throw new ArgumentNullException("Argument model");
                }
            }

            public bool IsHandled(string argument)
            {
                int position = argument.IndexOf(m_argumentPrefix);

                if (position < 0) {
                    return false;
                }

                var value = 
                    argument.Substring(Math.Min(argument.Length, position + m_argumentPrefix.Length +1));

                m_model.SetValue(value);

                return true;
            }

            private string           m_argumentPrefix;
            private ValueConsumer<string>  m_model;
        }

        private string m_productionInitialUrlTemplate =
            "http://service.installer.example/install.php?agentId={0}&version={1}&os=windows&lang=en";

        private string m_devInitialUrlTemplate =
            "http://dev.service.installer.example/install.php?agentId={0}&version={1}&os=windows&lang=en";

        const string m_utmTail =
            "&utm_source=pc_build&utm_medium=product_site&utm_campaign=Windows";

        public InstallerForm(string[] args)
        {
            m_productionInitialUrlTemplate += m_utmTail;
            m_devInitialUrlTemplate += m_utmTail;
            m_startArguments = args;

            InitializeComponent();
            m_progressCallback = new ReportingProgressCallback();

            Point screenCaptionLocation = this.PointToScreen(FatalErrorCaption.Location);
            Point imageCaptionLocation = FatalErrorImage.PointToClient(screenCaptionLocation);
            FatalErrorCaption.Parent = FatalErrorImage;
            FatalErrorCaption.BackColor = Color.Transparent;
            
        }

        private void PrepareArgumentHandlers() {
            m_argumentHandlers.Add(new ArgumentHandler("-debug", m_debugMode));
            m_argumentHandlers.Add(new ArgumentHandler("-mode", m_runMode));
            m_argumentHandlers.Add(new ArgumentHandler("-log", m_logMode));
            m_argumentHandlers.Add(new ArgumentHandler("-splash", m_splashDebug));
        }

        private string GenerateAgentId() {
            using (var cryptographyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                "Software\\Microsoft\\Cryptography"))
            using (var wow64CryptographyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                "Software\\Wow6432Node\\Microsoft\\Cryptography"))
            {
                if(cryptographyKey != null)
                {
                    string value = (string)cryptographyKey.GetValue("MachineGuid");
                    if (value != null && value.Length > 0)
                    {
                        return value;
                    }
                }

                if(wow64CryptographyKey == null)
                {
                    return "";
                }

                return (string)wow64CryptographyKey.GetValue("MachineGuid");
            }
        }

        private string GetVersion()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fileInfo =
                System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);

            return fileInfo.FileVersion;
        }

        private string GetInstallationId()
        {
            return System.Guid.NewGuid().ToString();
        }

        private BaseCommandHandler CreateInstallHandler()
        {
            var tempFiles = new Commands.RemoveTemporaryFilesCommand();

            var installerFileConsumer = new ComplexValueConsumer<string>();
            var installerFileModel = new SyncModel<string>();
            installerFileConsumer.Add(tempFiles);
            installerFileConsumer.Add(installerFileModel);

            var configFileConsumer = new ComplexValueConsumer<string>();
            var configFileModel = new SyncModel<string>();
            configFileConsumer.Add(tempFiles);
            configFileConsumer.Add(configFileModel);

            var argumentsProvider = new MsiParametersSource(
                configFileModel);

            var logFileConsumer =
                new ComplexValueConsumer<string>();

            var logFileModel = new SyncModel<string>();
            logFileConsumer.Add(tempFiles);
            logFileConsumer.Add(logFileModel);

            var installMsiParameters = new ModelBasedInstallMsiParameters
                (
                    installerFileModel,
                    argumentsProvider,
                    logFileConsumer,
                    m_agentId
                );

            var clearActionCanceledFlag = new Commands.SetActionCanceledStateCommand(
                m_actionCanceled,
                false);

            var installCommand = new Commands.InstallMsiCommand(
                    installMsiParameters,
                    m_actionCanceled,
                    m_progressCallback
               );

            var actionStartedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_STARTED
                );
            var actionEndedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_FINISHED
                );

            var installerDownloadCommand = new Commands.DownloadFileCommand(
                    installerFileConsumer,
                    m_actionCanceled,
                    m_progressCallback,
                    "installerUrl",
                    new WeakReference(this)
                );
            var configDownloadCommand = new Commands.DownloadFileCommand(
                    configFileConsumer,
                    m_actionCanceled,
                    m_progressCallback,
                    "configTemplateUrl",
                    new WeakReference(this)
                );
            
            var debugMode = m_debugMode.GetValue();
            var splashDebug = m_splashDebug.GetValue();

            var transaction = new Commands.TransactionCommand();
            transaction.Add(clearActionCanceledFlag);
            transaction.Add(actionStartedCommand);
            transaction.Add(installerDownloadCommand);
            transaction.Add(configDownloadCommand);
            transaction.Add(installCommand);

            if(debugMode == null || debugMode.Length == 0)
            {
                transaction.AddRollback(tempFiles);
                transaction.AddCommit(tempFiles);
            }

            transaction.Add(actionEndedCommand);

            var reportFactory = new WebReportFactory(
                    m_pid,
                    m_agentId,
                    m_reportParameters
                );

            return new BaseCommandHandler(
                "install",
                transaction,
                reportFactory);
        }

        private BaseCommandHandler CreateUpgradeHandler()
        {
            var tempFiles = new Commands.RemoveTemporaryFilesCommand();

            var installerFileConsumer = new ComplexValueConsumer<string>();
            var installerFileModel = new SyncModel<string>();
            installerFileConsumer.Add(tempFiles);
            installerFileConsumer.Add(installerFileModel);

            var configFileConsumer = new ComplexValueConsumer<string>();
            var configFileModel = new SyncModel<string>();
            configFileConsumer.Add(tempFiles);
            configFileConsumer.Add(configFileModel);

            var argumentsProvider = new MsiParametersSource(
                configFileModel);

            var logFileConsumer =
                new ComplexValueConsumer<string>();

            var logFileModel = new SyncModel<string>();
            logFileConsumer.Add(tempFiles);
            logFileConsumer.Add(logFileModel);

            var installMsiParameters = new ModelBasedInstallMsiParameters
                (
                    installerFileModel,
                    argumentsProvider,
                    logFileConsumer,
                    m_agentId
                );

            var clearActionCanceledFlag = new Commands.SetActionCanceledStateCommand(
                m_actionCanceled,
                false);

            var installCommand = new Commands.InstallMsiCommand(
                    installMsiParameters,
                    m_actionCanceled,
                    m_progressCallback
               );

            var actionStartedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_STARTED
                );
            var actionEndedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_FINISHED
                );

            var installerDownloadCommand = new Commands.DownloadFileCommand(
                    installerFileConsumer,
                    m_actionCanceled,
                    m_progressCallback,
                    "installerUrl",
                    new WeakReference(this)
                );
            var configDownloadCommand = new Commands.DownloadFileCommand(
                    configFileConsumer,
                    m_actionCanceled,
                    m_progressCallback,
                    "configTemplateUrl",
                    new WeakReference(this)
                );

            var transaction = new Commands.TransactionCommand();
            transaction.Add(clearActionCanceledFlag);
            transaction.Add(actionStartedCommand);
            transaction.Add(installerDownloadCommand);
            transaction.Add(configDownloadCommand);
            transaction.Add(installCommand);

            var debugMode = m_debugMode.GetValue();
            if (debugMode == null || debugMode.Length == 0)
            {
                transaction.AddRollback(tempFiles);
                transaction.AddCommit(tempFiles);
            }

            transaction.Add(actionEndedCommand);

            var reportFactory = new WebReportFactory(
                    m_pid,
                    m_agentId,
                    m_reportParameters
                );

            return new BaseCommandHandler(
                "upgrade",
                transaction,
                reportFactory);
        }

        private BaseCommandHandler CreateUninstallHandler()
        {
            var tempFiles = new Commands.RemoveTemporaryFilesCommand();

            var logFileConsumer = new ComplexValueConsumer<string>();
            var logFileModel = new SyncModel<string>();
            logFileConsumer.Add(tempFiles);
            logFileConsumer.Add(logFileModel);

            var clearActionCanceledFlag = new Commands.SetActionCanceledStateCommand(
                m_actionCanceled,
                false);

            var uninstallCommand = new Commands.UninstallMsiCommand(
                    m_actionCanceled,
                    logFileConsumer,
                    m_progressCallback
                );

            var actionStartedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_STARTED
                );
            var actionEndedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_FINISHED
                );

            var transaction = new Commands.TransactionCommand();
            transaction.Add(clearActionCanceledFlag);
            transaction.Add(actionStartedCommand);
            transaction.Add(uninstallCommand);


            var debugMode = m_debugMode.GetValue();
            if (debugMode == null || debugMode.Length == 0)
            {
                transaction.AddRollback(tempFiles);
                transaction.AddCommit(tempFiles);
            }

            transaction.Add(actionEndedCommand);

            var reportFactory = new WebReportFactory(
                   m_pid,
                   m_agentId,
                   m_reportParameters
               );

            return new BaseCommandHandler(
                "uninstall",
                transaction,
                reportFactory);
        }

        private BaseCommandHandler CreateRepairHandler()
        {
            var tempFiles = new Commands.RemoveTemporaryFilesCommand();

            var installerFileConsumer = new ComplexValueConsumer<string>();
            var installerFileModel = new SyncModel<string>();
            installerFileConsumer.Add(tempFiles);
            installerFileConsumer.Add(installerFileModel);

            var configFileConsumer = new ComplexValueConsumer<string>();
            var configFileModel = new SyncModel<string>();
            configFileConsumer.Add(tempFiles);
            configFileConsumer.Add(configFileModel);

            var argumentsProvider = new MsiParametersSource(
                configFileModel);

            var logFileConsumer =
                new ComplexValueConsumer<string>();

            var logFileModel = new SyncModel<string>();
            logFileConsumer.Add(tempFiles);
            logFileConsumer.Add(logFileModel);

            var installMsiParameters = new ModelBasedInstallMsiParameters
                (
                    installerFileModel,
                    argumentsProvider,
                    logFileConsumer,
                    m_agentId
                );

            var clearActionCanceledFlag = new Commands.SetActionCanceledStateCommand(
                m_actionCanceled,
                false);

            var repairCommand = new Commands.RepairProductCommand(
                    installMsiParameters,
                    m_actionCanceled,
                    m_progressCallback,
                    tempFiles
               );

            var actionStartedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_STARTED
                );
            var actionEndedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_FINISHED
                );

            var installerDownloadCommand = new Commands.DownloadFileCommand(
                    installerFileConsumer,
                    m_actionCanceled,
                    m_progressCallback,
                    "installerUrl",
                    new WeakReference(this)
                );

            var transaction = new Commands.TransactionCommand();
            transaction.Add(clearActionCanceledFlag);
            transaction.Add(actionStartedCommand);
            transaction.Add(installerDownloadCommand);
            transaction.Add(repairCommand);


            var debugMode = m_debugMode.GetValue();
            if (debugMode == null || debugMode.Length == 0)
            {
                transaction.AddRollback(tempFiles);
                transaction.AddCommit(tempFiles);
            }

            transaction.Add(actionEndedCommand);

            var reportFactory = new WebReportFactory(
                   m_pid,
                   m_agentId,
                   m_reportParameters
               );

            return new BaseCommandHandler(
                "repair",
                transaction,
                reportFactory);
        }

        private BaseCommandHandler CreateCancelHandler()
        {
            var complexCommand = new ComplexCommand();

            var actionStartedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_STARTED
                );
            var actionEndedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_FINISHED
                );

            var cancelCommand = new Commands.CancelCommand(m_actionCanceled);
            complexCommand.Add(actionStartedCommand);
            complexCommand.Add(cancelCommand);
            complexCommand.Add(actionEndedCommand);

            var reportFactory = new WebReportFactory(
                m_pid,
                m_agentId,
                m_reportParameters
                );

            return new BaseCommandHandler(
                "cancel",
                complexCommand,
                reportFactory);
        }

        private BaseCommandHandler CreateRebootHandler()
        {
            var complexCommand = new ComplexCommand();
            var rebootCommand = new Commands.RebootCommand();
            var cancelCommand = new Commands.CancelCommand(m_actionCanceled);
            complexCommand.Add(rebootCommand);
            complexCommand.Add(cancelCommand);

            var reportFactory = new NoCallbackReportFactory();

            return new BaseCommandHandler(
                "reboot",
                complexCommand,
                reportFactory);
        }

        private BaseCommandHandler CreateRunFirefoxHandler()
        {
            var complexCommand = new ComplexCommand();
            var runFirefoxCommand = new Commands.RunFirefoxCommand();
            var cancelCommand = new Commands.CancelCommand(m_actionCanceled);
            complexCommand.Add(runFirefoxCommand);
            complexCommand.Add(cancelCommand);

            var reportFactory = new NoCallbackReportFactory();

            return new BaseCommandHandler(
                "runfirefox",
                complexCommand,
                reportFactory);
        }

        private BaseCommandHandler CreateGetBrowsersHandler()
        {
            var complexCommand = new ComplexCommand();

            var actionStartedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_STARTED
                );
            var actionEndedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_FINISHED
                );

            var getBrowserCommand = new Commands.GetBrowsersCommand();
            getBrowserCommand.AddBrowserInfo(
                new Commands.Get.Chrome());
            getBrowserCommand.AddBrowserInfo(
                new Commands.Get.InternetExplorer());
            getBrowserCommand.AddBrowserInfo(
                new Commands.Get.Firefox());

            complexCommand.Add(actionStartedCommand);
            complexCommand.Add(getBrowserCommand);
            complexCommand.Add(actionEndedCommand);

            var reportFactory = new WebReportFactory(
                m_pid,
                m_agentId,
                m_reportParameters);

            return new BaseCommandHandler(
                "getbrowsers",
                complexCommand,
                reportFactory);
        }


        private BaseCommandHandler CreateFinishHandler()
        {
            var complexCommand = new ComplexCommand();

            var actionStartedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_STARTED
                );
            var actionEndedCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_FINISHED
                );
            
            var reportCompletedCommand = new Commands.ReportCompletedCommand();

            var actionCloseCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_CLOSE
                );

            complexCommand.Add(actionStartedCommand);

            complexCommand.Add(actionCloseCommand);
            complexCommand.Add(reportCompletedCommand);
            
            complexCommand.Add(actionEndedCommand);

            var reportFactory = new WebReportFactory(
                m_pid,
                m_agentId,
                m_reportParameters);

            return new BaseCommandHandler(
                "finish",
                complexCommand,
                reportFactory);
        }

        private BaseCommandHandler CreateHideHandler()
        {
            var complexCommand = new ComplexCommand();

            var actionHideCommand = new Commands.ActionNotifyCommand(
                new WeakReference(this),
                ActionType.ACTION_TYPE_HIDE
                );

            complexCommand.Add(actionHideCommand);

            var reportFactory = new WebReportFactory(
                m_pid,
                m_agentId,
                m_reportParameters);

            return new BaseCommandHandler(
                "hide",
                complexCommand,
                reportFactory);
        }

        private BaseCommandHandler CreateGetStateHandler()
        {
            var stateProvider = new Commands.GetStateCommand();
            var reportFactory = new WebReportFactory(
                m_pid,
                m_agentId,
                m_reportParameters);

            return new BaseCommandHandler(
                "getstate",
                stateProvider,
                reportFactory);
        }

        private void PrepareCommandHandlers()
        {    
            var installCommandHandler = CreateInstallHandler();
            var uninstallCommandHandler = CreateUninstallHandler();
            var cancelCommandHandler = CreateCancelHandler();
            var getStateCommandHandler = CreateGetStateHandler();
            var finishCommandHandler = CreateFinishHandler();
            var hideCommandHandler = CreateHideHandler();
            var repairCommandHandler = CreateRepairHandler();
            var upgradeCommandHandler = CreateUpgradeHandler();
            var getBrowserHandler = CreateGetBrowsersHandler();
            var rebootCommandHandler = CreateRebootHandler();
            var runFirefoxCommandHandler = CreateRunFirefoxHandler();

            m_commandsRegistry.Add(
                installCommandHandler.GetHandledCommandName().ToLower(), 
                installCommandHandler);

            m_commandsRegistry.Add(
                cancelCommandHandler.GetHandledCommandName().ToLower(), 
                cancelCommandHandler);

            m_commandsRegistry.Add(
                getStateCommandHandler.GetHandledCommandName().ToLower(), 
                getStateCommandHandler);

            m_commandsRegistry.Add(
                finishCommandHandler.GetHandledCommandName().ToLower(), 
                finishCommandHandler);

            m_commandsRegistry.Add(
                hideCommandHandler.GetHandledCommandName().ToLower(),
                hideCommandHandler);

            m_commandsRegistry.Add(
                uninstallCommandHandler.GetHandledCommandName().ToLower(),
                uninstallCommandHandler);

            m_commandsRegistry.Add(
                repairCommandHandler.GetHandledCommandName().ToLower(),
                repairCommandHandler);

            m_commandsRegistry.Add(
                upgradeCommandHandler.GetHandledCommandName().ToLower(),
                upgradeCommandHandler);

            m_commandsRegistry.Add(
                getBrowserHandler.GetHandledCommandName().ToLower(),
                getBrowserHandler);

            m_commandsRegistry.Add(
                rebootCommandHandler.GetHandledCommandName().ToLower(),
                rebootCommandHandler);

            m_commandsRegistry.Add(
                runFirefoxCommandHandler.GetHandledCommandName().ToLower(),
                runFirefoxCommandHandler);
        }
        
        private void Initialize()
        {
            PrepareArgumentHandlers();
            
            m_tempFilesDirectory = System.IO.Path.GetTempPath() + 
                Guid.NewGuid().ToString();
            
            try
            {
                System.IO.Directory.CreateDirectory(m_tempFilesDirectory);
            }
            catch (Exception)
            {
                // without a temp directory there is nothing more to initialize
                return;
            }


            var filesExtractor = new ExtractResourceFile(
                m_tempFilesDirectory,
                m_installerTempFiles
                );
            filesExtractor.Execute();

            if(m_startArguments != null)
            {
                foreach(var arg in m_startArguments)
                {
                    foreach(var handler in m_argumentHandlers)
                    {
                        if(handler.IsHandled(arg))
                        {
                            break;
                        }
                    }
                }
            }

            string logMode = m_logMode.GetValue();
            if (logMode != null && logMode.Length != 0)
            {
                var loggingTransport = new LoggingReportTransport();

                m_loggingTransport = loggingTransport;
                m_redirectUrlConsumer = loggingTransport;
            }

            var callbackTransport = new ComplexTransport();
            callbackTransport.Add(m_loggingTransport);
            callbackTransport.Add(new WeakReferencedTransport(
                new WeakReference(this)));

            var reportTransport = new ComplexTransport();
            reportTransport.Add(m_loggingTransport);
            reportTransport.Add(new HttpReportTransport());

            m_reportParameters.Add(new ReportParameter("callbackUrl", callbackTransport));
            m_reportParameters.Add(new ReportParameter("reportUrl", reportTransport));
            m_agentId = GenerateAgentId();
            m_version = GetVersion();
            m_pid = GetInstallationId();

            string runMode = m_runMode.GetValue();

            if (runMode == null || runMode.Length == 0)
            {
                m_initialUrl = string.Format
                    (
                        m_productionInitialUrlTemplate,
                        m_agentId,
                        m_version
                    );
            }
            else
            {
                m_initialUrl = string.Format
                    (
                        m_devInitialUrlTemplate,
                        m_agentId,
                        m_version
                    );
            }

            m_redirectUrlConsumer.SetValue(m_initialUrl);

            PrepareCommandHandlers();
        }

        private void InitThread()
        {
            Initialize();

            using (var sr = new System.IO.StringReader(Properties.Resources.data))
            using (var reader = System.Xml.XmlReader.Create(sr))
            {
                if(reader.ReadToFollowing("entry_to_call") == false)
                {
                    return;
                }
                string fileToCall = reader.ReadInnerXml().Trim();

                m_webNavigator = new WebWidgetNavigator(webWidget, m_tempFilesDirectory + "\\" + fileToCall);
                var splashNavigator = new WebWidgetNavigator(SplashBrowser, m_tempFilesDirectory + "\\" + fileToCall);

                string debugSplash = m_splashDebug.GetValue();
                if (debugSplash == null || debugSplash.Length == 0)
                {
                    splashNavigator.NavigateTo(m_tempFilesDirectory + "\\" + fileToCall);
                }
                else
                {
                    splashNavigator.NavigateTo(debugSplash);
                }

                m_webNavigator.NavigateTo(m_initialUrl);
            }
        }

        private void InstallerForm_Load(object sender, EventArgs e)
        {
            var initThread = new Thread(new ThreadStart(InitThread));
            initThread.Start();
        }

        // we need to unpack redirect URL since processing of new URL (from web widget) could take too long
        private void ProcessNewUrl(string newUrl)
        {
            if(newUrl.Equals(m_initialUrl) )
            {
                // just skip initial URL to avoid command processing
                return;
            }

            m_redirectUrlConsumer.SetValue(newUrl);

            var values = HttpUtility.ParseQueryString(newUrl.Substring(newUrl.IndexOf('?') + 1));

            string errorButton = values.Get("ErrorButton");
            if (errorButton != null)
            {
                FatalErrorExitButton.Text = errorButton;
            }

            string errorHeader = values.Get("ErrorHeader");
            if (errorHeader != null)
            {
                FatalErrorCaption.Text = errorHeader;
            }

            string command = values.Get("command");
            if(command == null)
            {
                return;
            }

            if(new Uri(newUrl).Host != new Uri(m_initialUrl).Host)
            {
                // only the service's own pages send commands
                return;
            }

            Command cmd;
            if(m_commandsRegistry.TryGetValue(
                command.ToLower(),
                out cmd))
            {
                cmd.Execute(
                    values,
                    null);
            }
        }

        private void webWidget_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            if(webWidget.Visible == false)
            {
                return;
            }
            ProcessNewUrl(
                e.Url.ToString());
        }

        private void InstallerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_actionState.IsRunning())
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void ActionStarted()
        {
            lock (m_actionState)
            {
                m_actionState.Start();
            }
        }

        private void CloseForm()
        {
            if (this.InvokeRequired)
            {
                MethodInvoker ctAction = delegate { Close(); };
                this.Invoke(ctAction);
            }
            else
            {
                Close();
            }
        }

        private void HideForm()
        {
            if (this.InvokeRequired)
            {
                MethodInvoker ctAction = delegate { this.Hide(); };
                this.Invoke(ctAction);
            }
            else
            {
                this.Hide();
            }
        }

        private void ActionFinished()
        {
            lock (m_actionState)
            {
                m_actionState.Finish();
            }

            if(this.Visible)
            {
                return;
            }
            
            CloseForm();
        }

        public void Notify(ActionType actionType)
        {
            switch (actionType)
            {
                case ActionType.ACTION_TYPE_STARTED:
                    ActionStarted();
                    break;

                case ActionType.ACTION_TYPE_FINISHED:
                    ActionFinished();
                    break;

                case ActionType.ACTION_TYPE_CLOSE:
                    CloseForm();
                    break;

                case ActionType.ACTION_TYPE_HIDE:
                    HideForm();
                    break;
            }
        }

        public void SendReport(string reportData)
        {
            if(m_webNavigator == null)
            {
                throw new Exception(
                    "Internal error. Failed to initialize navigator.");
            }

            m_loggingTransport.SendReport(reportData);

            m_webNavigator.NavigateTo(reportData);
        }

        private void FatalErrorExitButton_Click(object sender, EventArgs e)
        {
            ActionFinished();
            Application.Exit();
        }

        private void ShowError(string error)
        {
            webWidget.Visible = false;
            SplashBrowser.Visible = false;

            FatalErrorCaption.Visible = true;
            FatalErrorExitButton.Visible = true;
            FatalErrorImage.Visible = true;
            FatalErrorText.Visible = true;
            FatalErrorText.Text = error;
        }

        public void OnFatalError(Exception error)
        {
            if(this.InvokeRequired)
            {
                this.Invoke(
                    (MethodInvoker)delegate(){
                        ShowError(error.ToString());
                    }
                );
            }
            else
            {
                ShowError(error.ToString());
            }
        }

        private void InstallerForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_installerTempFiles.Execute(
                new NameValueCollection(
                ),
                new DummyReport()
                );

            try
            {
                System.IO.Directory.Delete(m_tempFilesDirectory);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        private void webWidget_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if(webWidget.Visible)
            {
                return;
            }

            if(webWidget.DocumentType.ToLower().Equals("file"))
            {
                return;
            }

            string splashDebug = m_splashDebug.GetValue();
            if(splashDebug != null && splashDebug.Length > 0)
            {
                return;
            }

            webWidget.Visible = true;
            SplashBrowser.Visible = false;

            ProcessNewUrl(e.Url.ToString());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(InstallerForm));
            this.webWidget = new WebBrowser();
            this.FatalErrorImage = new PictureBox();
            this.FatalErrorCaption = new Label();
            this.FatalErrorExitButton = new Button();
            this.FatalErrorText = new TextBox();
            this.SplashBrowser = new WebBrowser();
            ((ISupportInitialize)(this.FatalErrorImage)).BeginInit();
            this.SuspendLayout();
            // 
            // webWidget
            // 
            this.webWidget.Dock = DockStyle.Fill;
            this.webWidget.Location = new Point(0, 0);
            this.webWidget.MinimumSize = new Size(20, 20);
            this.webWidget.Name = "webWidget";
            this.webWidget.ScrollBarsEnabled = false;
            this.webWidget.Size = new Size(620, 440);
            this.webWidget.TabIndex = 4;
            this.webWidget.Visible = false;
            this.webWidget.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.webWidget_DocumentCompleted);
            this.webWidget.Navigated += new WebBrowserNavigatedEventHandler(this.webWidget_Navigated);
            // 
            // FatalErrorImage
            // 
            this.FatalErrorImage.BackColor = Color.Transparent;
            this.FatalErrorImage.Dock = DockStyle.Fill;
            this.FatalErrorImage.Image = Properties.Resources.error_template;
            this.FatalErrorImage.InitialImage = Properties.Resources.error_template;
            this.FatalErrorImage.Location = new Point(0, 0);
            this.FatalErrorImage.Name = "FatalErrorImage";
            this.FatalErrorImage.Size = new Size(620, 440);
            this.FatalErrorImage.TabIndex = 6;
            this.FatalErrorImage.TabStop = false;
            this.FatalErrorImage.Visible = false;
            // 
            // FatalErrorCaption
            // 
            this.FatalErrorCaption.AutoSize = true;
            this.FatalErrorCaption.BackColor = Color.Gray;
            this.FatalErrorCaption.Font = new Font("Verdana", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
            this.FatalErrorCaption.ForeColor = SystemColors.ButtonHighlight;
            this.FatalErrorCaption.Location = new Point(29, 103);
            this.FatalErrorCaption.Name = "FatalErrorCaption";
            this.FatalErrorCaption.Size = new Size(0, 18);
            this.FatalErrorCaption.TabIndex = 7;
            this.FatalErrorCaption.Visible = false;
            // 
            // FatalErrorExitButton
            // 
            this.FatalErrorExitButton.BackColor = Color.FromArgb(192, 61, 86);
            this.FatalErrorExitButton.FlatAppearance.BorderSize = 0;
            this.FatalErrorExitButton.FlatStyle = FlatStyle.Flat;
            this.FatalErrorExitButton.Font = new Font("Verdana", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
            this.FatalErrorExitButton.ForeColor = SystemColors.ButtonHighlight;
            this.FatalErrorExitButton.Location = new Point(480, 376);
            this.FatalErrorExitButton.Name = "FatalErrorExitButton";
            this.FatalErrorExitButton.Size = new Size(139, 44);
            this.FatalErrorExitButton.TabIndex = 8;
            this.FatalErrorExitButton.UseVisualStyleBackColor = false;
            this.FatalErrorExitButton.Visible = false;
            this.FatalErrorExitButton.Click += new EventHandler(this.FatalErrorExitButton_Click);
            // 
            // FatalErrorText
            // 
            this.FatalErrorText.BackColor = Color.White;
            this.FatalErrorText.BorderStyle = BorderStyle.FixedSingle;
            this.FatalErrorText.Location = new Point(143, 173);
            this.FatalErrorText.Multiline = true;
            this.FatalErrorText.Name = "FatalErrorText";
            this.FatalErrorText.ReadOnly = true;
            this.FatalErrorText.ScrollBars = ScrollBars.Vertical;
            this.FatalErrorText.Size = new Size(454, 178);
            this.FatalErrorText.TabIndex = 9;
            this.FatalErrorText.Visible = false;
            // 
            // SplashBrowser
            // 
            this.SplashBrowser.Dock = DockStyle.Fill;
            this.SplashBrowser.Location = new Point(0, 0);
            this.SplashBrowser.MinimumSize = new Size(20, 20);
            this.SplashBrowser.Name = "SplashBrowser";
            this.SplashBrowser.ScrollBarsEnabled = false;
            this.SplashBrowser.Size = new Size(620, 440);
            this.SplashBrowser.TabIndex = 10;
            // 
            // InstallerForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.WhiteSmoke;
            this.ClientSize = new Size(620, 440);
            this.Controls.Add(this.SplashBrowser);
            this.Controls.Add(this.FatalErrorText);
            this.Controls.Add(this.FatalErrorExitButton);
            this.Controls.Add(this.FatalErrorCaption);
            this.Controls.Add(this.FatalErrorImage);
            this.Controls.Add(this.webWidget);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InstallerForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormClosing += new FormClosingEventHandler(this.InstallerForm_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.InstallerForm_FormClosed);
            this.Load += new EventHandler(this.InstallerForm_Load);
            ((ISupportInitialize)(this.FatalErrorImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private IContainer components = null;
        private WebBrowser webWidget;
        private PictureBox FatalErrorImage;
        private Label FatalErrorCaption;
        private Button FatalErrorExitButton;
        private TextBox FatalErrorText;
        private WebBrowser SplashBrowser;

        private string m_initialUrl;
        private string m_agentId;
        private string m_version;
        private string m_pid;

        private ActionState     m_actionState = new ActionState();
        private SyncModel<bool> m_actionCanceled = new SyncModel<bool>();

        private ProgressCallback m_progressCallback;

        private Dictionary<string, Command> m_commandsRegistry = new Dictionary<string, Command>();

        private List<ReportParameter> m_reportParameters = new List<ReportParameter>();

        private string[] m_startArguments;

        private SyncModel<string> m_debugMode = new SyncModel<string>();
        private SyncModel<string> m_runMode = new SyncModel<string>();
        private SyncModel<string> m_logMode = new SyncModel<string>();
        private SyncModel<string> m_splashDebug = new SyncModel<string>();

        private ReportTransport m_loggingTransport = new DummyTransport();
        private ValueConsumer<string> m_redirectUrlConsumer = new DummyConsumer();

        private WebWidgetNavigator m_webNavigator;
        private string m_tempFilesDirectory;

        private Commands.RemoveTemporaryFilesCommand m_installerTempFiles =
            new Commands.RemoveTemporaryFilesCommand();

        private List<ArgumentHandler> m_argumentHandlers = 
            new List<ArgumentHandler>();
        
    }
}
