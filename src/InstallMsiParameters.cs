/*
 * Supplies the package path, the install arguments and the log path for an MSI install.
 */
namespace WindowsInstaller
{
    public interface InstallMsiParameters
    {
        string GetMsiFullPath();
        string GetInstallParameters();
        string GetLogFullPath();
    }
}
