/*
 * Contract for handling a text message and returning an integer result.
 */
namespace WindowsInstaller
{
    public interface MessageHandler
    {
        int Handle(string message);
    }
}
