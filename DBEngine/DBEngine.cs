/*
 * Keeps a set of database connections of one provider type and gives each thread its own. The
 * thread that built the engine always gets the master connection opened in the constructor. Every
 * other thread takes an unlocked pool entry and keeps it, keyed by thread id, until it calls
 * FreeConnection. The pool holds one unopened connection per processor, and Get_cnt opens
 * whichever connection it returns if that connection is closed. Get_cnt, Get_proc and the
 * constructor catch their failures, write them through ErrorDump to a log file and return what
 * they have.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DBEngine
{
    public class DBEngine
    {
        private String FConnectionString;
        /// <summary>
        /// Pairs the creating thread's id with the master connection; Get_cnt compares the caller's
        /// thread id against Item1.
        /// </summary>
        private Tuple<int, IDbConnection> Fmaster_cnt = null;

        private object cs_active_thread_connections = new object();
        private object cs_lista_cnt = new object();
        /// <summary>
        /// Pool entries; Locked marks an entry held by some thread and is read and written only
        /// under cs_lista_cnt.
        /// </summary>
        private List<DbConnectionExt> Flista_cnt = new List<DbConnectionExt>();
        /// <summary>
        /// Maps a thread id to the pool connection it holds, from its first Get_cnt until
        /// FreeConnection.
        /// </summary>
        private Dictionary<int, IDbConnection> active_thread_connections = new Dictionary<int, IDbConnection>();

        public DBEngine(Type _type, String _ConnectionString)
        {
            FConnectionString = _ConnectionString;
            IDbConnection l_cnt = null;
            try
            {
                l_cnt = Activator.CreateInstance(_type) as IDbConnection;
                l_cnt.ConnectionString = this.FConnectionString;
                l_cnt.Open();
            }
            catch (Exception ex)
            {
                ErrorDump(new Exception("FConnectionString=" + MaskConnectionString(FConnectionString)));
                ErrorDump(ex);
            }
            // The tuple is stored even when opening failed, so Get_cnt on this thread still
            // returns this connection, or null if it could not be created.
            Fmaster_cnt = Tuple.Create(Thread.CurrentThread.ManagedThreadId, l_cnt);

            // Must follow the tuple assignment: Zrob_ListaCnt calls Get_cnt on this same thread to
            // take the provider type from the master connection, and builds no pool if that yields
            // null.
            Zrob_ListaCnt(Environment.ProcessorCount);
        }
        ~DBEngine()
        {
            // Closes pooled connections only; the master connection is not in Flista_cnt.
            for (var i = 0; i < Flista_cnt.Count; i++)
            {
                try
                {
                    Flista_cnt[i].DbConnection.Close();
                }
                catch (Exception ex)
                {
                    DBEngine.ErrorDump(ex);
                }
            }
        }
        private static string MaskConnectionString(string _ConnectionString)
        {
            try
            {
                DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
                csb.ConnectionString = _ConnectionString;
                // Both spellings of the password key are dropped so the logged string carries no
                // password; a string the builder cannot parse logs as empty.
                csb.Remove("password");
                csb.Remove("pwd");
                return csb.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        private IDbConnection Lock_ListaCnt()
        {
            IDbConnection ret = null;
            lock (cs_lista_cnt)
            {
                // First-fit scan that returns the earliest unlocked entry, or null when all are
                // taken, which makes Get_cnt wait.
                foreach (DbConnectionExt l in Flista_cnt)
                {
                    if (!l.Locked)
                    {
                        l.Locked = true;
                        ret = l.DbConnection;
                        break;
                    }
                }
            }
            return ret;
        }
        private void UnLock_ListaCnt(IDbConnection _cnt)
        {
            lock (cs_lista_cnt)
            {
                // Entries are matched with Equals on the connection; an unknown connection leaves
                // the pool unchanged.
                DbConnectionExt l = Flista_cnt.FirstOrDefault(n => n.DbConnection.Equals(_cnt));
                if (l != null)
                {
                    l.Locked = false;
                }
            }
        }
        public IDbConnection Get_cnt()
        {
            IDbConnection l = null;
            try
            {
                int id_th = Thread.CurrentThread.ManagedThreadId;
                if (id_th == Fmaster_cnt.Item1)
                {
                    l = Fmaster_cnt.Item2;
                }
                else
                {
                    lock (cs_active_thread_connections)
                    {
                        // A thread that already holds an entry reuses it, so repeated calls
                        // without FreeConnection never take a second pool entry.
                        if (active_thread_connections.ContainsKey(id_th))
                        {
                            l = active_thread_connections[id_th];
                        }
                    }
                    // With all N pool entries taken the thread polls every 30 ms, outside the
                    // lock, so that FreeConnection on another thread can hand over its entry.
                    if (l == null)
                    {
                        l = Lock_ListaCnt();
                        while (l == null)
                        {
                            Thread.Sleep(30);
                            l = Lock_ListaCnt();
                        }
                        lock (cs_active_thread_connections)
                        {
                            active_thread_connections[id_th] = l;
                        }
                    }
                }

                // Pool entries are created unopened, so the first Get_cnt on a thread opens its
                // entry; an open failure is logged and the closed connection is still returned.
                if (l.State == ConnectionState.Closed)
                {
                    l.Open();
                }
            }
            catch (Exception ex)
            {
                DBEngine.ErrorDump(ex);
            }
            return l;
        }
        private void Zrob_ListaCnt(int _ile)
        {
            // On the constructing thread this is the master connection, whose runtime type is used
            // to create pool entries of the same provider.
            IDbConnection cnt= this.Get_cnt();
            if (cnt== null)
            {
                return;
            }
            lock (cs_lista_cnt)
            {
                int ilosc = Flista_cnt.Count;
                // Growing example: with 0 entries and _ile 4, entries at indices 0 to 3 are added,
                // each given the connection string but not opened.
                if (_ile > ilosc)
                {
                    for (int i = Flista_cnt.Count; i < _ile; i++)
                    {
                        IDbConnection l = Activator.CreateInstance(cnt.GetType()) as IDbConnection;
                        l.ConnectionString = FConnectionString;
                        DbConnectionExt p = new DbConnectionExt();
                        p.DbConnection = l;
                        Flista_cnt.Add(p);
                    }
                    return;
                }
                // Shrinking example: with 8 entries and _ile 4, the loop runs for i = 8, 7, 6 and
                // 5, removing and closing the last four entries.
                if (ilosc > _ile)
                {
                    for (int i = Flista_cnt.Count; i > _ile; i--)
                    {
                        DbConnectionExt n = Flista_cnt.Last();
                        Flista_cnt.RemoveAt(Flista_cnt.LastIndexOf(n));
                        n.DbConnection.Close();
                    }
                }
            }
        }
        public IDbCommand Get_proc(string _nazwa_proc,IDbConnection _cnt)
        {
            IDbCommand l = null;
            try
            {
                if (_cnt != null)
                {
                    // A null connection yields a null command, with nothing logged.
                    l = _cnt.CreateCommand();
                    l.CommandType = CommandType.StoredProcedure;
                    l.CommandText = _nazwa_proc;
                }
            }
            catch (Exception ex)
            {
                ErrorDump(ex);
            }
            return l;
        }
        public void FreeConnection()
        {
            int id_th = Thread.CurrentThread.ManagedThreadId;
            lock (cs_active_thread_connections)
            {
                // A thread with no entry makes this a no-op, and that includes the constructing
                // thread, which uses the master connection.
                if (active_thread_connections.ContainsKey(id_th))
                {
                    UnLock_ListaCnt(active_thread_connections[id_th]);
                    active_thread_connections.Remove(id_th);
                }
            }
        }
        public static void ErrorDump(Exception ex)
        {
            var assemblyFile = Assembly.GetExecutingAssembly().CodeBase;
            using (var log = new StreamWriter(new Uri(assemblyFile.Substring(0
                    , assemblyFile.LastIndexOf("/")) + "/CSLog.txt").LocalPath, true))
            {
                log.WriteLine(
            "Message :" + ex.Message + Environment.NewLine + "StackTrace :" + ex.StackTrace +
               Environment.NewLine + "Date :" + DateTime.Now.ToString());
                // Only the inner exception's message is written, not its stack trace.
                if (ex.InnerException != null)
                {
                    log.WriteLine(Environment.NewLine + "InnerException :" + ex.InnerException.Message);
                }
                log.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------" + Environment.NewLine);
            }
        }
    }
}
