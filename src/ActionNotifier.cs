/*
 * Contract for receiving a notice whenever an action changes state.
 */
namespace WindowsInstaller
{
    public interface ActionNotifier
    {
        void Notify(ActionType actionType);
    }
}
