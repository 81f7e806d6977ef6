/*
 * Manages TLD rules, each a name with an allowed flag, and each call uses its own CCTibContext.
 * Get and Save look rules up by name, while deletes go by ID or clear the whole table.
 */
using CallaTec.Filter.Server.Data.Surrogates;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallaTec.Filter.Server.Data.Repository
{
    public class TLDRuleRepository
    {
        public List<TLDRuleSurrogate> GetAll(bool? Allowed = null)
        {
            var rules = new List<TLDRuleSurrogate>();
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                // A null Allowed returns every rule; true or false returns only the rules with
                // that flag.
                rules = db.TLDRules.Where(c => Allowed != null ? c.allowed == Allowed : true).Select(
                    c => new TLDRuleSurrogate() { Allowed = c.allowed, ID = c.id, Name = c.name }).ToList();
            }

            return rules;
        }

        public TLDRuleSurrogate Get(string TLD, bool? Allowed = null)
        {
            TLDRuleSurrogate surrogate = null;
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Returns null when no rule matches. SingleOrDefault throws
                // InvalidOperationException if more than one row has the name.
                surrogate = db.TLDRules.Where(c => (Allowed != null ? c.allowed == Allowed : true) && c.name == TLD).Select(
                    c => new TLDRuleSurrogate() { Allowed = c.allowed, ID = c.id, Name = c.name }).SingleOrDefault();
            }
            return surrogate;
        }

        public void Save(TLDRuleSurrogate surrogate)
        {
            if (surrogate == null)
                throw new ArgumentNullException(nameof(surrogate));

            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                // Because the lookup is by name, saving an existing name updates its allowed flag
                // instead of adding a second rule. A new name is tracked as Added before its
                // fields are set.
                var data = db.TLDRules.Where(c => c.name == surrogate.Name).SingleOrDefault();
                if (data == null)
                {
                    data = new TLDRule();
                    db.Entry(data).State = System.Data.Entity.EntityState.Added;
                }
               
                    data.id = data != null ? data.id : 0;
                    data.name = surrogate.Name;
                    data.allowed = surrogate.Allowed;                
                
                db.SaveChanges();
                // Copies the entity's key back so the caller's surrogate holds the stored ID.
                surrogate.ID = data.id;
            }
        }

        public void DeleteAll()
        {
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                // TRUNCATE runs as raw SQL and removes every row in one statement without loading
                // any entities.
                db.Database.ExecuteSqlCommand("TRUNCATE TABLE [TLDRules]");
            }
        }


        public void Delete(TLDRuleSurrogate surrogate)
        {
            if (surrogate == null)
                throw new ArgumentNullException(nameof(surrogate));

            Delete(surrogate.ID);
        }

        public void Delete(int id)
        {
            using (CCTibContext db = new CCTibContext(EFConnection.ConnectionString()))
            {
                var data = db.TLDRules.Where(c => c.id == id).SingleOrDefault();
                // When no rule has the ID, nothing is marked and SaveChanges writes nothing, so
                // deleting a missing rule raises no error.
                if (data != null)
                    db.Entry(data).State = System.Data.Entity.EntityState.Deleted;
                    db.SaveChanges();
            }
        }
    }
}
