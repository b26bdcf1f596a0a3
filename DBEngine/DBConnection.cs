/*
 * Lazily builds one DBEngine from the connection settings on the first read of sqlConnection, then
 * hands out the calling thread's connection and stored-procedure commands from it. Read
 * sqlConnection before either GetStoredProcCommand, since both call into the engine.
 */
using System.Data.SqlClient;

namespace DBEngine
{
    public class DBConnection
    {
        private DBEngine DB = null;
        private object cs_DB = new object();
        public TSqlConnData mainSqlConnData { get; private set; }
        public SqlConnection sqlConnection
        {
            get
            {
                lock (cs_DB)
                {
                    // The null check and the construction both sit inside the lock, so concurrent
                    // first reads build only one engine.
                    if(this.DB == null)
                    {
                        this.DB = new DBEngine(typeof(SqlConnection), this.mainSqlConnData.getConnectionString());
                    }
                }
                return DB.Get_cnt() as SqlConnection;
            }
        }
        public DBConnection(TSqlConnData _SqlConn)
        {
            this.mainSqlConnData = _SqlConn;
        }
        public DBConnection(DBConnection _DBConnection)
        {
            this.mainSqlConnData = _DBConnection.mainSqlConnData;
            // Sharing DB makes both instances draw on the same pool.
            this.DB = _DBConnection.DB;
        }
        public SqlCommand GetStoredProcCommand(SqlConnection _cnt)
        {
            if (this.mainSqlConnData.proc.Length > 0)
            {
                return this.DB.Get_proc(this.mainSqlConnData.proc, _cnt) as SqlCommand;
            }
            return null;
        }
        public SqlCommand GetStoredProcCommand(string _nazwa, SqlConnection _cnt)
        {
            return this.DB.Get_proc(_nazwa, _cnt) as SqlCommand;
        }
    }
}
