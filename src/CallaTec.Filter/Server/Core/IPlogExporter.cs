/*
 * Exports IP log records as tab-separated text files, one per day. A timer fires 5 seconds after
 * construction and then every minute; when auto export is on, the configured time of day has
 * passed and today's export is not yet recorded, it writes today's logs into the configured folder
 * and saves the date. The settings object is loaded once in the constructor and reused by every
 * tick.
 */
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CallaTec.Filter.Server.Core
{
    public class IPlogExporter
    {
        Timer exportTimer;
        GeneralSettingSurrogate generalSetting;
        GeneralSettingRepository repository = new GeneralSettingRepository();

        public IPlogExporter()
        {
            repository = new GeneralSettingRepository();

            generalSetting = repository.GetGeneralSetting();

            // Because ticks come a minute apart, an automatic export starts up to about a minute
            // after the configured time.
            exportTimer = new Timer(new TimerCallback(exportCallBack), null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1));
        }

        private void exportCallBack(object state)
        {
            if (generalSetting.IPLogAutoExportEnabled)
            {
                // With an export time of 18:30, a tick at 18:30:40 passes this test; a null time
                // counts as midnight, so any tick that day passes. The last-export-date check
                // keeps it to one export per day.
                if (DateTime.Now.Date + (generalSetting.IPLogExportTime ?? new TimeSpan()) <= DateTime.Now)
                    if (generalSetting.IPLogLastExportDate != DateTime.Now.Date && ExportIPLog())
                    {
                        FilterServerCore.ServerModel.AddGeneralNotification("IP Log dışarı aktarıldı.", Extensions.Bitmap2BitmapImage(Resource.infook));
                        // Recorded only after a successful export; a failed one reports itself and
                        // is tried again at the next tick.
                        generalSetting.IPLogLastExportDate = DateTime.Now.Date;
                        repository.SaveGeneralSetting(generalSetting);
                    }
            }

        }

        public bool ExportIPLog()
        {
            string filepath = generalSetting.IPLogExportPath;
            return ExportIPLog(filepath);
        }

        public bool ExportIPLog(string path)
        {
            return ExportIPLog(path, DateTime.Now.Date);
        }

        /// <summary>
        /// False when the logs could not be read or written; the failure is shown as a notice.
        /// </summary>
        public bool ExportIPLog(string path, DateTime date)
        {
            try
            {
                var iplogs = new IpLogRepository().GetIpLogs(date);

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // Month and day are not zero-padded, so month 3, day 5 gives a name ending
                // "-3-5.txt".
                path = Path.Combine(path, date.Year.ToString() + "-" + date.Month.ToString() + "-" + date.Day.ToString() + ".txt");
                ExportIPLog(iplogs, path, date);
                return true;
            }
            catch (Exception)
            {
                // The catch covers reading the logs, creating the folder and writing; by this
                // point the path may already include the file name.
                ServerModel.Instance.AddGeneralNotification("Ip Log yolu bulunamıyor. Lütfen ayarlardan yolu kontrol edin.. Yol: " + path, Extensions.Bitmap2BitmapImage(Resource.error24));
                return false;
            }
        }

        /// <summary>
        /// Takes a full file path, creates no folder and lets exceptions reach the caller.
        /// </summary>
        public void ExportIPLogManuel(string path, DateTime date)
        {
            var iplogs = new IpLogRepository().GetIpLogs(date);
            ExportIPLog(iplogs, path, date);
        }

        public void ExportIPLog(List<IpLogSurrogate> iplogs, string path, DateTime date)
        {
            // The old file is deleted first because OpenOrCreate does not truncate; shorter new
            // content would otherwise leave old bytes at the end.
            if (File.Exists(path))
                File.Delete(path);

            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
            {
                sw.WriteLine("IP adresi\t\tKullanıma Başlama Tarih-Saati\t\tKullanım Bitiş Tarih-Saati\t\tMAC Adresi");

                // Sorting by MAC address keeps each device's rows together.
                iplogs = iplogs.OrderBy(u => u.MacAddress).ToList();

                foreach (var il in iplogs)
                {
                    DateTime startTime = il.StartTime ?? DateTime.Now;
                    // A record with no end time shows 23:59:59 of its start day; one with no start
                    // time uses the current time.
                    DateTime endTime = il.EndTime ?? startTime.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                    sw.WriteLine(string.Format("{0}\t\t{1}\t\t\t{2}\t\t\t{3}", il.IpAddress, startTime.ToString("dd.MM.yyyy-HH:mm:ss"), endTime.ToString("dd.MM.yyyy-HH:mm:ss"), il.MacAddress));
                }
            }
        }
    }
}
