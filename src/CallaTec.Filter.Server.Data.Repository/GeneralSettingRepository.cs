/*
 * Loads, caches and saves the single general settings row through an Entity Framework context, and
 * holds static helpers that run raw SQL and initialize the database. GetGeneralSetting fills a
 * static surrogate on its first successful call, from the first row of GeneralSettings or from
 * built-in defaults, and then hands that same object to every caller. SaveGeneralSetting maps a
 * surrogate onto a new entity, inserts it when its ID is 0 and updates it otherwise, copies the
 * key back and calls RaiseSaved on the surrogate. Each method that touches the database creates
 * and disposes its own context, so no connection or change tracking is shared between calls. The
 * only shared state is the cached surrogate and its lock. CreateDatebaseIfNotExist is the only
 * place that adds the GetRowNumber function, and it does so only while creating a new database.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Data.Entity.Core.EntityClient;
using CallaTec.Filter.Server.Data.Surrogates;


namespace CallaTec.Filter.Server.Data.Repository
{
    /// <summary>
    /// Access to the single global settings row; reads are cached in a static field shared by all
    /// instances.
    /// </summary>
    public class GeneralSettingRepository
    {

        /// <summary>
        /// Once loaded, this cache is never reloaded, so a change written outside
        /// SaveGeneralSetting stays unseen until restart.
        /// </summary>
        static CallaTec.Filter.Server.Data.Surrogates.GeneralSettingSurrogate _generalSetting;
        /// <summary>
        /// Guards only the first load in GetGeneralSetting. SaveGeneralSetting does not take this
        /// lock, so a save can run while another thread is reading the cache.
        /// </summary>
        static readonly object generalSettingLock = new object();
        /// <summary>
        /// Any failure, including a connection error or invalid SQL, is swallowed and reported only
        /// as false.
        /// </summary>
        public static bool ExecuteSql(string query)
        {
                // The query text is sent to the database exactly as given, with no parameters
                // added. The method is static and needs no repository instance.
                try
                {
                    // A fresh context is built from EFConnection's connection string for each
                    // call. The using block disposes it on both the return path and the exception
                    // path.
                    using (var context = new Data.CCTibContext(EFConnection.ConnectionString()))
                    {
                        // ExecuteSqlCommand returns the number of affected rows, and that count is
                        // discarded here. A statement that changes zero rows still leads to true.
                        context.Database.ExecuteSqlCommand(query);
                        return true;
                    }
                }
                catch (Exception)
                {

                    // The caller cannot tell a connection failure from a SQL error, because both
                    // produce the same false.
                    return false;
                }
        }

        /// <summary>
        /// Creates the database from the model only when it is absent; an existing database is left
        /// as is, even when its schema differs. The model creates only tables, so a new database
        /// also gets the GetRowNumber function here: the 1-based position of an address among the
        /// sites with the same allowed flag, in address order.
        /// </summary>
        public void CreateDatebaseIfNotExist()
        {
            // This context is used only for the existence check and the function creation, and it
            // is disposed right after.
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                // CreateIfNotExists returns true only when it has just created the database. For
                // an existing database it returns false, so the function below is never added to a
                // database that was created some other way.
                if (DbContext.Database.CreateIfNotExists())
                {
                    // Worked example: if WebSites holds allowed rows a.com, b.com and c.com, then
                    // GetRowNumber('b.com', 1) yields one row with 2. An address that is absent,
                    // or stored with the other flag, yields no rows. If this command throws, the
                    // database already exists, so later calls skip the block and do not retry it.
                    DbContext.Database.ExecuteSqlCommand(
                        "CREATE FUNCTION [dbo].[GetRowNumber] (@Address nvarchar(450), @Allowed bit) RETURNS TABLE AS RETURN " +
                        "(SELECT RowNumber FROM (SELECT webaddress, ROW_NUMBER() OVER (ORDER BY webaddress) AS RowNumber " +
                        "FROM [dbo].[WebSites] WHERE allowed = @Allowed) AS numbered WHERE webaddress = @Address)");
                }
            }
        }

        /// <summary>
        /// Returns the shared cached instance itself, not a copy. Any change a caller makes to its
        /// properties is seen by every other caller, even before anything is saved. Passing this
        /// same object to SaveGeneralSetting therefore also updates the cache, including its ID.
        /// </summary>
        public GeneralSettingSurrogate GetGeneralSetting()
        {

            // The first load runs under the lock, so no caller sees a partly filled object.
            lock (generalSettingLock)
            {
                // The null check runs inside the lock, so every call takes the lock, even after
                // the first load has finished.
                if (_generalSetting == null)
                {
                    // The new object is placed in the static field before the query runs. Other
                    // threads block on the lock until this block finishes, and the catch clears
                    // the field again if the load fails.
                    _generalSetting = new GeneralSettingSurrogate();
                    // The try covers both opening the context and running the query, so a
                    // connection failure also resets the cache.
                    try
                    {
                        // This context lives only for the single read below. Once it is disposed,
                        // the cached surrogate holds copied values and no tracked entity.
                        using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
                        {
                            // Take(1) keeps SingleOrDefault from throwing when the table has
                            // several rows. No ordering is given, so with more than one row the
                            // database decides which row comes back. An empty table gives null.
                            var result = (from c in DbContext.GeneralSettings
                                          select c).Take(1).SingleOrDefault();
                            if (result != null)
                            {
                                // Every column is copied into the surrogate by hand, and
                                // SaveGeneralSetting does the reverse mapping. A new column needs
                                // a line in both places, or it will be lost when the row is saved.
                                _generalSetting.Port = result.port;
                                _generalSetting.ClientCount = result.clientcount;
                                // Only a loaded row sets ID; the default branch leaves it 0, so the next
                                // save inserts a row.
                                _generalSetting.ID = result.id;
                                _generalSetting.ClientPassword = result.clientpassword;
                                // The column aktif feeds Active, and the save maps Active back to
                                // aktif.
                                _generalSetting.Active = result.aktif;
                                _generalSetting.ContentFilterActive = result.contentfilter;
                                _generalSetting.Notification = result.notifications;
                                _generalSetting.ContentFilterBlock = result.contentfilterblock;
                                _generalSetting.IPLogAutoExportEnabled = result.iplogautoexportenabled;
                                _generalSetting.IPLogExportPath = result.iplogexportpath;
                                _generalSetting.IPLogExportTime = result.iplogexporttime;
                                _generalSetting.IPLogLastExportDate = result.iploglastexportdate;
                                // updateversion maps to LastVersion, while
                                // callatecfilterupdateversion maps to CallaTecFilterUpdateVersion
                                // two lines below. These two version values are stored separately
                                // and must not be swapped.
                                _generalSetting.LastVersion = result.updateversion;
                                _generalSetting.UpToDate = result.uptodate;
                                _generalSetting.BlockedPageContent = result.blockedpagecontent;
                                _generalSetting.CallaTecFilterUpdateVersion = result.callatecfilterupdateversion;
                                // The ccsession column feeds Session.
                                _generalSetting.Session = result.ccsession;
                                _generalSetting.NetworkLimit = result.networkLimit;
                                _generalSetting.NetworkLimitTimer = result.networkLimitTimer;
                                _generalSetting.NetworkUploadLimit = result.networkuploadlimit;
                                _generalSetting.NetworkUploadLimitTimer = result.networkUploadLimitTimer;
                                _generalSetting.SendUsbChanges = result.sendusbchanges;
                                // declineremoveable is the column name as the entity defines it,
                                // and it maps to DeclineRemovable.
                                _generalSetting.DeclineRemovable = result.declineremoveable;
                                _generalSetting.BandWith = result.bandwidth;
                                _generalSetting.RecommendedSitePlaySound = result.recommendSitePlaySound;
                                _generalSetting.SnapToClientNumber = result.snaptoClientNumber;
                                _generalSetting.DontAskPassword = result.dontAskPassword;
                                _generalSetting.ProcessVersion = result.processVersion;
                                _generalSetting.DNS = result.dns;
                                _generalSetting.DefaultProcessBehavior = result.defaultProcessBehavior;
                            }
                            else
                            {
                                // Defaults used when the table is empty; they are not written back until
                                // SaveGeneralSetting runs.
                                _generalSetting.ContentFilterActive = false;
                                // This default port is used only until a row exists. After a save,
                                // the stored port is read instead.
                                _generalSetting.Port = 23456;
                                _generalSetting.ClientCount = 5;
                                _generalSetting.ClientPassword = "<default-client-password-hash>";
                                _generalSetting.Active = true;
                                _generalSetting.Notification = true;
                                _generalSetting.ContentFilterBlock = false;
                                _generalSetting.IPLogAutoExportEnabled = true;
                                // Only the path string is set here. Nothing in this method creates
                                // or checks the folder.
                                _generalSetting.IPLogExportPath = @"C:\IP Log Imzalayici\data";
                                // Automatic IP log export runs at 22:00 by default.
                                _generalSetting.IPLogExportTime = new TimeSpan(22, 00, 00);
                                // A null last export date means no export is recorded yet.
                                _generalSetting.IPLogLastExportDate = null;
                                _generalSetting.UpToDate = null;
                                // LastVersion starts as an empty string, while UpToDate and
                                // Session start as null.
                                _generalSetting.LastVersion = "";
                                // Default page shown for a blocked site; SaveGeneralSetting uses the same
                                // text, so both must be changed together.
                                _generalSetting.BlockedPageContent = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\"><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=ISO-8859-9\"><title>Bu site filtrelenmiştir.</title><style type=\"text/css\">html{ overflow: auto;}body, input{color:black; font-family: trebuchet MS, tahoma, verdana, arial, sans-serif;font-size: 12px;}body{background:Cornsilk ;}p{color: gray;}.vurgu{color: orange;font-weight:bold; font-size: 20px;}th{color: darkred;font-weight:bold;text-align:left;vertical-align: top;}</style><script type=\"text/javascript\">function kontrol( form ) {if( form.submit.value != \"Gönder\" )return false;if( form.Adres.value == \"\" ) {alert( \"Lütfen site adresini giriniz.\" );return false;}var checked = false;for( var i = 0; i < form.Suc.length; i++ ) {if( true == ( checked = form.Suc[i].checked ) )break;}if( !checked ) {alert( \"Lütfen seçeneklerden birini seçiniz.\" );return false;}if( form.Kod.value == \"\" ) {alert( \"Lütfen güvenlik kodunu giriniz.\" );return false;}form.submit.value = \"Gönderiyor\";return true;}function formAc() {document.getElementById('formTable').style.visibility='visible';var src = 'http://203.0.113.12/guvenlikKodu.php';if( document.getElementById('guvenlikKodu').src != src )document.getElementById('guvenlikKodu').src = src;var hostname = \"\";try {hostname = location.search.match(/(\\?|&)host=[^&#]*/)[0].substring(6);}catch(e){}if( hostname == \"\" ) {try {hostname = location.hostname;}catch(e){}}document.forms[0].Adres.value = hostname;}</script></head><body style=\"height: 90%;\"><table width=\"60%\" align=\"center\" border=\"0\"> <tbody><tr valign=\"bottom\"><td> <div align=\"center\"><p><span class=\"vurgu\">Bu site filtrelenmiş olup</span><br>4/5/2007 tarihli ve 5651 Sayılı \"İnternet Ortamında Yapılan Yayınların Düzenlenmesi ve Bu Yayınlar Yoluyla İşlenen Suçlarla Mücadele Edilmesi Hakkında Kanun\" ve ilgili yönetmelikler çerçevesinde gerçekleşen<br><span class=\"vurgu\">bu idari işlemle ilgili değerlendirmelerinizi <a href=\"#form\" onclick=\"formAc();\">bu formu</a> doldurmak suretiyle iletmeniz halinde müracaatınız ivedilikle değerlendirilecektir.</span></p><p>Bu süreçte menfaat sahiplerinin şikayetinize konu somut olay ve diğer olası durumlar çerçevesinde yasal haklarını kullanmaları takdirlerindedir.</p><p><span class=\"vurgu\">İlgi ve duyarlılığınız için teşekkür ederiz.</span></p> </div></td></tr><tr style=\"visibility: hidden;\" id=\"formTable\" valign=\"top\"><td><hr width=\"50%\"><a name=\"form\"></a><form action=\"http://203.0.113.12/upload.php\" method=\"POST\" onsubmit=\"return kontrol(this);\"><table align=\"center\"><tbody><tr valign=\"top\"><th>Web sitesi</th><td> <input name=\"Adres\" style=\"width: 100%;\" type=\"text\"> </td></tr><tr valign=\"top\"><td colspan=\"2\">&nbsp;</td></tr><tr valign=\"top\"><th>Hangi<br>nedenle<br>filtrelendiğini<br>düşünüyorsunuz?<br><br>(Bu veri<br>müracaatınızın<br>ivedilikle<br>sonuçlandırılması<br>açısından<br>önemlidir)</th><td><input name=\"Suc\" value=\"1\" type=\"radio\"> İntihara yönlendirme <br><input name=\"Suc\" value=\"2\" type=\"radio\"> Çocukların cinsel istismarı <br><input name=\"Suc\" value=\"3\" type=\"radio\"> Müstehcenlik <br><input name=\"Suc\" value=\"4\" type=\"radio\"> Fuhuş <br><input name=\"Suc\" value=\"5\" type=\"radio\"> Uyuşturucu maddeler <br><input name=\"Suc\" value=\"6\" type=\"radio\"> Sağlık için tehlikeli maddeler <br><input name=\"Suc\" value=\"7\" type=\"radio\"> Kumar <br><input name=\"Suc\" value=\"8\" type=\"radio\"> Bahis <br><input name=\"Suc\" value=\"9\" type=\"radio\"> Atatürk aleyhine işlenen suçlar <br><input name=\"Suc\" value=\"10\" type=\"radio\"> Bilgisayar oyunları <br><input name=\"Suc\" value=\"99\" type=\"radio\"> Diğer <br></td></tr><tr valign=\"top\"><td colspan=\"2\">&nbsp;</td></tr><tr><th>Yorum<br>(Varsa)</th><td> <textarea name=\"Yorum\" rows=\"10\" cols=\"40\" style=\"width: 100%;\"></textarea> </td></tr><tr valign=\"top\"><td colspan=\"2\">&nbsp;</td></tr><tr><th>Güvenlik kodu</th><td><img id=\"guvenlikKodu\" src=\"\" alt=\"Yükleniyor...\"><input name=\"Kod\" maxlength=\"6\" type=\"text\"></td></tr><tr><td colspan=\"2\" align=\"center\"> <input name=\"submit\" value=\"Gönder\" type=\"submit\"> </td></tr></tbody></table></form></td></tr></tbody></table> </body></html>";
                                // The numeric defaults from here on are stored as given. A save
                                // writes them into the new row unchanged.
                                _generalSetting.CallaTecFilterUpdateVersion = 0;
                                _generalSetting.Session = null;
                                _generalSetting.NetworkLimit = 0;
                                _generalSetting.NetworkLimitTimer = 20;
                                // NetworkUploadLimit is set with a decimal literal, so the
                                // surrogate holds it as a decimal.
                                _generalSetting.NetworkUploadLimit = 0.00m;
                                _generalSetting.NetworkUploadLimitTimer = 5;
                                _generalSetting.DeclineRemovable = true;
                                _generalSetting.SendUsbChanges = true;
                                _generalSetting.BandWith = 16;
                                _generalSetting.RecommendedSitePlaySound = true;
                                _generalSetting.SnapToClientNumber = true;
                                _generalSetting.DontAskPassword = true;
                                _generalSetting.ProcessVersion = 0;
                                // DNS starts as null and is written back as null by the save
                                // unless a caller sets it.
                                _generalSetting.DNS = null;
                                _generalSetting.DefaultProcessBehavior = 0;
                            }
                        }
                    }
                    catch
                    {
                        // A failed load is not kept, so the next call queries again.
                        _generalSetting = null;
                        // A bare throw rethrows the original exception with its stack trace, after
                        // the cache has been reset.
                        throw;
                    }
                }
                // On every call after a successful load, this returns the cached object without a
                // database round trip.
                return _generalSetting;
            }
        }

        /// <summary>
        /// Writes every column from the surrogate; ID 0 inserts a row, any other ID overwrites that
        /// row.
        /// </summary>
        public void SaveGeneralSetting(GeneralSettingSurrogate data)
        {
            // A null, empty or whitespace-only page is replaced by the default page before saving,
            // so the column never ends up blank through this method.
            data.BlockedPageContent = !string.IsNullOrWhiteSpace(data.BlockedPageContent) ? data.BlockedPageContent : "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\"><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=ISO-8859-9\"><title>Bu site filtrelenmiştir.</title><style type=\"text/css\">html{ overflow: auto;}body, input{color:black; font-family: trebuchet MS, tahoma, verdana, arial, sans-serif;font-size: 12px;}body{background:Cornsilk ;}p{color: gray;}.vurgu{color: orange;font-weight:bold; font-size: 20px;}th{color: darkred;font-weight:bold;text-align:left;vertical-align: top;}</style><script type=\"text/javascript\">function kontrol( form ) {if( form.submit.value != \"Gönder\" )return false;if( form.Adres.value == \"\" ) {alert( \"Lütfen site adresini giriniz.\" );return false;}var checked = false;for( var i = 0; i < form.Suc.length; i++ ) {if( true == ( checked = form.Suc[i].checked ) )break;}if( !checked ) {alert( \"Lütfen seçeneklerden birini seçiniz.\" );return false;}if( form.Kod.value == \"\" ) {alert( \"Lütfen güvenlik kodunu giriniz.\" );return false;}form.submit.value = \"Gönderiyor\";return true;}function formAc() {document.getElementById('formTable').style.visibility='visible';var src = 'http://203.0.113.12/guvenlikKodu.php';if( document.getElementById('guvenlikKodu').src != src )document.getElementById('guvenlikKodu').src = src;var hostname = \"\";try {hostname = location.search.match(/(\\?|&)host=[^&#]*/)[0].substring(6);}catch(e){}if( hostname == \"\" ) {try {hostname = location.hostname;}catch(e){}}document.forms[0].Adres.value = hostname;}</script></head><body style=\"height: 90%;\"><table width=\"60%\" align=\"center\" border=\"0\"> <tbody><tr valign=\"bottom\"><td> <div align=\"center\"><p><span class=\"vurgu\">Bu site filtrelenmiş olup</span><br>4/5/2007 tarihli ve 5651 Sayılı \"İnternet Ortamında Yapılan Yayınların Düzenlenmesi ve Bu Yayınlar Yoluyla İşlenen Suçlarla Mücadele Edilmesi Hakkında Kanun\" ve ilgili yönetmelikler çerçevesinde gerçekleşen<br><span class=\"vurgu\">bu idari işlemle ilgili değerlendirmelerinizi <a href=\"#form\" onclick=\"formAc();\">bu formu</a> doldurmak suretiyle iletmeniz halinde müracaatınız ivedilikle değerlendirilecektir.</span></p><p>Bu süreçte menfaat sahiplerinin şikayetinize konu somut olay ve diğer olası durumlar çerçevesinde yasal haklarını kullanmaları takdirlerindedir.</p><p><span class=\"vurgu\">İlgi ve duyarlılığınız için teşekkür ederiz.</span></p> </div></td></tr><tr style=\"visibility: hidden;\" id=\"formTable\" valign=\"top\"><td><hr width=\"50%\"><a name=\"form\"></a><form action=\"http://203.0.113.12/upload.php\" method=\"POST\" onsubmit=\"return kontrol(this);\"><table align=\"center\"><tbody><tr valign=\"top\"><th>Web sitesi</th><td> <input name=\"Adres\" style=\"width: 100%;\" type=\"text\"> </td></tr><tr valign=\"top\"><td colspan=\"2\">&nbsp;</td></tr><tr valign=\"top\"><th>Hangi<br>nedenle<br>filtrelendiğini<br>düşünüyorsunuz?<br><br>(Bu veri<br>müracaatınızın<br>ivedilikle<br>sonuçlandırılması<br>açısından<br>önemlidir)</th><td><input name=\"Suc\" value=\"1\" type=\"radio\"> İntihara yönlendirme <br><input name=\"Suc\" value=\"2\" type=\"radio\"> Çocukların cinsel istismarı <br><input name=\"Suc\" value=\"3\" type=\"radio\"> Müstehcenlik <br><input name=\"Suc\" value=\"4\" type=\"radio\"> Fuhuş <br><input name=\"Suc\" value=\"5\" type=\"radio\"> Uyuşturucu maddeler <br><input name=\"Suc\" value=\"6\" type=\"radio\"> Sağlık için tehlikeli maddeler <br><input name=\"Suc\" value=\"7\" type=\"radio\"> Kumar <br><input name=\"Suc\" value=\"8\" type=\"radio\"> Bahis <br><input name=\"Suc\" value=\"9\" type=\"radio\"> Atatürk aleyhine işlenen suçlar <br><input name=\"Suc\" value=\"10\" type=\"radio\"> Bilgisayar oyunları <br><input name=\"Suc\" value=\"99\" type=\"radio\"> Diğer <br></td></tr><tr valign=\"top\"><td colspan=\"2\">&nbsp;</td></tr><tr><th>Yorum<br>(Varsa)</th><td> <textarea name=\"Yorum\" rows=\"10\" cols=\"40\" style=\"width: 100%;\"></textarea> </td></tr><tr valign=\"top\"><td colspan=\"2\">&nbsp;</td></tr><tr><th>Güvenlik kodu</th><td><img id=\"guvenlikKodu\" src=\"\" alt=\"Yükleniyor...\"><input name=\"Kod\" maxlength=\"6\" type=\"text\"></td></tr><tr><td colspan=\"2\" align=\"center\"> <input name=\"submit\" value=\"Gönder\" type=\"submit\"> </td></tr></tbody></table></form></td></tr></tbody></table> </body></html>";
            // data must not be null, because the statement above already dereferences it. A new
            // context is used for this save only.
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                // The entity is built from scratch and never loaded. Every column takes the
                // surrogate's value, so a property the caller left at its default overwrites
                // whatever is stored.
                Data.GeneralSetting generalsetting = new Data.GeneralSetting();
                // The ID decides between update and insert further down. It comes from the
                // surrogate, so a surrogate obtained from GetGeneralSetting after a row exists
                // updates that row.
                generalsetting.id = data.ID;
                generalsetting.port = data.Port;
                generalsetting.clientcount = data.ClientCount;
                generalsetting.aktif = data.Active;
                generalsetting.clientpassword = data.ClientPassword;
                generalsetting.contentfilter = data.ContentFilterActive;
                generalsetting.notifications = data.Notification;
                generalsetting.contentfilterblock = data.ContentFilterBlock;
                generalsetting.iplogautoexportenabled = data.IPLogAutoExportEnabled;
                generalsetting.iplogexportpath = data.IPLogExportPath;
                generalsetting.iplogexporttime = data.IPLogExportTime;
                generalsetting.iploglastexportdate = data.IPLogLastExportDate;
                generalsetting.uptodate = data.UpToDate;
                generalsetting.updateversion = data.LastVersion;
                generalsetting.blockedpagecontent = data.BlockedPageContent;
                generalsetting.callatecfilterupdateversion = data.CallaTecFilterUpdateVersion;
                generalsetting.ccsession = data.Session;
                generalsetting.networkLimit = data.NetworkLimit;
                generalsetting.networkLimitTimer = data.NetworkLimitTimer;
                generalsetting.networkuploadlimit = data.NetworkUploadLimit;
                generalsetting.networkUploadLimitTimer = data.NetworkUploadLimitTimer;
                generalsetting.declineremoveable = data.DeclineRemovable;
                generalsetting.sendusbchanges = data.SendUsbChanges;
                generalsetting.bandwidth = data.BandWith;
                generalsetting.recommendSitePlaySound = data.RecommendedSitePlaySound;
                generalsetting.snaptoClientNumber = data.SnapToClientNumber;
                generalsetting.dontAskPassword = data.DontAskPassword;
                generalsetting.processVersion = data.ProcessVersion;
                generalsetting.dns = data.DNS;
				// This is the last column in the mapping, and it must stay in step with the read
				// in GetGeneralSetting.
				generalsetting.defaultProcessBehavior = data.DefaultProcessBehavior;
                // Attach starts tracking the entity as Unchanged, and the state is set explicitly
                // right after. Without that step, SaveChanges would write nothing.
                DbContext.GeneralSettings.Attach(generalsetting);
                // An ID missing from the table makes the update affect no rows and SaveChanges
                // throws.
                if (generalsetting.id != 0)
                {
                    // Marking the whole entity Modified makes the UPDATE set every column, not
                    // just the ones that changed.
                    DbContext.Entry(generalsetting).State = System.Data.Entity.EntityState.Modified;

                }
                else
                {
                    // Added turns the entity into an INSERT, and the key is taken from the
                    // database.
                    DbContext.Entry(generalsetting).State = System.Data.Entity.EntityState.Added;
                }
                // If SaveChanges throws, the exception leaves the method before data.ID is updated
                // and before RaiseSaved is called.
                DbContext.SaveChanges();
                // After an insert the database key is copied back so the next save updates instead
                // of inserting again.
                data.ID = generalsetting.id;
            }
            // Raised only after a successful save; an exception from SaveChanges skips it. The
            // static cache is not refreshed here.
            data.RaiseSaved();
        }

        /// <summary>
        /// Static, so it can run before any repository instance exists. It runs whatever
        /// initializer is configured for CCTibContext.
        /// </summary>
        public static void DataBaseInitializer()
        {
            // The context is created only to reach Database.Initialize and is disposed right
            // after.
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                // Passing false runs the initializer only if it has not already run for this
                // context type in this process.
                DbContext.Database.Initialize(false);
            }
        }
    }
}
