/*
 * Turns the install command into a repair. Prepare adds a handler for ResolveSource messages, and
 * Run reinstalls with a filter that passes those messages to the external UI. The mode recaches
 * the package and rewrites missing or older files, machine data, user data and shortcuts.
 */
using System;
using System.Collections.Specialized;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Repairs the product related to the upgrade code in 'productId'; when the engine asks for
    /// the missing source it is handed the package the parameters name.
    /// </summary>
    internal class RepairProductCommand : InstallMsiCommand {
        public RepairProductCommand(InstallMsiParameters parameters, ValueSource<bool> canceledState, ProgressCallback progressCallback, ValueConsumer<string> newFileRegistry)
            : base(parameters, canceledState, progressCallback) {
            m_newFileRegistry = newFileRegistry;
            if(m_newFileRegistry == null) {
                throw new ArgumentNullException("newFileRegistry");
            }
        }
        protected override void Prepare() {
            // Because the base runs first, the ResolveSource entry set after it replaces any entry
            // the base made for that message.
            base.Prepare();
            m_handlersMap[MsiInstallMessage.ResolveSource] = new ResolveSourceMessageHandler(m_parameters, m_newFileRegistry);
        }
        protected override void Run(NameValueCollection data, Report report) {
            string upgradeCode = GetUpgradeCode(data);
            const MsiReinstallMode mode = MsiReinstallMode.Package | MsiReinstallMode.FileOlderVersion |
                MsiReinstallMode.MachineData | MsiReinstallMode.UserData | MsiReinstallMode.Shortcut;
            RunEngine(report, MsiInstallLogMode.ExternalUI | MsiInstallLogMode.ResolveSource, "repair", () =>
                MsiInterop.MsiReinstallProduct(GetProductId(upgradeCode), mode));
        }
        private ValueConsumer<string> m_newFileRegistry;
    }
}
