/*
 * Pairs a pooled connection with a flag marking it as held by some thread.
 */
using System.Data;

namespace DBEngine
{
    public class DbConnectionExt
    {
        public bool Locked { get; set; }
        public IDbConnection DbConnection { get; set; }
        public DbConnectionExt()
        {
            Locked = false;
        }
    }
}
