/*
 * Reads and writes per-hour server-deactivation records keyed by date and hour. Each method opens
 * and disposes its own CCTibContext, so calls share no tracked state. Reads copy the rows into
 * surrogates ordered by date then hour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaTec.Filter.Server.Data.Surrogates;

namespace CallaTec.Filter.Server.Data.Repository {
    public class WorkStatusRepository {
        public List<WorkStatusSurrogate> GetAllWorkStatuses() {
            List<WorkStatusSurrogate> result = new List<WorkStatusSurrogate>();
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString())) {
                result = (from c in db.WorkStatus
                          orderby c.date, c.hour
                          select new WorkStatusSurrogate {
                              ID = c.id,
                              Date = c.date,
                              Hour = c.hour,
                              ServerDeActive = c.serverdeactive
                          }).ToList();
            }
            return result;
        }
        public List<WorkStatusSurrogate> GetWorkStatuses(DateTime date) {
            List<WorkStatusSurrogate> result = new List<WorkStatusSurrogate>();
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString())) {
                result = (from c in db.WorkStatus
                          where c.date == date
                          orderby c.date, c.hour
                          select new WorkStatusSurrogate {
                              ID = c.id,
                              Date = c.date,
                              Hour = c.hour,
                              ServerDeActive = c.serverdeactive
                          }).ToList();
            }
            return result;
        }
        public void SaveWorkStatus(WorkStatusSurrogate surrogate) {
            // The surrogate's ID is not passed on; the row is found by Date and Hour only.
            SaveWorkStatus(surrogate.Date, surrogate.Hour, surrogate.ServerDeActive);
        }
        public void SaveWorkStatus(DateTime date, int hour, bool serverdeactive) {
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString())) {
                // Take(1) before SingleOrDefault yields the first match, or the default when none
                // exists, instead of throwing when several rows share a date and hour.
                WorkStatu workstatus = db.WorkStatus.Where(c => c.date == date && c.hour == hour).Take(1).SingleOrDefault();
                if (workstatus == default(WorkStatu)) {
                    workstatus = new WorkStatu();
                    workstatus.date = date;
                    workstatus.hour = hour;
                    workstatus.serverdeactive = serverdeactive;
                    // Attaching and then marking the entity Added makes SaveChanges insert it as a
                    // new row.
                    db.WorkStatus.Attach(workstatus);
                    db.Entry<WorkStatu>(workstatus).State = System.Data.Entity.EntityState.Added;
                    db.SaveChanges();
                }
                else {
                    // The existing row keeps its date and hour; only the flag changes.
                    workstatus.serverdeactive = serverdeactive;
                    // Marking the entity Modified makes SaveChanges write it back as changed.
                    db.Entry<WorkStatu>(workstatus).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();
                }
            }
        }
    }
}
