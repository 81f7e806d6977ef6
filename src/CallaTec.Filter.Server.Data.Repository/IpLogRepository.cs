/*
 * Reads and writes IP log rows through CCTibContext, converting between database entities and
 * IpLogSurrogate objects. Reads fetch one date's rows in a single query. Writes copy each
 * surrogate into an entity, insert rows with ID 0 and update the rest, and run everything inside
 * one transaction. They save every 100 entities and start a fresh context after each batch so
 * tracked entities do not pile up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaTec.Filter.Server.Data.Surrogates;
using System.Data.Entity.Validation;
using System.Transactions;

namespace CallaTec.Filter.Server.Data.Repository
{
    public class IpLogRepository
    {
        public List<IpLogSurrogate> GetIpLogs(DateTime date)
        {
            var ipLogs = new List<IpLogSurrogate>();
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                // The projection runs inside the query, so only the listed columns are read. tarih
                // must equal date exactly, including any time part, and no match returns an empty
                // list.
                ipLogs = db.ipLogs.Where(c => c.tarih == date).Select(c => new IpLogSurrogate()
                 {
                     Date = c.tarih,
                     StartTime = c.starttime,
                     MacAddress = c.mac,
                     IpAddress = c.ip,
                     EndTime = c.endtime,
                     ID = c.id,
                     MachineName = c.machinename
                 }).ToList();
            }

            return ipLogs;
        }

        /// <summary>
        /// Keeps each surrogate's ID because the private overload uses it to choose between insert
        /// and update. A null list throws NullReferenceException in the foreach.
        /// </summary>
        public void SaveIpLogs(List<IpLogSurrogate> ipLogSurrogates)
        {
            var tmp = new List<ipLog>();
            foreach (var surrogate in ipLogSurrogates)
            {
                var log = new ipLog();
                log.id = surrogate.ID;
                log.endtime = surrogate.EndTime;
                log.ip = surrogate.IpAddress;
                log.mac = surrogate.MacAddress;
                log.starttime = surrogate.StartTime;
                log.tarih = surrogate.Date;
                log.machinename = surrogate.MachineName;
                tmp.Add(log);
            }

            SaveIpLogs(tmp);

        }

        private void SaveIpLogs(List<ipLog> ipLogs)
        {
            // One transaction spans every batch, so committed batches and the final save are
            // completed together when the scope completes, and none of them if a save fails; the
            // timeout allows up to 120 minutes for large lists.
            var tso = new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted, Timeout = TimeSpan.FromMinutes(120) };
            using (var scope = new TransactionScope(TransactionScopeOption.Required, tso))
            {
                CCTibContext context = null;
                try
                {
                    context = new CCTibContext(EFConnection.ConnectionString());
                    // Change detection is off because each entity's state is set explicitly when
                    // it is added or attached, so no scan of tracked entities is needed.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    int count = 0;

                    foreach (var entityToInsert in ipLogs)
                    {
                        ++count;
                        // The returned context replaces the local one because a batch save may
                        // have disposed it. The finally block then disposes whichever context is
                        // current.
                        context = AddToContext(context, entityToInsert, count, 100, true, entityToInsert.id != 0);
                    }
                    // Saves what is left after the last full batch. With 250 logs, batches are
                    // saved at 100 and 200 and this call writes the final 50. With exactly 200,
                    // the new context is empty and nothing is written.
                    context.SaveChanges();
                }
                catch (DbEntityValidationException ex)
                {
                    var message = "";
                    foreach (var result in ex.EntityValidationErrors)
                    {
                        message += $"Entity of type \"{result.Entry.Entity.GetType().Name}\" in state \"{result.Entry.State}\" has the following validation errors:";
                        foreach (var error in result.ValidationErrors)                            
                            message += $"- Property: \"{error.PropertyName}\", Error: \"{error.ErrorMessage}\"";                            
                    }
                    throw new Exception(message);

                }
                catch (Exception)
                {
                    // The scope is left uncompleted, so no batch is committed, and the caller hears
                    // of the failure.
                    throw;
                }
                finally
                {
                    if (context != null)
                        context.Dispose();
                }
                scope.Complete();
            }

        }

        /// <summary>
        /// When modified is set, the entity is attached as an existing row and marked Modified, so
        /// all its columns are updated; otherwise it is queued as an insert. When count is a
        /// multiple of commitCount, pending work is saved and, if recreateContext is set, a new
        /// context is configured the same way.
        /// </summary>
        private CCTibContext AddToContext(CCTibContext context, ipLog entity, int count, int commitCount, bool recreateContext, bool modified)
        {
            if (modified)
            {
                context.ipLogs.Attach(entity);
                context.Entry(entity).State = System.Data.Entity.EntityState.Modified;
            }
            else
            {
                context.Set<ipLog>().Add(entity);
            }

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

    }
}
