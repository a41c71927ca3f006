/*
 * Passes items between threads through one Queue that is also its lock: Enqueue adds and pulses
 * one waiter, BlockDequeue waits while empty, and TryPeek looks without removing.
 */
using System.Collections.Generic;
using System.Threading;

namespace VRSketch4
{
    // A queue between threads: producers Enqueue(), the consumer blocks in BlockDequeue().
    public class TwoEndedQueue<T>
    {
        readonly Queue<T> queue = new Queue<T>();

        public void Enqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
                Monitor.Pulse(queue);
            }
        }

        public T BlockDequeue()
        {
            lock (queue)
            {
                // Count is checked again after each wake, as another reader may take the item
                // before this one gets the lock back.
                while (queue.Count == 0)
                    Monitor.Wait(queue);
                return queue.Dequeue();
            }
        }

        public bool TryPeek(out T item)
        {
            lock (queue)
                return queue.TryPeek(out item);
        }
    }
}
