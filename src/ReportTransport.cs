/*
 * Contract for sending report data given as a single string.
 */
namespace WindowsInstaller
{
    public interface ReportTransport
    {
        void SendReport(string reportData);
    }
}
