/*
 * Lists, checks, saves and deletes process rows, and each call uses its own short-lived
 * CCTibContext. Save and delete build entities from the given data and set their state directly
 * instead of loading the row first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaTec.Filter.Server.Data.Surrogates;

namespace CallaTec.Filter.Server.Data.Repository
{
    public class ProcessRepository
    {
        public List<ProcessSurrogate> GetAllProcess(int? behaviour = null)
        {
            var processes = new List<ProcessSurrogate>();
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                // A null behaviour makes the condition true, so every process is returned;
                // otherwise only rows with that behavior are returned.
                processes = db.processes.Where(c=> behaviour == null ? true : c.behavior == behaviour ).Select(c => new ProcessSurrogate()
                {
                    ID = c.id,
                    Name = c.name,
                    Behavior = c.behavior
                }).ToList();
            }

            return processes;
        }

        public Boolean ProcessExist(string name)
        {
            Boolean exist = false;
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                exist = db.processes.Where(c => c.name == name).Count() > 0;
            }
            return exist;
        }

        public void Save(ProcessSurrogate processSurrogate)
        {
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                var process = new process();
                process.name = processSurrogate.Name;
                process.id = processSurrogate.ID;
                process.behavior = processSurrogate.Behavior;
                db.processes.Attach(process);
                // ID 0 means a new row to insert; any other ID updates that row and writes all
                // three columns from the surrogate.
                if (process.id == 0)
                    db.Entry(process).State = System.Data.Entity.EntityState.Added;
                else
                    db.Entry(process).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
            }
        }

        public void DeleteProcess(ProcessSurrogate data)
        {
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                // A stub that carries only the key is enough to delete by ID without reading the
                // row. If no row has that ID, the delete affects zero rows, which EF reports as a
                // concurrency failure.
                var process = new process();
                process.id = data.ID;
                db.processes.Attach(process);
                db.Entry(process).State = System.Data.Entity.EntityState.Deleted;
                db.SaveChanges();
            }
        }
    }
}
