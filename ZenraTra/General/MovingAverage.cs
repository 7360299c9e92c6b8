using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenraTra.General
{
    /// <summary>
    /// Average of the most recent values added, up to the size given at construction. Average()
    /// is negative while no value is held.
    /// </summary>
    public class MovingAverage
    {
        private readonly int cMax;
        private readonly Queue<float> qValues = new Queue<float>();

        public MovingAverage(int cMax)
        {
            this.cMax = cMax;
        }

        public void Add(float value)
        {
            lock (qValues)
            {
                qValues.Enqueue(value);
                while (qValues.Count > cMax)
                    qValues.Dequeue();
            }
        }

        public float Average()
        {
            lock (qValues)
                return qValues.Count == 0 ? -1f : qValues.Average();
        }

        public void Reset()
        {
            lock (qValues)
                qValues.Clear();
        }
    }
}
