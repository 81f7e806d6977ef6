using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CallaTec.Filter.Client.Guard
{
    /// <summary>
    /// FilterGuard.exe: no window; keeps FilterClient.exe running, starting it through the guard
    /// proxy ("client") whenever no FilterClient process is found. FilterClient's GuardThread
    /// does the same for this program.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // One guard is enough.
            if (Process.GetProcessesByName("FilterGuard").Length > 1)
                return;
            string proxy = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "CallaTec.Filter.Client.GuardProxy.exe");
            while (true)
            {
                try
                {
                    if (Process.GetProcessesByName("FilterClient").Length == 0)
                        Process.Start(proxy, "client");
                }
                catch
                {
                }
                Thread.Sleep(5000);
            }
        }
    }
}
