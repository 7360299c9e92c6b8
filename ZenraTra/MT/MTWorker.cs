using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace ZenraTra.MT
{
    /// <summary>
    /// A pool of threads that takes pending items, runs the process delegate on each and hands
    /// every result to the done delegate once. With a notify control the done delegate runs on
    /// that control's thread; without one it runs on the worker thread, one result at a time.
    /// </summary>
    public class MTWorker<TPending, TDone>
        where TPending : MTDelegatedPendingItem
        where TDone : MTDelegatedDoneItem
    {
        private readonly Func<TPending, TDone> process;
        private readonly Action<TDone> done;
        private readonly int cThreads;
        private readonly Control ctrlNotify;
        private readonly Queue<TPending> qPending = new Queue<TPending>();
        private readonly List<Thread> lstThreads = new List<Thread>();
        private readonly object objDoneLock = new object();
        private volatile bool bStopping;
        private int cStopped;

        public string Name { get; set; }

        public MTWorker(Func<TPending, TDone> process, Action<TDone> done, int cThreads, Control ctrlNotify)
        {
            this.process = process;
            this.done = done;
            this.cThreads = Math.Max(1, cThreads);
            this.ctrlNotify = ctrlNotify;
        }

        public MTWorker(Func<TPending, TDone> process, int cThreads, Control ctrlNotify)
            : this(process, null, cThreads, ctrlNotify)
        {
        }

        public void Start()
        {
            bStopping = false;
            cStopped = 0;
            for (int i = 0; i < cThreads; i++)
            {
                Thread thrd = new Thread(Run);
                thrd.IsBackground = true;
                thrd.Name = string.Format("{0} {1}", Name, i);
                lstThreads.Add(thrd);
                thrd.Start();
            }
        }

        /// <summary>
        /// Lets each thread finish the item it holds, drops the items still pending and waits
        /// for the threads to end.
        /// </summary>
        public void Stop()
        {
            lock (qPending)
            {
                bStopping = true;
                qPending.Clear();
                Monitor.PulseAll(qPending);
            }
            foreach (Thread thrd in lstThreads)
                thrd.Join();
            lstThreads.Clear();
        }

        public void PutPending(TPending item)
        {
            lock (qPending)
            {
                qPending.Enqueue(item);
                Monitor.Pulse(qPending);
            }
        }

        public int PendingCount()
        {
            lock (qPending)
                return qPending.Count;
        }

        public int ProcessThreadCount()
        {
            return cThreads;
        }

        public void ThreadsStoppingStatus(out int cThreadsTotal, out int cThreadsAlreadyStopped)
        {
            cThreadsTotal = cThreads;
            cThreadsAlreadyStopped = cStopped;
        }

        private void Run()
        {
            while (true)
            {
                TPending item;
                lock (qPending)
                {
                    while (qPending.Count == 0 && !bStopping)
                        Monitor.Wait(qPending);
                    if (bStopping)
                        break;
                    item = qPending.Dequeue();
                }
                TDone result = process(item);
                if (done != null && result != null)
                {
                    if (ctrlNotify != null && ctrlNotify.IsHandleCreated)
                        ctrlNotify.BeginInvoke(done, result);
                    else
                        lock (objDoneLock)
                            done(result);
                }
            }
            Interlocked.Increment(ref cStopped);
        }
    }
}
