/*
 * Reads and writes the blocked-word table. Each call opens a new Entity Framework context from the
 * shared connection string and disposes it before returning. Reads turn rows into
 * BlockedWordSurrogate objects. A save inserts or updates depending on whether ID is zero, and a
 * delete needs only the ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaTec.Filter.Server.Data.Surrogates;

namespace CallaTec.Filter.Server.Data.Repository
{
    public class BlockedWordsRepository
    {
        /// <summary>
        /// ToList runs the query inside the using block, so the returned list stays usable after
        /// the context is disposed. An empty table gives an empty list.
        /// </summary>
        public List<BlockedWordSurrogate> GetBlockedWords()
        {
            var rt = new List<BlockedWordSurrogate>();
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                rt = (from c in DbContext.BlockedWords
                                   select new BlockedWordSurrogate()
                                   {
                                       ID = c.id,
                                       MatchWholeWord = c.matchwholeword,
                                       Word = c.word
                                   }).ToList();

            }
            return rt;
        }

        public bool BlockedWordExist(string word)
        {
            bool _exist = false;
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                var _query = (from c in DbContext.BlockedWords
                                      where c.word == word
                                      select new BlockedWordSurrogate() { ID = c.id, MatchWholeWord = c.matchwholeword, Word = c.word });

                // Count runs as a database query. The result is true when at least one row has
                // exactly this word.
                _exist = _query.Count() > 0;

            }
            return _exist;
        }

        public void SaveBlockedWord(BlockedWordSurrogate data)
        {
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                Data.BlockedWord blockedword = new Data.BlockedWord();
                blockedword.word = data.Word;
                blockedword.id = data.ID;
                blockedword.matchwholeword = data.MatchWholeWord;
                DbContext.BlockedWords.Attach(blockedword);
                // ID 0 means a new row, so it is inserted. Any other ID overwrites the word and
                // the whole-word flag of the row with that key.
                if (blockedword.id == 0)
                {
                    DbContext.Entry(blockedword).State = System.Data.Entity.EntityState.Added;

                }
                else
                {
                    DbContext.Entry(blockedword).State = System.Data.Entity.EntityState.Modified;
                }
                DbContext.SaveChanges();
            }
        }

        public void DeleteBlockedWord(BlockedWordSurrogate data)
        {
            using (var DbContext = new Data.CCTibContext(EFConnection.ConnectionString()))
            {
                Data.BlockedWord blockedword = new Data.BlockedWord();
                // Only the key is set. A stub entity marked Deleted needs nothing else to issue
                // the delete.
                blockedword.id = data.ID;                
                DbContext.BlockedWords.Attach(blockedword);
                DbContext.Entry(blockedword).State = System.Data.Entity.EntityState.Deleted;
                DbContext.SaveChanges();
            }
        }
    }
}
