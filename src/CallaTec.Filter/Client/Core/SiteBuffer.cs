/*
 * A List-based first-in-first-out buffer: items are added at the end and taken from the front, and
 * AddTo drops the oldest item once the optional capacity is reached.
 */
using System.Collections.Generic;
using System.Linq;


namespace CallaTec.Filter.Client.Core
{
    public class SiteBuffer<T> : List<T>
    {
        private int? maxCapacity { get; set; }

        public SiteBuffer()
        {
            maxCapacity = null;
        }

        public SiteBuffer(int capacity)
        {
            maxCapacity = capacity;
        }

        public void Enqueue(T t)
        {
            base.Add(t);
        }

        public T Dequeue()
        {
            // First throws InvalidOperationException on an empty buffer.
            T t = this.First();
            base.Remove(t);
            return t;
        }

        public T Peek()
        {
            // First throws InvalidOperationException on an empty buffer.
            return this.First();
        }
        public void AddTo(T newElement)
        {
            // With capacity 3 holding a,b,c, AddTo(d) removes a, leaving b,c,d. Without a
            // capacity, null never equals Count, so the buffer grows without limit.
            if (this.Count == maxCapacity)
            {
                Dequeue();
            }
            this.Enqueue(newElement);
        }

    }
}
