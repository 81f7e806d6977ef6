using System;
using System.Collections.Concurrent;
using CallaTec.Filter.Commons;

namespace CallaTec.Filter.Core
{
    /// <summary>
    /// The behaviour of each program by its file name (e.g. "app.exe", any case), as the host
    /// listed it; every other program, or an unknown one (null), gets the default.
    /// </summary>
    static class ProcessManager
    {
        private static ConcurrentDictionary<string, ProcessBehaviors> behaviors = new ConcurrentDictionary<string, ProcessBehaviors>(StringComparer.OrdinalIgnoreCase);

        public static ProcessBehaviors DefaultBehavior { get; set; }

        public static ProcessBehaviors GetProcessBehaviorOrDefault(string processName)
        {
            ProcessBehaviors behavior;
            if (processName != null && behaviors.TryGetValue(processName, out behavior))
                return behavior;
            return DefaultBehavior;
        }

        public static bool IsAllowed(string processName)
        {
            return GetProcessBehaviorOrDefault(processName) == ProcessBehaviors.Allowed;
        }

        public static void Add(ProcessModel process)
        {
            behaviors[process.ProcessName] = process.Behavior;
        }

        public static void Clear()
        {
            behaviors.Clear();
        }
    }
}
