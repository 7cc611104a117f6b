using System.Collections.Specialized;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Reports the install state of the product related to the upgrade code in 'productId'.
    /// </summary>
    internal class GetStateCommand : Command {
        public void Execute(NameValueCollection data, Report report) {
            string productCode = MsiCommand.GetProductId(data.Get("productId"));
            MsiInstallState state = productCode.Length == 0
                ? MsiInstallState.Unknown
                : MsiInterop.MsiQueryProductState(productCode);
            report.Completed("state=" + state);
        }
    }
}
