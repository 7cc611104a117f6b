/*
 * Contract for accepting a value of type T.
 */
namespace WindowsInstaller
{
    public interface ValueConsumer<T>
    {
        void SetValue(T value);
    }
}
