/*
 * Action states passed to ActionNotifier.Notify are started, finished, close and hide.
 */
namespace WindowsInstaller
{
    public enum ActionType
    {
        ACTION_TYPE_STARTED         = 0x0,
        ACTION_TYPE_FINISHED        = 0x1,
        ACTION_TYPE_CLOSE           = 0x2,
        ACTION_TYPE_HIDE            = 0x3,
    }
}
