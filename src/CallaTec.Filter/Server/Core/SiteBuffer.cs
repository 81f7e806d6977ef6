/*
 * A List-based FIFO buffer: items join at the end, leave from the front, and AddTo drops the
 * oldest item when Count equals the given capacity.
 */
using System.Collections.Generic;
using System.Linq;

namespace CallaTec.Filter.Server.Core
{
    public class SiteBuffer<T> : List<T>
    {
        /// <summary>
        /// Null means unbounded, since Count == null is never true.
        /// </summary>
        private int? maxCapacity { get; set; }
        public SiteBuffer()
        {
            maxCapacity = null;
        }
        public SiteBuffer(int capacity)
        {
            this.maxCapacity = capacity;
        }
       
        public void Enqueue(T t)
        {
            Add(t);
        }
        /// <summary>
        /// Throws on an empty buffer, via First().
        /// </summary>
        public T Dequeue()
        {
            var element = this.First();
            Remove(element);
            return element;
        }
        public T Peek()
        {
            var element = this.First();
            return element;
        }
        public void AddTo(T newElement)
        {
            // Capacity 3 holding a,b,c: AddTo(d) leaves b,c,d.
            if (this.Count == maxCapacity)
            {
                Dequeue();
            }
            Enqueue(newElement);
        }
    }
}
