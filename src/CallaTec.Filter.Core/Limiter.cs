using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using nfapinet;

namespace CallaTec.Filter.Core
{
    /// <summary>
    /// Queues data of a direction per application and passes it on to the protocol filter from
    /// its own thread, in order, counting each block as it goes (the driver's flow control paces
    /// the connection meanwhile).
    /// </summary>
    class Limiter
    {
        private NF_EventHandlerInternal pfEventHandler;
        private NFEventHandler.DataReceviedDelegate dataReceived;
        private bool download;
        private Dictionary<string, ApplicationConnections> applications = new Dictionary<string, ApplicationConnections>();

        public Limiter(NF_EventHandlerInternal pfEventHandler, NFEventHandler.DataReceviedDelegate dataReceived, NFEventHandler.NetworkLimitStateChangedDelegate networkLimitStateChanged, bool download)
        {
            this.pfEventHandler = pfEventHandler;
            this.dataReceived = dataReceived;
            this.download = download;
        }

        /// <summary>
        /// The application's queue; one set to close is replaced by a new one.
        /// </summary>
        public ApplicationConnections AddApplication(string name)
        {
            lock (applications)
            {
                ApplicationConnections application;
                if (!applications.TryGetValue(name, out application) || application.WillClose)
                {
                    application = new ApplicationConnections(this);
                    applications[name] = application;
                }
                return application;
            }
        }

        internal void Pass(ConnectionPackage package)
        {
            var handle = GCHandle.Alloc(package.Data, GCHandleType.Pinned);
            try
            {
                if (download)
                    pfEventHandler.tcpReceive(package.id, handle.AddrOfPinnedObject(), package.Data.Length);
                else
                    pfEventHandler.tcpSend(package.id, handle.AddrOfPinnedObject(), package.Data.Length);
            }
            finally
            {
                handle.Free();
            }
            if (dataReceived != null)
                dataReceived(package.Data.Length, !download);
        }
    }

    /// <summary>
    /// The queue of one application's connection packages.
    /// </summary>
    class ApplicationConnections
    {
        private Limiter limiter;
        private BlockingCollection<ConnectionPackage> packages = new BlockingCollection<ConnectionPackage>();

        internal ApplicationConnections(Limiter limiter)
        {
            this.limiter = limiter;
            var thread = new Thread(() =>
            {
                foreach (var package in packages.GetConsumingEnumerable())
                {
                    limiter.Pass(package);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public bool WillClose { get; private set; }

        public void AddPackage(ulong id, byte[] data)
        {
            packages.Add(new ConnectionPackage() { id = id, Data = data });
        }

        /// <summary>
        /// What is queued still goes out; then the queue's thread ends.
        /// </summary>
        public void SetWillClose()
        {
            WillClose = true;
            packages.CompleteAdding();
        }
    }
}
