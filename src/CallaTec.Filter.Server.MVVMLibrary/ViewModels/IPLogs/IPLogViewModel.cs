/*
 * Read-only wrapper that exposes one IP log record's fields as display properties, turning its
 * nullable start and end times into strings.
 */
using System;
using CallaTec.Filter.Server.Data.Surrogates;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.IPLogs
{
    public class IPLogViewModel 
    {
        /// <summary>
        /// Kept for the view model's lifetime; every property reads straight through to it, so
        /// later changes to the record show on the next read.
        /// </summary>
        private IpLogSurrogate iplog;

        public IPLogViewModel(IpLogSurrogate ipLogSurrogate)
        {
            this.iplog = ipLogSurrogate;
        }

        public DateTime Date
        {
            get
            {
                return iplog.Date;
            }
        }

        public string StartTime
        {
            get
            {
                // A missing time yields an empty string rather than null; a present value uses
                // DateTime.ToString's current-culture format.
                if (iplog.StartTime.HasValue)
                    return iplog.StartTime.Value.ToString();

                return "";
            }
        }

        public string EndTime
        {
            get
            {
                if (iplog.EndTime.HasValue)
                    return iplog.EndTime.Value.ToString();
                return "";
            }
        }

        public string IP
        {
            get
            {
                return iplog.IpAddress;
            }
        }

        public string HostName { get { return iplog.MachineName; } }

        public string MAC
        {
            get
            {
                return iplog.MacAddress;
            }
        }
    }
}
