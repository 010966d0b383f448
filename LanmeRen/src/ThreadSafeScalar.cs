/*
 * Guards one value of any type with a SpinLock so each whole get or set is exclusive. A caller's
 * read-then-write is still two separate locked steps.
 */
using System.Threading;

namespace LanmeRen
{
    public class ThreadSafeScalar<T>
    {
        T _myValue;
        /// <summary>
        /// Must not be readonly: SpinLock is a struct, and a readonly field would lock a copy each
        /// time.
        /// </summary>
        SpinLock sl;

        public T Value
        {
            get
            {
                T retValue;
                bool got = false;
                try
                {
                    sl.Enter(ref got);
                    retValue = _myValue;
                }
                finally
                {
                    if (got) sl.Exit();
                }
                return retValue;
            }

            set
            {
                bool got = false;
                try
                {
                    sl.Enter(ref got);
                    _myValue = value;
                }
                finally
                {
                    if (got) sl.Exit();
                }
            }
        }

        public ThreadSafeScalar(T init)
        {
            _myValue = init;
        }
        public ThreadSafeScalar()
        {
        }
    }
}
