/*
 * Thread-safe queue wrapping a Queue<T>, where each operation holds one private lock for its whole
 * duration. Separate calls are not atomic together, so a Count check followed by Dequeue can still
 * meet an empty queue if another thread dequeues in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeRen
{
    public class ConcurrentQueue<T>
    {
        private Queue<T> _Q;
        private object _lock;

        public ConcurrentQueue()
        {
            _Q = new Queue<T>();
            _lock = new object();
        }

        public void Enqueue(T item)
        {
            lock (_lock)
            {
                _Q.Enqueue(item);
            }
        }

        public void EnqueueUnique(T item)
        {
            lock (_lock)
            {
                // Contains scans the whole queue with default equality, so each call is linear in
                // the queue length.
                if (!(_Q.Contains(item)))
                {
                    _Q.Enqueue(item);
                }
            }
        }

        public T Dequeue()
        {
            T item;
            lock (_lock)
            {
                // Queue<T>.Dequeue throws InvalidOperationException on an empty queue; the lock is
                // released as the exception leaves.
                item = _Q.Dequeue();
            }
            return item;
        }

        public int Count()
        {
            int result;
            lock (_lock)
            {
                result = _Q.Count;
            }
            return result;
        }

        public void Clear()
        {
            lock (_lock)
            {
                while (_Q.Count > 0)
                {
                    _Q.Dequeue();
                }
            }
        }
    }
}
