using System.Collections.Generic;
using System.Threading;

namespace VRSketch4
{
    // A queue between threads whose total size is bounded: LockEnqueue() waits while the
    // queued items already add up to 'max_size'.  An item's size is its SizeEstimate if it is
    // IBoundedSizeQueueMeasurable, 1 otherwise.  A single item larger than the bound still
    // goes in when the queue is empty.
    public class BoundedSizeQueue<T>
    {
        readonly Queue<T> queue = new Queue<T>();
        readonly long max_size;
        long current_size;

        public BoundedSizeQueue(long max_size = 64 * 1024 * 1024)
        {
            this.max_size = max_size;
        }

        static long SizeOf(T item)
        {
            return item is IBoundedSizeQueueMeasurable m ? System.Math.Max(m.SizeEstimate, 1) : 1;
        }

        public void LockEnqueue(T item)
        {
            long size = SizeOf(item);
            lock (queue)
            {
                while (queue.Count > 0 && current_size + size > max_size)
                    Monitor.Wait(queue);
                queue.Enqueue(item);
                current_size += size;
                Monitor.PulseAll(queue);
            }
        }

        public bool TryLockDequeue(out T item)
        {
            lock (queue)
            {
                if (!queue.TryDequeue(out item))
                    return false;
                current_size -= SizeOf(item);
                Monitor.PulseAll(queue);
                return true;
            }
        }
    }
}
