using System;

namespace ZenraTra.MT
{
    /// <summary>
    /// A flag shared by workers: Stop interrupts the flow until Start re-arms it.
    /// </summary>
    public class FlowControl
    {
        private volatile bool bInterrupted;

        public void Start()
        {
            bInterrupted = false;
        }

        public void Stop()
        {
            bInterrupted = true;
        }

        public bool Interrupted()
        {
            return bInterrupted;
        }
    }
}
