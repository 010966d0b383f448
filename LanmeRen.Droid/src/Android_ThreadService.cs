/*
 * Runs one delegate on a background thread. StopThread joins it, so it blocks until the delegate
 * returns by itself, and a second StartThread replaces the thread that StopThread waits on.
 */
using System.Threading;
using Xamarin.Forms;

[assembly: Dependency(typeof(LanmeRen.Droid.Android_ThreadService))]
namespace LanmeRen.Droid
{
    public class Android_ThreadService : IThreadService
    {
        Thread _thread;

        public void StartThread(ThreadTaskDelegate t)
        {
            _thread = new Thread(() => t()) { IsBackground = true };
            _thread.Start();
        }

        public void StopThread()
        {
            _thread?.Join();
            _thread = null;
        }

        public void Sleep(int millisecs)
        {
            Thread.Sleep(millisecs);
        }
    }
}
