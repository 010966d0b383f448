/*
 * Contract for running a parameterless task delegate on a thread, stopping it, and sleeping.
 */
namespace LanmeRen
{
    public delegate void ThreadTaskDelegate();

    public interface IThreadService
    {
        void StartThread(ThreadTaskDelegate t);
        void StopThread();
        void Sleep(int millisecs);
    }
}
