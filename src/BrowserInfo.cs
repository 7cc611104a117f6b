/*
 * Contract for reporting a browser's type and its version as strings.
 */
namespace WindowsInstaller
{
    internal interface BrowserInfo
    {
        string GetBrowserType();
        string GetVersion();
    }
}
