/*
 * Contract for an object that tells which command name it handles.
 */
using System.Windows.Forms;

namespace WindowsInstaller
{
    public interface CommandHandler
    {
        string GetHandledCommandName();
    }
}
