/*
 * Stores the filter settings for each client, keyed by client id (MasaNo), and maps between
 * ClientSetting rows and ClientSettingSurrogate objects. A read never fails for a missing row. It
 * returns defaults instead: filtering, content filtering and default blocking on, all limits and
 * timers at 0, settings inactive. A save checks for the row, then updates or inserts it, all under
 * a static lock. GetClientSettings loads the whole table once and builds one entry for every id
 * from 0 to p.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Transactions;
using CallaTec.Filter.Server.Data.Surrogates;

namespace CallaTec.Filter.Server.Data.Repository
{
    public class ClientSettingRepository
    {
        /// <summary>
        /// The lock is static, so all repository instances share it. It only orders callers within
        /// this process.
        /// </summary>
        private static object syncLock = new object();

        public Surrogates.ClientSettingSurrogate GetClientSettingKaldir(int MasaNo)
        {
            ClientSettingSurrogate rt = new ClientSettingSurrogate();
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                var _query = (from c in DbContext.ClientSettings
                                      where c.clientid == MasaNo
                                      select c).FirstOrDefault();
                if(_query != null)
                { 
                    // Two columns have different names in the surrogate: networkuploadtimer maps
                    // to NetworkUploadLimitTimer and declineremoveable maps to DeclineRemovable.
                    rt.MasaNo = _query.clientid;
                    rt.ClientName = _query.clientname;
                    rt.FilterActive = _query.filteractive;
                    rt.ContentFilterActive = _query.contentfilteractive;
                    rt.DefaultBlock = _query.defaultblock;
                    rt.NetworkLimit = _query.networklimit;
                    rt.NetworkLimitTimer = _query.networklimittimer;
                    rt.NetworkUploadLimit = _query.networkuploadlimit;
                    rt.NetworkUploadLimitTimer = _query.networkuploadtimer;
                    rt.SettingsActive = _query.settingsactive;
                    rt.DeclineRemovable = _query.declineremoveable;
                    rt.SendUsbChanges = _query.sendusbchanges;
                }
                else
                {
                    rt.MasaNo = MasaNo;
                    // A missing row gets a name built from its id, so MasaNo 7 gives "Masa-7".
                    // Nothing is written to the database, and the defaults exist only in the
                    // returned object.
                    rt.ClientName = "Masa-" + MasaNo.ToString();
                    rt.FilterActive = true;
                    rt.ContentFilterActive = true;
                    rt.DefaultBlock = true;
                    rt.NetworkLimit = 0;
                    rt.NetworkLimitTimer = 0;
                    rt.NetworkUploadLimit = 0;
                    rt.NetworkUploadLimitTimer = 0;
                    rt.SettingsActive = false;
                    rt.DeclineRemovable = true;
                    rt.SendUsbChanges = true;
                }
            }
            return rt;
        }

        public void SaveClientSetting(Surrogates.ClientSettingSurrogate data)
        {
            // The lookup and the insert or update run under one lock. Two saves for the same new
            // id in this process therefore cannot both see no row and both insert.
            lock (syncLock)
            {
                ClientSetting _clientsetting = null;
                using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
                {
                    var _query = (from c in DbContext.ClientSettings
                                  where c.clientid == data.MasaNo
                                  select c).FirstOrDefault();

                    if (_query != null)
                    {
                        // Every field, including ClientName, is overwritten from data. A caller
                        // must send the full setting, not only the fields that changed.
                        _query.settingsactive = data.SettingsActive;
                        _query.contentfilteractive = data.ContentFilterActive;
                        _query.defaultblock = data.DefaultBlock;
                        _query.filteractive = data.FilterActive;
                        _query.networklimit = data.NetworkLimit;
                        _query.networklimittimer = data.NetworkLimitTimer;
                        _query.networkuploadlimit = data.NetworkUploadLimit;
                        _query.networkuploadtimer = data.NetworkUploadLimitTimer;
                        _query.sendusbchanges = data.SendUsbChanges;
                        _query.declineremoveable = data.DeclineRemovable;
                        _query.clientname = data.ClientName;
                        // The row is already tracked by the context. Setting its state to Modified
                        // makes SaveChanges write every column.
                        DbContext.Entry(_query).State = System.Data.Entity.EntityState.Modified;
                        DbContext.SaveChanges();
                        return;
                    }
                    else
                    {
                        _clientsetting = new ClientSetting();
                        // The key comes from data.MasaNo rather than from the database, so the
                        // row's id matches the client number.
                        _clientsetting.clientid = data.MasaNo;
                        _clientsetting.clientname = data.ClientName;
                        _clientsetting.settingsactive = data.SettingsActive;
                        _clientsetting.contentfilteractive = data.ContentFilterActive;
                        _clientsetting.defaultblock = data.DefaultBlock;
                        _clientsetting.filteractive = data.FilterActive;
                        _clientsetting.networklimit = data.NetworkLimit;
                        _clientsetting.networklimittimer = data.NetworkLimitTimer;
                        _clientsetting.networkuploadlimit = data.NetworkUploadLimit;
                        _clientsetting.networkuploadtimer = data.NetworkUploadLimitTimer;
                        _clientsetting.sendusbchanges = data.SendUsbChanges;
                        _clientsetting.declineremoveable = data.DeclineRemovable;
                        // Attach followed by the Added state makes SaveChanges issue an insert for
                        // this new object.
                        DbContext.ClientSettings.Attach(_clientsetting);
                        DbContext.Entry(_clientsetting).State = System.Data.Entity.EntityState.Added;
                        DbContext.SaveChanges();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// p is the highest id, inclusive. p = 3 gives four entries for ids 0 to 3, and a negative
        /// p gives an empty list. Rows with a negative id or an id above p are left out.
        /// </summary>
        public List<ClientSettingSurrogate> GetClientSettings(int p)
        {
            List<ClientSettingSurrogate> rt = new List<ClientSettingSurrogate>();
            var _ClientSettings = new List<ClientSetting>();
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                // The whole table is read in one query and the context is closed before the loop.
                // Each id is then looked up in memory.
                _ClientSettings = (from c in DbContext.ClientSettings
                                  select c).ToList();                
            }

            for (int i = 0; i <= p; i++)
            {
                ClientSettingSurrogate _item = new ClientSettingSurrogate();
                // If several rows share a clientid, the first one is used.
                var _clientsetting = _ClientSettings.Where(u => u.clientid == i).FirstOrDefault();
                if (_clientsetting != null)
                {
                    _item.MasaNo = _clientsetting.clientid;
                    _item.ClientName = _clientsetting.clientname;
                    _item.FilterActive = _clientsetting.filteractive;
                    _item.ContentFilterActive = _clientsetting.contentfilteractive;
                    _item.DefaultBlock = _clientsetting.defaultblock;
                    _item.NetworkLimit = _clientsetting.networklimit;
                    _item.NetworkLimitTimer = _clientsetting.networklimittimer;
                    _item.NetworkUploadLimit = _clientsetting.networkuploadlimit;
                    _item.NetworkUploadLimitTimer = _clientsetting.networkuploadtimer;
                    _item.SettingsActive = _clientsetting.settingsactive;
                    _item.DeclineRemovable = _clientsetting.declineremoveable;
                    _item.SendUsbChanges = _clientsetting.sendusbchanges;

                }
                else
                {
                    _item.MasaNo = i;
                    // These defaults match GetClientSettingKaldir, except ClientName is empty here
                    // instead of "Masa-" plus the id.
                    _item.ClientName = "";
                    _item.FilterActive = true;
                    _item.ContentFilterActive = true;
                    _item.DefaultBlock = true;
                    _item.NetworkLimit = 0;
                    _item.NetworkLimitTimer = 0;
                    _item.NetworkUploadLimit = 0;
                    _item.NetworkUploadLimitTimer = 0;
                    _item.SettingsActive = false;
                    _item.SendUsbChanges = true;
                    _item.DeclineRemovable = true;

                }
                rt.Add(_item);
            }
            return rt;
        }
    }
}
