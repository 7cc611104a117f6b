/*
 * Contract for supplying a value of type T on request.
 */
namespace WindowsInstaller
{
    public interface ValueSource<T>
    {
        T GetValue();
    }
}
