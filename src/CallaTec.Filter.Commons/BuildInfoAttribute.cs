/*
 * Marks an assembly with a build date, a debug flag and a version, and lets code find the first
 * such mark among the loaded assemblies. A separate static holder keeps a flag and callback
 * delegates shared across the whole process.
 */
using System;
using System.Linq;
using System.Reflection;

namespace CallaTec.Filter.Commons
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class BuildInfoAttribute : Attribute
    {
        public DateTime BuildDate { get; set; }
        public bool IsDebug { get; set; }
        public Version Version { get; set; }

        public static BuildInfoAttribute GetCurrentBuildInfo()
        {
            // Returns null when no loaded assembly carries the attribute.
            return AppDomain.CurrentDomain.GetAssemblies()
                       .Select(assembly => assembly.GetCustomAttributes(typeof(BuildInfoAttribute), false).OfType<BuildInfoAttribute>().FirstOrDefault()).Where(t => t != null).FirstOrDefault();
        }
        public BuildInfoAttribute(int UnixTimestamp,bool IsDebug,string Version)
        {
            // Counts seconds from midnight on 1 January 1970, so 86400 gives 2 January 1970, with
            // DateTimeKind left unspecified.
            this.BuildDate = new DateTime(1970, 1, 1, 0, 0, 0).Add(TimeSpan.FromSeconds(UnixTimestamp));
            this.Version = new Version(Version);
            this.IsDebug = IsDebug;
        }
    }


    /// <summary>
    /// The delegates start out null and must be assigned before anyone invokes them.
    /// </summary>
    public static class WebServiceOperationFlags
    {
        public static bool SiteVersionCreating { get; set; }
        public static Action<int, string> SendMessageFilterServerApp { get; set; }

        public static Func<int, Version> GetUserVersion { get; set; }

        public static Action<int, string, bool> SendSms { get; set; }
    }
}
