/*
 * Contract for a command that runs on name-value input and reports through a Report.
 */
using System.Collections.Specialized;

namespace WindowsInstaller
{
    public interface Command
    {
        void Execute(NameValueCollection data, Report report);
    }
}
