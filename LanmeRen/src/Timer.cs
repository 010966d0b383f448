/*
 * Polling timer that raises Elapsed every WaitTime seconds from a background loop started by
 * Start, counting whole seconds with one-second delays. Stop clears IsRunning so the loop ends at
 * its next check. The event carries the EventArgs given to the constructor, or a new empty one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanmeRen
{
    public class Timer
    {
        volatile bool _isRunning;
        volatile int _waitTime;
        volatile int _runs;

        Task ThreadTask;
        EventArgs args;
        public event EventHandler Elapsed;
        public Timer(int waitTime)
        {
            WaitTime = waitTime;
        }
        public Timer(int waitTime, EventArgs arg)
        {
            WaitTime = waitTime;
            args = arg;
        }
        
        public int WaitTime
        {
            get
            {
                return _waitTime;
            }
            set
            {
                _waitTime = value;
            }
        }
        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
            set
            {
                _isRunning = value;
            }
        }
        protected virtual void OnTimerElapsed()
        {
            if (args != null)
            {
                Elapsed?.Invoke(this, args);
            }
            else
            {
                Elapsed?.Invoke(this, new EventArgs());
            }
        }
        public void Start()
        {

            IsRunning = true;
            int run = ++_runs;
            ThreadTask = new Task( () => TimerTask(run));
            ThreadTask.Start();


        }

        /// <summary>
        /// Each Start gives its loop a new run number, so a loop that Stop ended cannot go on beside
        /// the one a later Start begins.
        /// </summary>
        private async void TimerTask(int run)
        {
            int seconds = 0;
            while (IsRunning && run == _runs)
            {
                // Seconds count from the loop's start, so the first event comes after WaitTime
                // seconds, not at Start; with WaitTime 5 it fires at 5, 10 and 15. WaitTime must
                // be positive, because zero makes the modulo throw.
                if (seconds != 0 && seconds % WaitTime == 0)
                {
                    OnTimerElapsed();
                }
                await Task.Delay(1000);
                seconds++;
            }
            seconds = 0;
        }
        public void Stop()
        {
            // The loop notices this within about a second, when its current delay ends.
            IsRunning = false;
            while (ThreadTask != null && !ThreadTask.IsCompleted)
            {
                Task.Delay(10);
            }

        }
    }
}
