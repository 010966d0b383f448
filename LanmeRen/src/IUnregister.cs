/*
 * Single-method contract exposing a parameterless Unregister call.
 */
namespace LanmeRen
{
    public interface IUnregister
    {
        void Unregister();
    }
}
