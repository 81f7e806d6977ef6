using System;
using pfapinet;
using System.Collections.Generic;

namespace CallaTec.Filter.Core
{
    #region [ enum ContentFilterParam ]

    //
    // Summary:
    //     The following are the values of the configuration parameters that can be passed
    //     to the content filtering engine.
    enum ContentFilterParam
    {
        CFP_FILTER_SSL = 0,
        CFP_FILTER_RAW = 1,
        CFP_HTML_STOP_WORD = 2,
        CFP_URL_STOP_WORD = 3,
        /// <summary>
        /// CFP_SKIP_DOMAIN is 5 and CFP_BLOCK_PAGE is 4. The assigned numbers are what get passed,
        /// not the declaration order.
        /// </summary>
        CFP_SKIP_DOMAIN = 5,
        CFP_BLOCK_PAGE = 4,
        CFP_BLOCK_IMAGES = 6,
        CFP_BLOCK_FLV = 7,
        CFP_BLOCK_ADDRESS = 8,
        CFP_MAIL_PREFIX = 9,
        CFP_BLOCK_ICQ_UIN = 10,
        CFP_BLOCK_ICQ_STRING = 11,
        CFP_BLOCK_ICQ_FILE_TRANSFERS = 12,
    }

    #endregion

    #region [ enum BLACKLISTTYPE ]

    public enum BLACKLISTTYPE
    {
        Url = 0,
        Word = 1
    }

    #endregion

    #region [ FilterQueuItem ]
    /// <summary>
    /// Holds the pending packets of one connection, identified by ID, and decides when that
    /// connection may be closed.
    /// </summary>
    class FilterQueuItem
    {
        private object syncLock = new object() ;
        private List<DataPacket> willRemove = new List<DataPacket>() ;
        public ulong ID { get; set; }
        public Action<FilterQueuItem> RemoveMe;

        // A list keeps the packets in the order they came, which is the order they are sent in.
        private List<DataPacket> _Packages ;
        private List<DataPacket> Packages
        {
            get {
                if (_Packages == null)
                {
                    _Packages = new List<DataPacket>() ;
                }
                return _Packages; 
            }
        }

        /// <summary>
        /// Clearing ReadyForDisconnect here means a disconnect that arrives later waits for this
        /// packet's check.
        /// </summary>
        public void AddPackage(DataPacket packet)
        {
            lock (syncLock)
            {
                packet.ContentRead = this.ContentRead;
                ReadyForDisconnect = false;
                packet.Finished += packet_Finished;
                this.Packages.Add(packet);
            }
            // The check thread starts only after the packet is subscribed and in the set, so its
            // Finished always finds it there.
            System.Threading.Thread t = new System.Threading.Thread(() => {
                packet.StartCheckBlockList();
            });
            t.Start();
        }

        public void ClearPacks() {
            _Packages = null;
        }

        void removeCallback(object state) {
            if (Packages != null) {
                Packages.RemoveAll((u) => u.Sended);
            }
        }

        private bool ReadyForDisconnect;
        /// <summary>
        /// Each finished check sends every completed, unsent packet. Hitting one still being
        /// checked sets wait and stops the loop, in the order the packets came.
        /// </summary>
        void packet_Finished(object sender, EventArgs e)
        {
            if (sender is DataPacket)
            {
                // The disconnect is decided under the same lock as the DisconnectObj setter, so
                // the two cannot miss each other.
                lock (syncLock)
                {
                    var wait = false;
                    if (!ReadyForDisconnect)
                    {
                        foreach (var item in Packages)
                        {
                            if (item.QueryCompleted && !item.Sended)
                            {
                                item.Send(ID);
                                item.Sended = true;
                                willRemove.Add(item);
                            }
                            else if (!item.QueryCompleted)
                            {
                                wait = true;
                                break;
                            }
                        }
                        foreach (var item in this.willRemove)
                        {
                            this.Packages.Remove(item);
                        }
                        this.willRemove.Clear();
                    }

                    // If nothing is pending and the disconnect has arrived, post it once and drop
                    // this item. Otherwise mark the item ready so the DisconnectObj setter posts
                    // it.
                    if (!wait && DisconnectObj != null)
                    {
                        var obj = DisconnectObj;
                        _DisconnectObj = null;
                        PFAPI.pf_postObject(ID, ref obj);
                        if (RemoveMe != null) {
                            RemoveMe(this);
                        }
                    }
                    else if (!wait)
                    {
                        ReadyForDisconnect = !wait;
                    }
                }
            }
        }

        public string RequestType { get; set; }

        private PFObject _DisconnectObj ;
        public PFObject DisconnectObj
        {
            get { return _DisconnectObj; }
            set {
                lock (syncLock)
                {
                    _DisconnectObj = value;
                    // When every packet has already been sent, the disconnect is posted as soon as
                    // it is assigned.
                    if (ReadyForDisconnect)
                    {
                        PFAPI.pf_postObject(ID, ref _DisconnectObj);
                        if (RemoveMe != null) {
                            RemoveMe(this);
                        }
                    }
                }
            }
        }

        public bool FirstRequest { get; set; }
        
        public bool ContentRead { get; set; }
    }
    #endregion
}
