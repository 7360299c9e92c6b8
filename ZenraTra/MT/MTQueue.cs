using System;
using System.Collections.Generic;

namespace ZenraTra.MT
{
    /// <summary>
    /// Thread-safe first-in first-out queue. Get does not block: it returns null when empty.
    /// </summary>
    public class MTQueue<T> where T : class
    {
        private readonly Queue<T> queue = new Queue<T>();

        public void Put(T item)
        {
            lock (queue)
                queue.Enqueue(item);
        }

        public T Get()
        {
            lock (queue)
                return queue.Count > 0 ? queue.Dequeue() : null;
        }
    }
}
