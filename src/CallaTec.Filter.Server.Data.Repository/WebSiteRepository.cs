/*
 * Stores and queries the WebSites table of blocked and allowed addresses, mostly through
 * short-lived CCTibContext instances opened with EFConnection.ConnectionString(). A version of -1
 * marks the rows that the EDITABLE flag selects, and the other versions belong to numbered update
 * sets that DeleteVersion, DeleteVersionRange and SaveBulkUpdates replace. The update methods
 * build WebSite entities in parallel into concurrent bags and pass them to the paged AddWebSites
 * and DeleteWebSites, which work 5000 entities per page and save every 100; UpdateWebSites and
 * UpdateCallaTecWebSites then finish with DeleteDuplicates. Coverage between addresses is decided
 * by the static KapsadigimWebSiteleri (rows under an address) and BeniKapsayanWebSiteleri (rows
 * that cover an address), which narrow candidates with a text query and then compare domains,
 * hosts and prefixes in memory. Progress goes to an Action<int> as a percentage, and each stage
 * reports into its own span of that scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Data;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Utilities;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Data.Entity.Validation;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Transactions;
using System.Threading.Tasks;
using System.Threading;
using CallaTec.Filter.Commons;

namespace CallaTec.Filter.Server.Data.Repository
{
    /// <summary>
    /// Internet sitelerinin kapsanılması ve dosya olarak girilen sitelerin veri tabanına atılmasını sağlar.
    /// </summary>
    public class WebSiteRepository
    {
        public WebSiteRepository()
        {
        }

        /// <summary>
        /// Returns only id and address of every versioned row, meaning any version other than -1;
        /// the other surrogate fields keep their defaults.
        /// </summary>
        public List<WebSiteSurrogate> GetNotTestedSites()
        {
            List<WebSiteSurrogate> sites = new List<WebSiteSurrogate>();
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                sites = context.WebSites.Where(c => c.version != -1).Select(c => new WebSiteSurrogate() { Address = c.webaddress, ID = c.id }).ToList();
            }
            return sites;
        }

        public void UpdateTested(string website)
        {
        }

        public long GetCurrentVersion()
        {
            long version = 0;
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Every non -1 version is loaded and the maximum is taken in memory; with no
                // versioned rows the result stays 0, so a table holding only editable rows reports
                // version 0.
                List<long> list = context.WebSites.Where(c => c.version != -1).Select(c => c.version).ToList();

                if (list.Count > 0)
                {
                    version = list.Max();
                }
            }
            return version;
        }

        /// <summary>
        /// Tüm engelli websiteleri döndürür
        /// </summary>
        /// <returns></returns>
        public List<WebSiteSurrogate> GetAllBlockedWebSites()
        {
            List<WebSiteSurrogate> toplam = new List<WebSiteSurrogate>();
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Blocked rows of every version, editable ones included, with all five surrogate
                // fields filled.
                toplam = (from c in context.WebSites
                          where c.allowed == false
                          select new WebSiteSurrogate()
                          {
                              Version = c.version,
                              Address = c.webaddress,
                              ID = c.id,
                              Allowed = c.allowed,
                              NotSubLink = c.notsublink
                          }).ToList();
            }

            return toplam;
        }
        /// <summary>
        /// Engelli siteleri listeler
        /// </summary>
        /// <param name="siteadress"></param>
        /// <returns></returns>
        public List<WebSiteSurrogate> GetBlockedWebSites(string siteadress)
        {

            List<WebSiteSurrogate> toplam = new List<WebSiteSurrogate>();
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // StartsWith becomes a SQL prefix match, so "a.com" also returns blocked rows such
                // as "a.company.net".
                toplam = (from c in context.WebSites
                          where (c.webaddress.StartsWith(siteadress) && (c.allowed == false))
                          select new WebSiteSurrogate()
                          {
                              Version = c.version,
                              Address = c.webaddress,
                              ID = c.id,
                              Allowed = c.allowed,
                              NotSubLink = c.notsublink
                          }).ToList();
            }

            return toplam;
        }

        /// <summary>
        /// Kapsayan siteleri editableden kaldırır.
        /// Belirlenen sitenin benim kapsadigim websiteleri editable da varsa silinir sadece core eşleşecek ise silinmez.
        /// </summary>
        /// <param name="siteaddress"></param>
        /// <param name="orjid"></param>
        public void DeleteIncludeMeWebSitesFromEditable(string siteaddress, long orjid)
        {
            // Editable rows of either allowed state that siteaddress covers; the row with orjid is
            // skipped below, so the record being edited is not deleted with the others.
            var editable = KapsadigimWebSiteleri(siteaddress, WebSiteEnum.ALLOWED_BLOCKED | WebSiteEnum.EDITABLE);
            if (editable.Count == 0) return;

            List<WebSite> sites = new List<WebSite>();

            foreach (var item in editable)
            {
                if(item.ID != orjid)
                {
                    // A stub carrying only the key is enough, because DeleteWebSites attaches it
                    // and marks it removed without loading the row.
                    WebSite ws = new WebSite();
                    ws.id = item.ID;
                    sites.Add(ws);
                }
            }
            // The empty callback means this clean-up reports no progress.
            DeleteWebSites(sites, (c) => { return; });
        }

        /// <summary>
        /// Izin verilen websiteleri listeler
        /// </summary>
        /// <param name="siteadress"></param>
        /// <returns></returns>
        public List<WebSiteSurrogate> GetAllowedWebSites(string siteadress)
        {
            List<WebSiteSurrogate> toplam = new List<WebSiteSurrogate>();
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                toplam = (from c in context.WebSites
                          where (c.webaddress.StartsWith(siteadress) && (c.allowed == true))
                          select new WebSiteSurrogate()
                          {
                              Version = c.version,
                              Address = c.webaddress,
                              ID = c.id,
                              Allowed = c.allowed,
                              NotSubLink = c.notsublink
                          }).ToList();
            }

            return toplam;
        }
        /// <summary>
        /// Izin verilen websiteleri listeler
        /// </summary>
        /// <param name="siteadress"></param>
        /// <returns></returns>
        public List<WebSiteQueryItem> GetAllowedWebSitesStrings(string siteadress)
        {
            List<WebSiteQueryItem> toplam = new List<WebSiteQueryItem>();
            try
            {
                using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
                {
                    // Same prefix match as GetBlockedWebSites but for allowed rows, and only
                    // address and NotSubLink are returned.
                    toplam = (from c in context.WebSites
                              where (c.webaddress.StartsWith(siteadress) && c.allowed)
                              select new WebSiteQueryItem()
                              {
                                  WebSite = c.webaddress,
                                  NotSubLink = c.notsublink
                              }).ToList();
                }
            }
            catch
            {

            }

            return toplam;
        }
        /// <summary>
        /// izin verilmeyen websiteleri listeler
        /// </summary>
        /// <param name="siteadress"></param>
        /// <returns></returns>
        public List<WebSiteQueryItem> GetBlockedWebSitesStrings(string siteadress, bool onlyTib)
        {
            List<WebSiteQueryItem> toplam = new List<WebSiteQueryItem>();

            try
            {
                // ReadUncommitted lets this read see rows from batches that are not yet committed
                // instead of waiting on their locks.
                using (TransactionScope ts =
                            new TransactionScope(TransactionScopeOption.Required,
                             new TransactionOptions
                             {
                                 IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted
                             }))
                {
                    using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
                    {
                        // With onlyTib true only versioned rows pass; with false, editable rows
                        // (version -1) are included too. Only the address is projected.
                        toplam = (from c in context.WebSites
                                  where (c.webaddress.StartsWith(siteadress) && (c.allowed == false) && (onlyTib == true ?  c.version != -1 : true))
                                  select new WebSiteQueryItem()
                                  {
                                      WebSite = c.webaddress
                                  }).ToList();
                    }
                }
            }
            catch
            {

            }

            return toplam;
        }

        public List<WebSiteSurrogate> GetWebSites(string siteadress)
        {
            List<WebSiteSurrogate> toplam = null;
            using (
                TransactionScope ts =
                            new TransactionScope(TransactionScopeOption.Required,
                             new TransactionOptions
                             {
                                 IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted
                             }))
            {
                using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
                {
                    // NotSubLink is not projected here and keeps the surrogate's default.
                    toplam = (from c in context.WebSites
                              where (c.webaddress.StartsWith(siteadress))
                              select new WebSiteSurrogate()
                              {
                                  Version = c.version,
                                  Address = c.webaddress,
                                  ID = c.id,
                                  Allowed = c.allowed
                              }).ToList();
                }
            }
            return toplam;
        }

        /// <summary>
        /// Returns the entity of the first exact address match, read from a context that is
        /// disposed when the method returns; UpdateWebSites queues it for DeleteWebSites, which
        /// attaches it to a new context. A query failure is swallowed and gives null, which that
        /// caller treats as no row.
        /// </summary>
        public WebSite _GetWebSite(string siteadress)
        {
            WebSite website = null;
            using (
                TransactionScope ts =
                            new TransactionScope(TransactionScopeOption.Required,
                             new TransactionOptions
                             {
                                 IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted
                             }))
            {
                using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
                {
                    try
                    {
                        website = context.WebSites.Where(c => c.webaddress == siteadress).FirstOrDefault();
                    }
                    catch { }
                }
            }
            return website;
        }        
        public WebSiteSurrogate GetWebSite(string siteadress)
        {
            WebSiteSurrogate website = null;
            using (
                TransactionScope ts =
                            new TransactionScope(TransactionScopeOption.Required,
                             new TransactionOptions
                             {
                                 IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted
                             }))
            {
                using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
                {
                    // Exact comparison; when several rows share the address, as DeleteDuplicates
                    // handles, the first one the database returns is used.
                    website = context.WebSites.
                        Where(c => c.webaddress == siteadress).Select(c => new WebSiteSurrogate()
                        {
                            Address = c.webaddress,
                            Allowed = c.allowed,
                            ID = c.id,
                            Version = c.version,
                            NotSubLink = c.notsublink
                        }).FirstOrDefault();
                }
            }

            return website;
        }

        private WebSite GetWebSiteWithContains(string siteadress)
        {
            WebSite website = null;
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // SingleOrDefault throws InvalidOperationException when more than one editable row
                // contains the text, so the text has to single out one row.
                website = context.WebSites.Where(c => c.webaddress.Contains(siteadress) && c.version == -1).SingleOrDefault();
            }
            return website;
        }

        public List<WebSiteSurrogate> GetEditableWebSites(bool Allowed)
        {
            List<WebSiteSurrogate> websites = null;

            try
            {
                using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
                {
                    // On failure null is returned rather than an empty list, so callers must check
                    // for null.
                    websites = context.WebSites.Where(
                        c => c.version == -1
                        && c.allowed == Allowed
                        )
                        .Select(c => new WebSiteSurrogate()
                        {
                            Version = c.version,
                            Address = c.webaddress,
                            ID = c.id,
                            Allowed = c.allowed,
                            NotSubLink = c.notsublink
                        }).ToList();
                }
            }
            catch { }

            return websites;
        }

        public WebSiteSurrogate GetWebSite(int id)
        {
            WebSiteSurrogate result = null;
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // id is the key, so at most one row matches; null is returned when none does.
                WebSite web = context.WebSites.Where(c => c.id == id).SingleOrDefault();
                if (web != null)
                {
                    result = new WebSiteSurrogate();
                    result.ID = web.id;
                    result.Address = web.webaddress;
                    result.Version = web.version;
                    result.Allowed = web.allowed;
                    result.NotSubLink = web.notsublink;
                }
            }
            return result;
        }

        /// <summary>
        /// Tüm internet siteleri listeler
        /// </summary>
        public List<WebSiteSurrogate> GetAllSites()
        {
            List<WebSiteSurrogate> toplam = new List<WebSiteSurrogate>();
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                toplam = (from c in context.WebSites
                          select new WebSiteSurrogate()
                          {
                              ID = c.id,
                              Version = c.version,
                              Address = c.webaddress,
                              Allowed = c.allowed,
                              NotSubLink = c.notsublink
                          }).ToList();
            }

            return toplam;
        }


        /// <summary>
        /// Güncelleme için
        /// Tüm internet siteleri listeler
        /// </summary>
        /// <returns></returns>
        public List<FilterUpdateWebSite> GetAllSitesForUpdate()
        {
            // Only editable rows are exported here. They are loaded as whole entities and
            // converted in memory, since LINQ to Entities does not translate ToLower with a
            // culture argument.
            List<FilterUpdateWebSite> result = new List<FilterUpdateWebSite>();

            List<WebSite> toplam = null;
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                toplam = (from c in context.WebSites
                          where c.version == -1
                          select c).ToList();
            }

            foreach (var item in toplam)
            {
                // Lowercasing uses the fixed en-US culture, so the result does not depend on the
                // thread culture; under Turkish culture, for example, "I" would become the dotless
                // "ı".
                result.Add(new FilterUpdateWebSite()
                {
                    ID= item.id,
                    SurumNo = item.version,
                    WebAdres = item.webaddress.ToLower(usaCulture)
                });

            }
            return result;
        }

        /// <summary>
        /// Güncelleme için
        /// Tüm internet siteleri listeler
        /// </summary>
        /// <returns></returns>
        private List<FilterUpdateWebSite> GetAllSitesForFilterUpdate()
        {
            // Unlike GetAllSitesForUpdate, this takes rows of every version and keeps addresses in
            // their stored case.
            List<FilterUpdateWebSite> toplam = new List<FilterUpdateWebSite>();
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                toplam = (from c in context.WebSites
                          select new FilterUpdateWebSite()
                          {
                              ID = c.id,
                              SurumNo = c.version,
                              WebAdres = c.webaddress                              
                          }).ToList();
            }

            return toplam;
        }

        private void DeleteVersion(long version)
        {
            using (var context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Removes the given version and every higher one in one statement, with {0} sent
                // as a SQL parameter. Editable rows survive any version of zero or more because -1
                // is below it: with version 7, rows of versions -1, 5, 7 and 9 lose 7 and 9.
                context.Database.ExecuteSqlCommand("delete WebSites where version >= {0}", version);
            }
        }

        private void DeleteVersionRange(long startVersion, long endVersion)
        {
            using (var context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Both bounds are inclusive: the range 3 to 5 removes versions 3, 4 and 5. A start
                // of -1 or lower would also remove editable rows.
                context.Database.ExecuteSqlCommand("delete WebSites where version >= {0} and version <= {1}", startVersion, endVersion);
            }
        }

        public int VersionRangeCount(long startVersion, long endVersion)
        {
            int count = 0;
            using (var context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Uses the same inclusive bounds as DeleteVersionRange, so it counts the rows that
                // method would remove for the same range.
                count = context.Database.SqlQuery<int>("select count(id) as toplam from WebSites where version >= {0} and version <= {1}", startVersion, endVersion).Single();
            }

            return count;
        }

        /// <summary>
        /// Static, so it is shared by every repository instance: it serializes SaveBulkUpdates
        /// across instances and guards the bag additions in the parallel loops.
        /// </summary>
        static object syncLock = new object();
        /// <summary>
        /// Fixed culture for lowercasing addresses, independent of the server's current culture.
        /// </summary>
        static System.Globalization.CultureInfo usaCulture = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Websiteleri topluca data tabanına kaydetmek için.
        /// </summary>
        /// <param name="datas"></param>
        public void SaveBulkUpdates(List<FilterUpdateWebSite> datas, Action<int> progressCallback, long startVersion, long endVersion)
        {

            //Tüm surumlerden aralıktaki veri silinir
            DeleteVersionRange(startVersion, endVersion);
            
            // The versions startVersion to endVersion have already been wiped before this point,
            // so datas replaces that range. The build stage covers 0 to 10 percent: birim is one
            // item's share, e.g. 2000 items give 0.005, so the callback fires each time another
            // 200 items are done.
            double birim = (double)10 / datas.Count;
            int currentPercent = 0;
            int i = 0;

            // The range deletion above runs outside this lock; building and inserting run inside
            // it, so a second SaveBulkUpdates from any instance waits until this one has written
            // all its rows.
            lock (syncLock)
            {
                ConcurrentBag<WebSite> added = new ConcurrentBag<WebSite>();

                // At most two threads build entities. The bag holds them in no set order, so the
                // insert order does not follow datas.
                Parallel.ForEach(datas, new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 2
                }, item =>

                {
                    // Only address and version come from the item; id 0 marks the entity as new.
                    WebSite site = new WebSite();
                    site.webaddress = item.WebAdres;
                    site.id = 0;
                    site.version = item.SurumNo;
                    added.Add(site);

                    i++;
                    if ((int)(i * birim) != currentPercent)
                    {
                        currentPercent = (int)(i * birim);
                        progressCallback(currentPercent);
                    }
                });

                // AddWebSites carries progress on from 10 to 100 percent.
                AddWebSites(added.ToList(), progressCallback);
            }

            // The final 100 is sent even when integer rounding left the last stage short of it.
            progressCallback(100);
        }

        /// <summary>
        /// Applies one update set. The rows of the first item's version and above are removed
        /// first, "E" items become new rows with their own version, and "K" items delete the
        /// matching row or, when there is none, the editable rows under the address. datas must not
        /// be empty, because datas[0] is read before anything else.
        /// </summary>
        public void UpdateWebSites(List<FilterUpdateWebSite> datas, System.Action<int> progressCallback)
        {
            //Aktif Surum silinir
            DeleteVersion(datas[0].SurumNo);

            // Deletions and additions are collected first and written after the loop, each through
            // its own paged bulk pass.
            ConcurrentBag<WebSite> added = new ConcurrentBag<WebSite>();
            ConcurrentBag<WebSite> deleted = new ConcurrentBag<WebSite>();

            // birim comes from the count before grouping by address plus Tur, which keeps the
            // first item of each pair. With duplicates the loop therefore ends below 50 percent:
            // 100 items of which 20 are dropped reach 80 × 0.5 = 40.
            double birim = (double)50 / datas.Count;
            int currentPercent = 0;

            //Öncelikle site, tür bazında gruplanır
            datas = datas.GroupBy(u => u.WebAdres + u.Tur).Select(y => y.First()).ToList();
            int i = 0;
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Two workers at a time. Each "K" item runs its own database lookup through
                // _GetWebSite and, when nothing is found, DeleteWebSiteFromEditable, each with its
                // own context.
                Parallel.ForEach(datas, new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 2
                }, item =>
                {
                    // Because DeleteVersion has already run, a row found here is either older
                    // versioned data or an editable row with the exact address.
                    if (item.Tur == "K")
                    {
                        WebSite ws = _GetWebSite(item.WebAdres);
                        if (ws != null)
                        {
                            lock (syncLock)
                            {
                                deleted.Add(ws);
                            }
                        }
                        else
                        {
                            //Editableden de sil.
                            DeleteWebSiteFromEditable(item.WebAdres);
                        }
                    }
                    else if (item.Tur == "E")
                    {
                        // "E" item: queued as a new row carrying the update set's version.
                        WebSite site = new WebSite();
                        site.webaddress = item.WebAdres;
                        site.id = 0;
                        site.version = item.SurumNo;

                        lock (syncLock)
                        {
                            added.Add(site);
                        }
                    }

                    

                    // Items whose Tur is neither "K" nor "E" change nothing but still count toward
                    // progress.
                    i++;
                    if ((int)(i * birim) != currentPercent)
                    {
                        currentPercent = (int)(i * birim);
                        progressCallback(currentPercent);
                    }
                });
            }

            // A row found by several "K" items is deleted once. DeleteFromContext attaches each
            // entity, and EF refuses a second entity with the same key in one context.
            var d1 = deleted.GroupBy(u => u.id).Select(y => y.First()).ToList();
            DeleteWebSites(d1, progressCallback);
            // Only one new row per address is inserted, whichever the bag yields first.
            var susToAdd = added.GroupBy(u => u.webaddress).Select(y => y.First()).ToList();
            AddWebSites(susToAdd, progressCallback);

            progressCallback(100);

            // Runs after the inserts, so an address that now exists both as a new versioned row
            // and as an editable row keeps only the versioned one.
            DeleteDuplicates();
        }

        /// <summary>
        /// Same "E"/"K" handling as UpdateWebSites, but new rows get version -1, which makes them
        /// editable, and no version is deleted beforehand. The degree of parallelism is not capped
        /// here, and no progress is reported during the loop.
        /// </summary>
        public void UpdateCallaTecWebSites(List<FilterUpdateWebSite> datas, System.Action<int> progressCallback)
        {
            ConcurrentBag<WebSite> added = new ConcurrentBag<WebSite>();

            Parallel.ForEach(datas, item => 
            {
                if (item.Tur == "E")
                {
                    WebSite site = new WebSite();
                    site.webaddress = item.WebAdres;
                    site.id = 0;
                    site.version = -1;

                    lock (syncLock)
                    {
                        added.Add(site);
                    }
                }
                else if (item.Tur == "K")
                    DeleteWebSiteFromEditable(item.WebAdres);
            });


            // One insert per address; duplicates already in the table are resolved by
            // DeleteDuplicates afterwards.
            var susToAdd = added.GroupBy(u => u.webaddress).Select(y => y.First()).ToList();
            AddWebSites(susToAdd, progressCallback);

            progressCallback(100);

            DeleteDuplicates();
        }

        /// <summary>
        /// Keeps one row per address. If a versioned row exists, every editable copy goes along
        /// with all versioned copies but one; otherwise one editable copy stays. Example: "a.com"
        /// stored as versions -1, 3 and 5 loses -1 and whichever of 3 and 5 the database returns
        /// second, since the query has no ordering.
        /// </summary>
        public void DeleteDuplicates()
        {
            List<WebSite> silineceks = new List<WebSite>();
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Grouping and counting run in the database and only the duplicated addresses are
                // loaded; each address is then fetched with its own query.
                foreach(var site in context.WebSites.GroupBy(c => c.webaddress).
                    Where(gr => gr.Count() > 1).Select(gr => gr.Key).ToList())
                {
                    var websites = context.WebSites.Where(c => c.webaddress == site).ToList();
                    if (websites.Count > 1)
                    {                        
                        int ayniTest = websites.Where(u => u.version != -1).Count();
                        if(ayniTest > 0)
                        {
                            //editable dan kaydi sil
                            silineceks.AddRange(websites.Where(u => u.version == -1));

                            //test kaydi varsa bir tanesini bırak 
                            if(ayniTest > 1)
                            {
                                silineceks.AddRange(websites.Where(u => u.version != -1).Skip(1));
                            }
                        }
                        else
                        {
                            //editable kalsın
                            silineceks.AddRange(websites.Where(u => u.version == -1).Skip(1));
                        }
                    }
                }
                
            }

            // No progress is reported for this clean-up, hence the empty callback.
            if (silineceks.Count > 0)
                DeleteWebSites(silineceks, u => { });
        }

        /// <summary>
        /// Entry point for inserts: page 0, 5000 entities per page, progress counter starting at 0.
        /// </summary>
        private void AddWebSites(List<WebSite> data, Action<int> progressCallback)
        {
            //Adım 5000 şer
            AddWebSites(data, 5000, 0, 0, progressCallback);
        }
        /// <summary>
        /// Inserts one page of data inside its own transaction scope, then recurses for the next
        /// page and passes i on so progress keeps rising across pages. ToPaged supplies the page's
        /// items and fills tc, which decides whether another page follows.
        /// </summary>
        private void AddWebSites(List<WebSite> data, int pageSize, int page, int oldi, Action<int> progressCallback)
        {
            int tc = 0;
            var items = data.ToPaged(pageSize, page, out tc).ToList();

            CCTibContext context = null;
            int i = oldi;
            // Progress spans 10 to 100 percent. birim is 90 divided by the whole list, not the
            // page, so 1000 entities add 0.09 each and the value rises by one every 11 or 12
            // inserts. currentPercent restarts at 0 on each page, so the first insert of a later
            // page reports again.
            int currentPercent = 0;
            //%10 dan %100 e
            double birim = (double)90/data.Count;
            // Each page commits on its own: a failure rolls back only the current page, and pages
            // already completed stay written. The 120-minute timeout replaces the much shorter
            // default for large pages.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, new System.Transactions.TransactionOptions() { IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted, Timeout = TimeSpan.FromMinutes(120) }))
            {
                try
                {
                    context = new CCTibContext(EFConnection.ConnectionString());
                    // With automatic change detection off, Add does not rescan every tracked
                    // entity, which keeps a page of thousands fast.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    int count = 0;
                    foreach (WebSite entity in items)
                    {
                        count++;

                        // AddToContext saves every 100 adds and may return a new context. The
                        // variable has to take the returned instance, or later adds would go to
                        // the disposed one.
                        context = AddToContext(context, entity, count, 100, true);
                        i++;
                        if ((int)(i * birim) != currentPercent)
                        {
                            currentPercent = (int)(i * birim);
                            progressCallback(10 + currentPercent);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is written to the console and rethrown, so the scope does not
                    // complete: the page is rolled back and the caller hears of the failure.
                    Console.WriteLine(ex.Message);
                    throw;
                }
                finally
                {                    
                    if (context != null)
                    {
                        // Writes the adds left after the last multiple of 100, e.g. the final 37
                        // of a 237-entity page. It also runs on the failure path, before the
                        // rethrow.
                        context.SaveChanges();
                        context.Dispose();
                    }                        
                }
                // Reached only when no exception escaped; completing here commits everything saved
                // for this page.
                scope.Complete();
            }



             if (context != null)
                context.Dispose();
            //Dönüş tüm dataları tek seferde sağlamadı
            if (tc > (items.Count + ((page) * pageSize)))
            {
                // The condition holds while tc exceeds the rows covered through this page. With tc
                // 12000 and pageSize 5000, it recurses after pages 0 and 1 and stops after page 2
                // takes the last 2000.
                AddWebSites(data, pageSize, page + 1, i, progressCallback);
            }
        }

        /// <summary>
        /// Entry point for removals: page 0, 5000 entities per page, progress counter starting at
        /// 0.
        /// </summary>
        private void DeleteWebSites(List<WebSite> data, Action<int> progressCallback)
        {
            DeleteWebSites(data, 5000, 0, 0, progressCallback);
        }

        /// <summary>
        /// Mirror of the paged insert for removals, using ReadCommitted isolation. Progress is
        /// mapped to 50–60 percent, with birim as 10 divided by the whole list.
        /// </summary>
        private void DeleteWebSites(List<WebSite> data, int pageSize, int page, int oldi, Action<int> progressCallback)
        {
            int tc = 0;
            var items = data.ToPaged(pageSize, page, out tc).ToList();

            CCTibContext context = null;
            int i = oldi;
            int currentPercent = 0;

            //%50 den % 60 a varıyor
            double birim = (double)10/data.Count;
            using (var scope = new TransactionScope(TransactionScopeOption.Required, new System.Transactions.TransactionOptions() { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted, Timeout = TimeSpan.FromMinutes(120) }))
            {
                context = new CCTibContext(EFConnection.ConnectionString());
                context.Configuration.AutoDetectChangesEnabled = false;
                int count = 0;
                foreach (WebSite entity in items)
                {
                    count++;

                    context = DeleteFromContext(context, entity, count, 100, true);
                    i++;
                    if ((int)(i * birim) != currentPercent)
                    {
                        currentPercent = (int)(i * birim);
                        progressCallback(50 + currentPercent);
                    }
                }

                // Commits the batches that DeleteFromContext saved at every 100th entity.
                scope.Complete();
            }
            // This save runs after the scope is disposed, so the removals after the last multiple
            // of 100 are written outside that transaction.
            context.SaveChanges();

            if (context != null)
                context.Dispose();

            //Dönüş tüm dataları tek seferde sağlamadı
            if (tc > (items.Count + ((page) * pageSize)))
            {
                // Same page continuation rule as the insert path, with i carried forward for
                // progress.
                DeleteWebSites(data, pageSize, page + 1, i, progressCallback);
            }
        }

        /// <summary>
        /// Attach expects a row with this key to exist. If that row is already gone, the later save
        /// fails with a concurrency exception because no row is affected. Every commitCount-th
        /// entity triggers a save and, with recreateContext, a new context so tracked entities do
        /// not pile up; callers must keep the returned context.
        /// </summary>
        private CCTibContext DeleteFromContext(CCTibContext context, WebSite entity, int count, int commitCount, bool recreateContext)
        {
            context.WebSites.Attach(entity);
            context.Set<WebSite>().Remove(entity);
            if (count % commitCount == 0)
            {
                context.SaveChanges();

                if (recreateContext)
                {
                    context.Dispose();
                    context = new CCTibContext(EFConnection.ConnectionString());
                    context.Configuration.AutoDetectChangesEnabled = false;
                }
            }
            return context;
        }

        /// <summary>
        /// Same batching as DeleteFromContext: the entity is tracked as added and written on every
        /// commitCount-th call or by the caller's final save.
        /// </summary>
        private CCTibContext AddToContext(CCTibContext context, WebSite entity, int count, int commitCount, bool recreateContext)
        {
            context.Set<WebSite>().Add(entity);
            if (count % commitCount == 0)
            {
                context.SaveChanges();
                
                if (recreateContext)
                {
                    context.Dispose();
                    context = new CCTibContext(EFConnection.ConnectionString());
                    context.Configuration.AutoDetectChangesEnabled = false;
                }
            }
            return context;
        }




        /// <summary>
        /// Deletes by key alone without reading the row; an id with no row makes SaveChanges throw.
        /// </summary>
        public void DeleteWebSite(WebSiteSurrogate data)
        {
            WebSite site = new WebSite();
            site.id = data.ID;
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                context.WebSites.Attach(site);
                context.Entry(site).State = EntityState.Deleted;
                context.SaveChanges();
            }
        }

        public void DeleteWebSite(string address)
        {
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Only the first row with this exact address is deleted; any duplicates of it
                // stay.
                var website = context.WebSites.Where(c => c.webaddress == address).FirstOrDefault();
                if(website != null)
                {
                    context.Entry(website).State = EntityState.Deleted;
                    context.SaveChanges();
                }                
            }
        }

        /// <summary>
        /// Takes the first value from the context's GetRowNumber for this address and allowed flag.
        /// No value or a null value gives 0, and the long is narrowed to int.
        /// </summary>
        public int GetRowID(string WebAddress, bool Allowed)
        {
            long? rowno = 0;
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                rowno = context.GetRowNumber(WebAddress, Allowed).FirstOrDefault();
            }
            return (int)rowno.GetValueOrDefault();
        }

        /// <summary>
        /// Adresi içeren editable siteleri siler
        /// </summary>
        /// <param name="site"></param>
        private void DeleteWebSiteFromEditable(string site)
        {
            // KapsadigimWebSiteleri opens its own context for the lookup. This context then
            // reloads the rows by id so they are tracked and can be deleted in one SaveChanges.
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                // The editable rows that the address covers: for "a.com", "a.com/x" and "b.a.com",
                // but not "banana.com".
                var covered = KapsadigimWebSiteleri(site, WebSiteEnum.ALLOWED_BLOCKED | WebSiteEnum.EDITABLE).Select(c => c.ID).ToList();
                // Contains on the id list becomes an IN clause; an empty list loads nothing and
                // SaveChanges has nothing to write.
                var includeMeSites = context.WebSites.Where(c => covered.Contains(c.id)).ToList();
                foreach (WebSite web in includeMeSites)
                {
                    context.Entry(web).State = EntityState.Deleted;
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// True when any row other than currentid, of any allowed state or version, covers
        /// onlyDomain by the rules of BeniKapsayanWebSiteleri. If no domain can be taken, that
        /// method returns one blank surrogate with ID 0, so the answer is true unless currentid is
        /// 0.
        /// </summary>
        public bool CheckWebsiteExist(string onlyDomain, long currentid)
        {
            var dataResult = BeniKapsayanWebSiteleri(onlyDomain, WebSiteEnum.ALL)
                .Where(c => c.ID != currentid).Count() > 0;

            return dataResult;
        }

        /// <summary>
        /// Exact address match only, leaving out the row being edited: "a.com/x" does not find
        /// "a.com".
        /// </summary>
        public bool CheckWebsiteFullUrlExist(string url, long currentid)
        {
            bool dataResult = false;
            using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
            {
                dataResult = context.WebSites.Where(c => c.webaddress == url && c.id != currentid).Count() > 0;
            }

            return dataResult;
        }

        /// <summary>
        /// id 0 inserts; any other id overwrites every mapped column of that row from the
        /// surrogate. Exceptions are caught and dropped, so a failed save gives the caller no
        /// signal.
        /// </summary>
        public void SaveWebSite(WebSiteSurrogate webSiteSurrogate)
        {

            try
            {
                using (CCTibContext context = new CCTibContext(EFConnection.ConnectionString()))
                {
                    WebSite web = new WebSite();
                    web.allowed = webSiteSurrogate.Allowed;
                    web.id = webSiteSurrogate.ID;
                    web.version = webSiteSurrogate.Version;
                    web.webaddress = webSiteSurrogate.Address;
                    web.notsublink = webSiteSurrogate.NotSubLink;

                    //veritabanına yaz
                    context.WebSites.Attach(web);
                    if (web.id == 0)
                    {
                        //yeni kayit
                        context.Entry(web).State = EntityState.Added;
                    }
                    else
                    {
                        //guncelleme
                        context.Entry(web).State = System.Data.Entity.EntityState.Modified;
                    }
                    context.SaveChanges();
                }
            }
            catch (Exception)
            {
            }

        }






        /// <summary>
        /// Kapsadığım webaddress i kapsayan İnternet Sitelerini döndürür
        /// </summary>
        public static List<WebSiteSurrogate> KapsadigimWebSiteleri(string webaddress, WebSiteEnum WebSiteType)
        {
            // The out flag is discarded, so callers of this overload cannot tell a malformed
            // address from one that covers nothing.
            bool evalid;
            return KapsadigimWebSiteleri(webaddress, WebSiteType, out evalid); 
        }
        /// <summary>
        /// Finds the rows that lie under webaddress: they share its domain and, unless webaddress
        /// is a bare domain, begin with its host and path. domainValid is false when any step
        /// throws, for example on an address Uri cannot parse.
        /// </summary>
        public static List<WebSiteSurrogate> KapsadigimWebSiteleri(string webaddress, WebSiteEnum WebSiteType, out bool domainValid)
        {
            List<WebSiteSurrogate> returnList = new List<WebSiteSurrogate>();
            try
            {
                string fixedWebAdress = URLUtility.FixUrl(webaddress);
                Uri uri = new Uri("http://" + fixedWebAdress);
                bool isIP = URLUtility.IsIP4(uri.Host) || URLUtility.IsIP6(uri.Host);
                // For an IP address the host itself serves as the domain; otherwise
                // URLUtility.OnlyDomainFromWithSubdomains supplies the domain that rows must
                // share.
                string onlyDomain = isIP ? uri.Host : URLUtility.OnlyDomainFromWithSubdomains(uri.Host);
                // Host plus path and query, with a lone "/" dropped: "b.a.com/x?q=1" stays as it
                // is, while "b.a.com/" becomes "b.a.com".
                string subWithQueryParams = uri.Host + ((uri.PathAndQuery == "/") ? "" : uri.PathAndQuery);

                var webSites = new List<WebSiteSurrogate>();

                using (var context = new CCTibContext(EFConnection.ConnectionString()))
                {
                    // Substring match on the domain plus the flag tests. If every ALLOWED_BLOCKED
                    // bit is set, any allowed value passes; otherwise ALLOWED picks allowed rows
                    // and its absence blocked ones. If every TIB_NONTIB bit is set, all versions
                    // pass; otherwise EDITABLE picks version -1 and its absence versioned rows.
                    webSites.AddRange(context.WebSites.
                        Where(c => c.webaddress.Contains(onlyDomain) &&
                            ((((WebSiteType & WebSiteEnum.ALLOWED_BLOCKED) == WebSiteEnum.ALLOWED_BLOCKED)) ? true :
                            (WebSiteType & WebSiteEnum.ALLOWED) == WebSiteEnum.ALLOWED ? c.allowed == true : c.allowed == false) &&
                            ((((WebSiteType & WebSiteEnum.TIB_NONTIB) == WebSiteEnum.TIB_NONTIB)) ? true :
                            (WebSiteType & WebSiteEnum.EDITABLE) == WebSiteEnum.EDITABLE ? c.version == -1 : c.version != -1)
                            )
                        .Select(c => new WebSiteSurrogate()
                        {
                            Address = c.webaddress,
                            Version = c.version,
                            ID = c.id,
                            Allowed = c.allowed
                        }).ToList());
                }

                // The substring match lets "banana.com" through for "ana.com", and comparing the
                // extracted domain drops it. If webaddress was the bare domain, every remaining
                // row qualifies; otherwise only rows beginning with subWithQueryParams do. For
                // "b.a.com/x", "b.a.com/x/y" is kept and "a.com" is not.
                foreach (var webSite in webSites)
                {
                    //kapsayanları bul. İP lerde tüm hostların hepsine gel 
                    var currentWebsiteAddress = isIP ? new Uri("http://" + webSite.Address).Host :  URLUtility.OnlyDomainFromWithSubdomains(webSite.Address);
                    if(currentWebsiteAddress == onlyDomain)
                    {
                        //eğer allowed -i dönüyorsak başlangıçları aynı olmalı                        
                        //eğer blocked -larda is TIB olsa bile alltan gideriz bu adresi
                        if (subWithQueryParams == onlyDomain || webSite.Address.StartsWith(subWithQueryParams))
                            returnList.Add(webSite);
                    }
                }

                domainValid = true;
            }
            catch
            {
                // Rows gathered before the failure are still returned; a failure while parsing the
                // input leaves the list empty.
                domainValid = false;
            }

            return returnList;
        }

        /// <summary>
        /// Same matching with a caller-owned context, which stays open. WebSiteType is not applied,
        /// so rows of every allowed state and version are considered, and Allowed and NotSubLink
        /// are not filled.
        /// </summary>
        public static List<WebSiteSurrogate> KapsadigimWebSiteleri(string webaddress, WebSiteEnum WebSiteType, out bool domainValid, CCTibContext dataContext)
        {
            List<WebSiteSurrogate> returnList = new List<WebSiteSurrogate>();
            try
            {
                string fixedWebAdress = URLUtility.FixUrl(webaddress);
                Uri uri = new Uri("http://" + fixedWebAdress);
                bool isIP = URLUtility.IsIP4(uri.Host) || URLUtility.IsIP6(uri.Host);
                string onlyDomain = isIP ? uri.Host : URLUtility.OnlyDomainFromWithSubdomains(uri.Host);
                string subWithQueryParams = uri.Host + ((uri.PathAndQuery == "/") ? "" : uri.PathAndQuery);

                var webSites = new List<WebSiteSurrogate>();


                webSites.AddRange(dataContext.WebSites.
                    Where(c => c.webaddress.Contains(onlyDomain))
                    .Select(c => new WebSiteSurrogate()
                    {
                        Address = c.webaddress,
                        Version = c.version,
                        ID = c.id
                    }).ToList());

            foreach (var webSite in webSites)
                {
                    //kapsayanları bul. İP lerde tüm hostların hepsine gel 
                    var currentWebsiteAddress = isIP ? new Uri("http://" + webSite.Address).Host : URLUtility.OnlyDomainFromWithSubdomains(webSite.Address);
                    if (currentWebsiteAddress == onlyDomain)
                    {
                        //eğer allowed -i dönüyorsak başlangıçları aynı olmalı                        
                        //eğer blocked -larda is TIB olsa bile alltan gideriz bu adresi
                        if (subWithQueryParams == onlyDomain || webSite.Address.StartsWith(subWithQueryParams))
                            returnList.Add(webSite);
                    }
                }

                domainValid = true;
            }
            catch
            {
                domainValid = false;
            }

            return returnList;
        }


        /// <summary>
        /// Same matching against an in-memory list of update entries instead of the database.
        /// WebSiteType is not applied, and only Address and ID are filled.
        /// </summary>
        public static List<WebSiteSurrogate> KapsadigimWebSiteleri(string webaddress, WebSiteEnum WebSiteType, out bool domainValid, List<FilterUpdateWebSite> currentsites)
        {
            List<WebSiteSurrogate> returnList = new List<WebSiteSurrogate>();
            try
            {
                string fixedWebAdress = URLUtility.FixUrl(webaddress);
                Uri uri = new Uri("http://" + fixedWebAdress);
                bool isIP = URLUtility.IsIP4(uri.Host) || URLUtility.IsIP6(uri.Host);
                string onlyDomain = isIP ? uri.Host : URLUtility.OnlyDomainFromWithSubdomains(uri.Host);
                string subWithQueryParams = uri.Host + ((uri.PathAndQuery == "/") ? "" : uri.PathAndQuery);

                var webSites = new List<WebSiteSurrogate>();


                // A row shorter than the domain cannot contain it, so the length test only skips
                // the search early. Contains here is the ordinal, case-sensitive string search.
                webSites.AddRange(currentsites.Where(c => c.WebAdres.Length >= onlyDomain.Length && c.WebAdres.Contains(onlyDomain)).Select(c => new WebSiteSurrogate() { Address = c.WebAdres, ID = c.ID}).ToList());

                foreach (var webSite in webSites)
                {
                    //kapsayanları bul. İP lerde tüm hostların hepsine gel 
                    var currentWebsiteAddress = isIP ? new Uri("http://" + webSite.Address).Host : URLUtility.OnlyDomainFromWithSubdomains(webSite.Address);
                    if (currentWebsiteAddress == onlyDomain)
                    {
                        //eğer allowed -i dönüyorsak başlangıçları aynı olmalı                        
                        //eğer blocked -larda is TIB olsa bile alltan gideriz bu adresi
                        if (subWithQueryParams == onlyDomain || webSite.Address.StartsWith(subWithQueryParams))
                            returnList.Add(webSite);
                    }
                }

                domainValid = true;
            }
            catch
            {
                domainValid = false;
            }

            return returnList;
        }



        /// <summary>
        /// Kapsadığım webaddress i kapsayan siteler.
        /// </summary>
        public static List<WebSiteSurrogate> BeniKapsayanWebSiteleri(string webaddress, WebSiteEnum WebSiteType)
        {
            // Finds the rows that cover webaddress, the reverse of KapsadigimWebSiteleri. No
            // exception is caught, so an address Uri cannot parse propagates to the caller.
            List<WebSiteSurrogate> returnList = new List<WebSiteSurrogate>();

            string fixedWebAdress = URLUtility.FixUrl(webaddress);
            Uri uri = new Uri("http://" + fixedWebAdress);
            bool isIP = URLUtility.IsIP4(uri.Host) || URLUtility.IsIP6(uri.Host);
            string onlyDomain = isIP ? uri.Host : URLUtility.OnlyDomainFromWithSubdomains(uri.Host);
            // The host's domain suffixes: "x.b.a.com" yields "a.com", "b.a.com" and "x.b.a.com",
            // and each becomes a prefix query below.
            List<String> domains = ParseDomains("http://" + fixedWebAdress);
            // When no domain can be taken, one blank surrogate (ID 0, no address) is returned, so
            // callers that count results see a match.
            if (onlyDomain == null)
            {
                returnList.Add(new WebSiteSurrogate());
                return returnList;
            }


            var webSites = new List<WebSiteSurrogate>();

            
            //sadece adres kısmını kapsayanlar. Sitenin sadece path parcasi bile gosterilebilir.
            using (var context = new CCTibContext(EFConnection.ConnectionString()))
            {
                foreach (var domain in domains)
                {
                    // One query per suffix, with the same flag tests as KapsadigimWebSiteleri.
                    webSites.AddRange(context.WebSites.
                    Where(c => c.webaddress.StartsWith(domain) &&
                        ((((WebSiteType & WebSiteEnum.ALLOWED_BLOCKED) == WebSiteEnum.ALLOWED_BLOCKED)) ? true :
                        (WebSiteType & WebSiteEnum.ALLOWED) == WebSiteEnum.ALLOWED ? c.allowed == true : c.allowed == false) &&
                        ((((WebSiteType & WebSiteEnum.TIB_NONTIB) == WebSiteEnum.TIB_NONTIB)) ? true :
                        (WebSiteType & WebSiteEnum.EDITABLE) == WebSiteEnum.EDITABLE ? c.version == -1 : c.version != -1)
                        )
                    .Select(c => new WebSiteSurrogate()
                    {
                        Address = c.webaddress,
                        Version = c.version,
                        ID = c.id,
                        Allowed = c.allowed,
                        NotSubLink = c.notsublink
                    }).ToList());
                }
            }

            foreach (var webSite in webSites)
            {
                //kapsayanları bul. İP lerde tüm hostların hepsine gel 
                var currentHost = new Uri("http://" + webSite.Address).Host;
                var currentWebsiteAddress = isIP ? currentHost : URLUtility.OnlyDomainFromWithSubdomains(webSite.Address);
                // A NotSubLink row covers only its own address, compared with the raw webaddress
                // before FixUrl. Any other row covers the input when its fixed address is the bare
                // domain shared with the input, or when it has the same host and the fixed input
                // starts with it. With addresses FixUrl keeps as written and input "b.a.com/x/y",
                // "a.com" and "b.a.com/x" cover it, but "c.a.com" and "b.a.com/z" do not.
                var currentAddress = URLUtility.FixUrl(webSite.Address);
                //alt linkleri kapsamayan site ancak adresin kendisi ise eklenir
                if (webSite.NotSubLink == true && webSite.Address == webaddress)
                {
                    returnList.Add(webSite);
                }
                else if (webSite.NotSubLink != true &&
                    ((currentWebsiteAddress == currentAddress && onlyDomain == currentWebsiteAddress) ||
                    (uri.Host == currentHost && fixedWebAdress.StartsWith(currentAddress))))
                {
                    returnList.Add(webSite);
                }
            }

            return returnList;
        }

        /// <summary>
        /// Kapsadığım webaddress i kapsayan siteler.
        /// </summary>
        public static List<WebSiteSurrogate> BeniKapsayanWebSiteleri(string webaddress, WebSiteEnum WebSiteType, List<WebSiteSurrogate> currentSites)
        {
            // Same rules as the database overload, applied to a caller-supplied list with
            // in-memory, case-sensitive prefix tests.
            List<WebSiteSurrogate> returnList = new List<WebSiteSurrogate>();

            string fixedWebAdress = URLUtility.FixUrl(webaddress);
            Uri uri = new Uri("http://" + fixedWebAdress);
            bool isIP = URLUtility.IsIP4(uri.Host) || URLUtility.IsIP6(uri.Host);
            string onlyDomain = isIP ? uri.Host : URLUtility.OnlyDomainFromWithSubdomains(uri.Host);
            List<String> domains = ParseDomains("http://" + fixedWebAdress);
            if (onlyDomain == null)
            {
                returnList.Add(new WebSiteSurrogate());
                return returnList;
            }


            var webSites = new List<WebSiteSurrogate>();


            //sadece adres kısmını kapsayanlar. Sitenin sadece path parcasi bile gosterilebilir.
            foreach (var domain in domains)
            {
                webSites.AddRange(currentSites.
                Where(c => c.Address.StartsWith(domain) &&
                    ((((WebSiteType & WebSiteEnum.ALLOWED_BLOCKED) == WebSiteEnum.ALLOWED_BLOCKED)) ? true :
                    (WebSiteType & WebSiteEnum.ALLOWED) == WebSiteEnum.ALLOWED ? c.Allowed == true : c.Allowed == false) &&
                    ((((WebSiteType & WebSiteEnum.TIB_NONTIB) == WebSiteEnum.TIB_NONTIB)) ? true :
                    (WebSiteType & WebSiteEnum.EDITABLE) == WebSiteEnum.EDITABLE ? c.Version == -1 : c.Version != -1)
                    )
                .Select(c => new WebSiteSurrogate()
                {
                    Address = c.Address,
                    Version = c.Version,
                    ID = c.ID,
                    Allowed = c.Allowed,
                    NotSubLink = c.NotSubLink
                }).ToList());
            }

            foreach (var webSite in webSites)
            {
                //kapsayanları bul. İP lerde tüm hostların hepsine gel 
                var currentHost = new Uri("http://" + webSite.Address).Host;
                var currentWebsiteAddress = isIP ? currentHost : URLUtility.OnlyDomainFromWithSubdomains(webSite.Address);
                // Same three values as the database overload: the row's host, its domain (or host
                // for IPs) and its fixed address, used by the coverage rules below.
                var currentAddress = URLUtility.FixUrl(webSite.Address);
                //alt linkleri kapsamayan site ancak adresin kendisi ise eklenir
                if (webSite.NotSubLink == true && webSite.Address == webaddress)
                {
                    returnList.Add(webSite);
                }
                else if (webSite.NotSubLink != true &&
                    ((currentWebsiteAddress == currentAddress && onlyDomain == currentWebsiteAddress) ||
                    (uri.Host == currentHost && fixedWebAdress.StartsWith(currentAddress))))
                {
                    returnList.Add(webSite);
                }
            }

            return returnList;
        }

        /// <summary>
        /// www veya www olmadan domainleri returnlarız
        /// </summary>
        /// <param name="Address"></param>
        /// <returns></returns>
        public static List<String> ParseDomains(String Address)
        {
            // Address must be an absolute URI, otherwise the Uri constructor throws
            // UriFormatException; only null, empty or blank input returns an empty list.
            if (string.IsNullOrWhiteSpace(Address))
                return new List<string>();

            Uri inputUri = new Uri(Address);
            //https://www.cbssports.co.uk 
            //https://cbssports.co.uk
            bool isIP = false;
            try
            {
                // Hosts of four dotted numbers are treated as IPv4 and returned whole; every other
                // host, IPv6 included, goes through the label split.
                isIP = Regex.IsMatch(inputUri.Host, @"\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b");
            }
            catch (ArgumentException)
            {
                // Syntax error in the regular expression
            }

            String[] base2;
            if (inputUri.Host.StartsWith("www."))
            {
                base2 = inputUri.Host.Replace("www.", "").Split('.');
            }
            else
            {
                base2 = inputUri.Host.Split('.');
            }

            var cumle = new List<String>();
            if (isIP == false)
            {
                if (base2.Length > 1)
                {
                    // Builds suffixes from two labels up to the whole host, never the last label
                    // alone: "cbssports.co.uk" gives "co.uk", then "cbssports.co.uk".
                    for (int i = 1; i < base2.Length; i++)
                    {
                        String enSon = "";
                        for (int j = base2.Length - 1 - i; j < base2.Length; j++)
                        {
                            enSon += base2[j] + ((j + 1) < base2.Length ? "." : "");
                        }
                        if (enSon != "")
                        {
                            cumle.Add(enSon);
                        }
                    }
                }
                else if (base2.Length > 0)
                {
                    // A single-label host such as "localhost" is returned as it is.
                    cumle.Add(base2[0]);
                }
            }
            else
            {
                cumle.Add(inputUri.Host);
            }

            return cumle;
        }

        /// <summary>
        /// True when y lies under x by the same rule as KapsadigimWebSiteleri, so swapping the
        /// arguments can change the answer: x "a.com" with y "b.a.com/p" gives true, while the
        /// reverse gives false.
        /// </summary>
        public bool SiteEquals(FilterUpdateWebSite x, FilterUpdateWebSite y)
        {
            try
            {

                string xWebAdress = URLUtility.FixUrl(x.WebAdres);
                Uri xuri = new Uri("http://" + xWebAdress);
                bool xisIP = URLUtility.IsIP4(xuri.Host) || URLUtility.IsIP6(xuri.Host);
                string xonlyDomain = xisIP ? xuri.Host : URLUtility.OnlyDomainFromWithSubdomains(xuri.Host);
                string xsubWithQueryParams = xuri.Host + ((xuri.PathAndQuery == "/") ? "" : xuri.PathAndQuery);


                // Only x is normalized with FixUrl; y is used as stored.
                var yonlyDomain = xisIP ? new Uri("http://" + y.WebAdres).Host : URLUtility.OnlyDomainFromWithSubdomains(y.WebAdres);
                if (yonlyDomain == xonlyDomain)
                {
                    //eğer allowed -i dönüyorsak başlangıçları aynı olmalı                        
                    //eğer blocked -larda is TIB olsa bile alltan gideriz bu adresi
                    if (xsubWithQueryParams == xonlyDomain || y.WebAdres.StartsWith(xsubWithQueryParams))
                        return true;
                    else
                        return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // A parse failure counts as different, so an entry that cannot be parsed is kept.
                return false;
            }
        }

        /// <summary>
        /// Uses the parameterless CCTibContext constructor rather than
        /// EFConnection.ConnectionString(). A null searchKey counts every row with the given
        /// allowed value.
        /// </summary>
        public int GetCount(bool allowed, string searchKey)
        {
            int count = 0;
            using (var context = new CCTibContext())
            {
                count = context.WebSites
                    .Where(c => c.allowed == allowed && (searchKey != null ? c.webaddress.StartsWith(searchKey) : true))
                    .Count();
            }
            return count;
        }

        /// <summary>
        /// Pages through the same rows that GetCount counts, ordered by address so Skip and Take
        /// work on a defined order: startIndex 40 with count 20 returns the 41st to the 60th
        /// address.
        /// </summary>
        public List<WebSiteSurrogate> FetchSites(int startIndex, int count, bool allowed, string searchKey)
        {
            using (var context = new CCTibContext())
            {
                return context.WebSites
                    .Where(c => c.allowed == allowed && (searchKey != null ? c.webaddress.StartsWith(searchKey) : true))
                    .OrderBy(c => c.webaddress)
                    .Select(c => new WebSiteSurrogate() { 
                        ID = c.id, 
                        Address = c.webaddress, 
                        Allowed = c.allowed, 
                        NotSubLink = c.notsublink, 
                        Version = c.version })
                    .Skip(startIndex)
                    .Take(count)
                    .ToList();
            }

        }
    }
}
