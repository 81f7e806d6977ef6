/*
 * Starts a program from the running executable's own folder: FilterClient.exe when the first
 * argument is client, and FilterGuard.exe for guard or when there are no arguments.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;

namespace CallaTec.Filter.Client.GuardProxy
{
    class Program
    {
        static void Main(string[] args)
        {
            // The folder comes from the main module's path, not the working directory, so the
            // launch still works when started from elsewhere.
            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // Any other first argument matches neither branch, so nothing is started.
            if (args.Count() > 0)
            {
                if (args[0] == "client")
                {
                    ProcessStartInfo si = new ProcessStartInfo(dir + "\\FilterClient.exe");  //创建启动的进程
                    Process.Start(si);
                    return;
                }
                else if (args[0] == "guard")
                {
                    ProcessStartInfo si = new ProcessStartInfo(dir + "\\FilterGuard.exe");  //创建启动的进程
                    Process.Start(si);
                    return;
                }
            }
            else
            {
                ProcessStartInfo si2 = new ProcessStartInfo(dir + "\\FilterGuard.exe");  //创建启动的进程
                Process.Start(si2);
            }
        }
    }
}
