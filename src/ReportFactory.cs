/*
 * Builds a Report for a named command from its name-value data.
 */
using System.Collections.Specialized;

namespace WindowsInstaller
{
    public interface ReportFactory
    {
        Report Create(NameValueCollection data, string commandName);
    }
}
