/*
 * Keeps a per-day log of which IP and MAC address pairs are seen on the local subnets. A record is
 * opened when a pair appears, and an end time is stamped when its MAC address is no longer found.
 * The constructor works out which subnets to scan from the machine's own addresses and starts a
 * timer. Each tick, or a call to UpdateNow, loads today's records, scans the LAN and updates the
 * shared Surrogates list. It then looks up host names for newly added records and saves the list
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Utilities;

namespace CallaTec.Filter.Server.Core
{
  public  sealed class IpLogProcesses
    {
        private static IpLogProcesses _Instance;
        private System.Threading.Timer ipLogTimer;
        private string[] baseIPs;
        /// <summary>
        /// Set while a run is under way. It is read and set only under inProgressLock, and it is
        /// cleared in the finally block.
        /// </summary>
        bool inProgress = false;
        object inProgressLock = new object();
        public IpLogProcesses()
        {
           List<String> ips = new NetworkUtility().GetLocalIps();
            List<String> baseIpsAll = new List<string>();
            foreach (var item in ips)
            {
                var bs = item.Substring(0, item.Length - (item.Length - item.LastIndexOf('.'))) + ".0";
                baseIpsAll.Add(bs);
            }
            // Grouping by value and taking each key removes duplicates, so two local addresses on
            // one subnet cause only one scan of it.
            this.baseIPs =baseIpsAll.GroupBy(c=>c).Select(gr=>gr.Key).ToArray();
            // The first run comes one minute after construction, then one every five minutes.
            // Ticks run on thread-pool threads, so one can overlap UpdateNow, and the in-progress
            // flag settles that.
            this.ipLogTimer = new System.Threading.Timer(this.IpLogTimerCallback, null,
                TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5));
        }

      
        private List<IpLogSurrogate> _Surrogates;

        /// <summary>
        /// Never returns null, because an empty list is created on first read. Each run replaces
        /// the list with the one loaded for today, so a reference taken earlier goes stale.
        /// </summary>
        public List<IpLogSurrogate> Surrogates
        {
            get
            {if (_Surrogates == null)
                 {
                      _Surrogates = new List<IpLogSurrogate>();
                }

                return _Surrogates;
            }
            set
            {
                _Surrogates = value;
            }
        }

        /// <summary>
        /// Creates the instance on first read, which also starts its timer.
        /// </summary>
        public static IpLogProcesses Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new IpLogProcesses();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Runs a scan on the caller's thread. It returns at once if a run is already in progress.
        /// </summary>
        public void UpdateNow()
        {
            IpLogTimerCallback(null);
        }

        private void IpLogTimerCallback(object state)
        {
            // A run that starts while another is marked in progress returns at once. This applies
            // to both timer ticks and UpdateNow; the lock makes the check and the mark one step.
            lock (inProgressLock)
            {
                if (inProgress)
                    return;
                inProgress = true;
            }
            try
            {
                IpLogRepository repo = new IpLogRepository();
                // Only today's records are loaded, so a record left open on an earlier day is not
                // closed by this run.
                this.Surrogates = repo.GetIpLogs(DateTime.Now.Date);
     
                // Each pair holds the IP address as Key and the MAC address as Value, as the
                // fields they are copied into show.
                var ipAndMacAddresses = new NetworkUtility().GetAllIpAndMacOnLan(this.baseIPs);
                foreach (var item in ipAndMacAddresses)
                {
                    if (string.IsNullOrWhiteSpace(item.Value)
                        || string.IsNullOrWhiteSpace(item.Key))
                        continue;
                    // A new record is opened only when no open record has both this MAC and this
                    // IP. A closed record for the same pair does not count, so a device that comes
                    // back gets a fresh record. NewAdded marks the record for the host name
                    // lookup.
                    if (this.Surrogates.Where(c => c.MacAddress == item.Value &&
                          c.IpAddress == item.Key && !c.EndTime.HasValue).ToList().Count == 0)
                    {
                        IpLogSurrogate newIpLog = new IpLogSurrogate();
                        newIpLog = new IpLogSurrogate();
                        newIpLog.Date = DateTime.Now.Date;
                        newIpLog.IpAddress = item.Key;
                        newIpLog.MacAddress = item.Value;
                        newIpLog.StartTime = DateTime.Now;
                        newIpLog.NewAdded = true;
                        this.Surrogates.Add(newIpLog);
                    }
                }
          
        


                // Closing matches on MAC alone, so a record stays open as long as its MAC is seen
                // under any IP. When nothing matches, SingleOrDefault yields the default pair with
                // a null key and value, and the comparison below catches that. An end time that is
                // already set is kept.
                foreach (var item in this.Surrogates)
                {
                    var exist = ipAndMacAddresses.Where(c => c.Value == item.MacAddress).Take(1).SingleOrDefault();
                    if (exist.Equals(new KeyValuePair<string, string>()))
                    {
                        if (!item.EndTime.HasValue)
                        {
                            item.EndTime = DateTime.Now;
                        }
                    }


                }
                // Host names are looked up before saving, so they are stored with the new records.
                this.SetHostNames();
                repo.SaveIpLogs(this.Surrogates);
            }
            finally
            {
                // A run that throws is over too, so later runs are not turned away.
                inProgress = false;
            }
        }

        /// <summary>
        /// Updates today's records from a scan much like IpLogTimerCallback does. It has no
        /// in-progress guard, skips no blank entries and sets no NewAdded flag, so SetHostNames
        /// does not pick up the records it adds.
        /// </summary>
        private void IpLogTimerCallbackEx(object state)
        {
            IpLogRepository repo = new IpLogRepository();
            this.Surrogates = repo.GetIpLogs(DateTime.Now.Date);

            var ipAndMacAddresses = new NetworkUtility().GetAllIpAndMacOnLan(this.baseIPs);
            foreach (var item in ipAndMacAddresses)
            {
                // Matches on both MAC and IP, whether the record is open or closed. Each closed
                // match adds a new open record. With no match, one record is added.
                var ipsmatches = this.Surrogates.Where(c => c.MacAddress == item.Value &&  c.IpAddress == item.Key ).ToList();
                if (ipsmatches.Count > 0)
                {
                    foreach (var ipmatch in ipsmatches)
                    {
                        if (ipmatch.EndTime.HasValue)
                        {//was taken of earlier
                            IpLogSurrogate newIpLog = new IpLogSurrogate();
                            newIpLog = new IpLogSurrogate();
                            newIpLog.Date = DateTime.Now.Date;
                            newIpLog.IpAddress = item.Key;
                            newIpLog.MacAddress = item.Value;
                            newIpLog.StartTime = DateTime.Now;
                            this.Surrogates.Add(newIpLog);
                        }
                    }
                }
                else
                {
                    IpLogSurrogate one = new IpLogSurrogate();
                    one = new IpLogSurrogate();
                    one.Date = DateTime.Now.Date;
                    one.IpAddress = item.Key;
                    one.MacAddress = item.Value;
                    one.StartTime = DateTime.Now;
                    this.Surrogates.Add(one);
                }

                // ipsmatches already share this IP, so the filter below keeps them all, and each
                // closed match adds a record a second time. For a pair with no match and a
                // non-null MAC, the else-if adds a second record beside the one added above.
                if (ipsmatches.Count > 0)
                {
                    var ipmatches = ipsmatches.Where(u => u.IpAddress == item.Key).ToList();
                    if (ipmatches.Count > 0)
                    {
                        foreach (var ipmatch in ipmatches)
                        {
                            if (ipmatch.EndTime.HasValue)
                            {//was taken of earlier
                                IpLogSurrogate newIpLog = new IpLogSurrogate();
                                newIpLog = new IpLogSurrogate();
                                newIpLog.Date = DateTime.Now.Date;
                                newIpLog.IpAddress = item.Key;
                                newIpLog.MacAddress = item.Value;
                                newIpLog.StartTime = DateTime.Now;
                                this.Surrogates.Add(newIpLog);
                            }
                        }
                    }
                    else
                    {
                        IpLogSurrogate one = new IpLogSurrogate();
                        one = new IpLogSurrogate();
                        one.Date = DateTime.Now.Date;
                        one.IpAddress = item.Key;
                        one.MacAddress = item.Value;
                        one.StartTime = DateTime.Now;
                        this.Surrogates.Add(one);
                    }
                }
                else if (item.Value != null)
                {
                    IpLogSurrogate newIpLog = new IpLogSurrogate();
                    newIpLog.Date = DateTime.Now.Date;
                    newIpLog.IpAddress = item.Key;
                    newIpLog.MacAddress = item.Value;
                    newIpLog.StartTime = DateTime.Now;
                    this.Surrogates.Add(newIpLog);
                }

            }


            // Same closing step as in IpLogTimerCallback, matched on MAC only.
            foreach (var item in this.Surrogates)
            {
                var exist = ipAndMacAddresses.Where(c => c.Value == item.MacAddress ).Take(1).SingleOrDefault();
                if (exist.Equals(new KeyValuePair<string,string>()))
                {
                    if (!item.EndTime.HasValue)
                    {
                        item.EndTime = DateTime.Now;
                    }
                }


            }
            this.SetHostNames();
            repo.SaveIpLogs(this.Surrogates);
       
        }
        private void SetHostNames()
        {
            // Only records flagged NewAdded are resolved. The lookups run in parallel, each
            // setting the MachineName of its own record.
            var ipsForHostName = this.Surrogates.Where(u => u.NewAdded).ToList();

            Parallel.ForEach(ipsForHostName, ipsur =>
            {
                     // Any failure is swallowed and leaves MachineName as it was. This includes an
                     // IP string that IPAddress.Parse rejects or a failed reverse lookup.
                     try
                     {
                         // Records that are already closed are not looked up.
                         if (!ipsur.EndTime.HasValue)
                         {
                             ipsur.MachineName = System.Net.Dns.GetHostByAddress(System.Net.IPAddress.Parse(ipsur.IpAddress)).HostName;
                         }
                     }
                     catch
                     { }
            });


        }
    }
}
