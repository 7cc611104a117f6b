/*
 * The msi.dll entry points the commands call, through the engine's Unicode (W) exports.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    /// <summary>
    /// Only the codes compared here have names. Any other code keeps its raw number and prints as
    /// that number in the failure messages.
    /// </summary>
    internal enum MsiError : uint {
        Success             = 0,
        NoMoreItems         = 259,
    }

    /// <summary>
    /// GetStateCommand reports the name of this value, so a state not listed here is reported as
    /// its number.
    /// </summary>
    internal enum MsiInstallState : int {
        InvalidArg          = -2,
        Unknown             = -1,
        Advertised          = 1,
        Absent              = 2,
        Default             = 5,
    }

    internal static class MsiInterop
    {
        const string MSI = "msi.dll";

        /// <summary>
        /// It takes no strings, so it needs neither a W export nor a CharSet.
        /// </summary>
        [DllImport(MSI, EntryPoint = "MsiSetInternalUI")]
        public static extern MsiInstallUILevel MsiSetInternalUI(MsiInstallUILevel dwUILevel, ref IntPtr phWnd);

        /// <summary>
        /// It returns the handler set before, which the caller keeps to restore later. The delegate
        /// passed in must stay referenced for as long as the engine may call it.
        /// </summary>
        [DllImport(MSI, EntryPoint = "MsiSetExternalUIW", CharSet = CharSet.Unicode)]
        public static extern MsiInstallUIHandler MsiSetExternalUI(MsiInstallUIHandler puiHandler, MsiInstallLogMode dwMessageFilter, IntPtr pvContext);

        [DllImport(MSI, EntryPoint = "MsiEnableLogW", CharSet = CharSet.Unicode)]
        public static extern MsiError MsiEnableLog(MsiInstallLogMode dwLogMode, string szLogFile, MsiLogAttribute dwLogAttributes);

        [DllImport(MSI, EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode)]
        public static extern MsiError MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, string lpProductBuf);

        [DllImport(MSI, EntryPoint = "MsiConfigureProductExW", CharSet = CharSet.Unicode)]
        public static extern MsiError MsiConfigureProductEx(string szProduct, MsiInstallLevel iInstallLevel, MsiInstallState eInstallState, string szCommandLine);

        [DllImport(MSI, EntryPoint = "MsiInstallProductW", CharSet = CharSet.Unicode)]
        public static extern MsiError MsiInstallProduct(string szPackagePath, string szCommandLine);

        [DllImport(MSI, EntryPoint = "MsiQueryProductStateW", CharSet = CharSet.Unicode)]
        public static extern MsiInstallState MsiQueryProductState(string szProduct);

        [DllImport(MSI, EntryPoint = "MsiReinstallProductW", CharSet = CharSet.Unicode)]
        public static extern MsiError MsiReinstallProduct(string szProduct, MsiReinstallMode szReinstallMode);
    }
}
