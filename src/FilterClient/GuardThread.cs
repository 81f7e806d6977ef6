using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CallaTec.Filter.Client
{
    /// <summary>
    /// Keeps FilterGuard.exe running: when no FilterGuard process is found it is started
    /// through the guard proxy ("guard"), which stands beside this program.
    /// </summary>
    public static class GuardThread
    {
        public static void FindOrLaunchGuard()
        {
            string proxy = Path.Combine(Path.GetDirectoryName(typeof(GuardThread).Assembly.Location), "CallaTec.Filter.Client.GuardProxy.exe");
            while (true)
            {
                try
                {
                    if (Process.GetProcessesByName("FilterGuard").Length == 0)
                        Process.Start(proxy, "guard");
                }
                catch
                {
                }
                Thread.Sleep(5000);
            }
        }
    }
}
