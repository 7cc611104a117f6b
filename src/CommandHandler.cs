/*
 * Contract for an object that tells which command name it handles.
 */

namespace WindowsInstaller
{
    public interface CommandHandler
    {
        string GetHandledCommandName();
    }
}
