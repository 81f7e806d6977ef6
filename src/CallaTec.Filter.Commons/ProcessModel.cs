/*
 * Describes a process rule with an ID, a name, a blocked flag and a behavior, serialized by key
 * with the behavior stored as its integer value. The enum gives Monitor, Allowed and Blocked fixed
 * numbers.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class ProcessModel : ISerializable
    {
        public int ID { get; set; }

        

        public string ProcessName { get; set; } 

        public bool Blocked { get; set; }

        public ProcessBehaviors Behavior { get; set; }

        public ProcessModel()
        {

        }

        public ProcessModel(SerializationInfo info, StreamingContext context)
        {
            ID = info.GetInt32("ID");
            ProcessName = info.GetString("ProcessName");
            Blocked = info.GetBoolean("Blocked");
            // Behavior is optional: when the key is absent, the catch leaves it at Monitor, the
            // enum's zero value.
            try
            {
                Behavior = (ProcessBehaviors)info.GetInt32("Behavior");
            }catch{

            }
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ProcessName", ProcessName);
            info.AddValue("Blocked", Blocked);
            info.AddValue("ID", ID);
            // The cast to int keeps the stored value a plain integer, which matches the GetInt32
            // read in the constructor.
            info.AddValue("Behavior", (int)Behavior);
        }
    }

    public enum ProcessBehaviors
    {
        Monitor=0,
        Allowed=1,
        Blocked=2
    }
}
