using CallaTec.Filter.Server.Data;
using System;

namespace CallaTec.Filter.Server.Data.Surrogates
{
    /// <summary>
    /// One process rule; Behavior holds the ProcessBehaviors value as an int.
    /// </summary>
    public class ProcessSurrogate
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int Behavior { get; set; }
    }
}
