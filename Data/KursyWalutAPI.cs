/*
 * Runs two rate downloads in the background, one with the daily downloader and one with the
 * monthly downloader, each filling its own container. When both have ended, their rates are either
 * saved row by row through a stored-procedure command or written to two XML files. Each download
 * is started by an asynchronous delegate call. counterThread counts the downloads still running,
 * and success keeps the first result other than 1, both under one lock. The callback that ends
 * last does the saving, raises StopEvent with the code and resets it to 1. Saving happens only
 * once PobierzZbiorczo has set StopEvent.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Runtime.Remoting;
using DBEngine;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace Data
{
    /// <summary>
    /// Raised once per progress tick; ProgressDecision decides how many ticks each unit of work
    /// produces.
    /// </summary>
    public delegate void IncProgress();


    public class KursyWalutAPI
    {
        private Ustawienia FUstawienia;
        private bool silent_mode;

        private int FcounterThread;        
        /// <summary>
        /// Static, so the counters and codes of every instance share one lock.
        /// </summary>
        private static readonly object m_oPadlock = new object();
        /// <summary>
        /// 1 means nothing failed. It becomes a download's Run result or 2 when saving to the
        /// database fails, and it is reset to 1 after StopEvent.
        /// </summary>
        private int Fsuccess=1;
        
        public int counterThread
        {
            get
            {
                lock (m_oPadlock)
                    return FcounterThread;
            }
            set
            {
                lock (m_oPadlock)
                    FcounterThread = value;
            }
        }

        public int success
        {
            get
            {
                lock (m_oPadlock)
                    return Fsuccess;
            }
            set
            {
                lock (m_oPadlock)
                    Fsuccess = value;
            }
        }

        
        /// <summary>
        /// Receives the final code once every download started through PobierzZbiorczo has ended.
        /// </summary>
        public delegate void Stop(int _code);
        private Stop StopEvent;
        private IncProgress IncProgressEvent;

        private delegate int PobierzThread();
        private KontenerWalut KursyDziennePLN = new KontenerWalut();
        private KontenerWalut KursyECB = new KontenerWalut();

        public KursyWalutAPI() {
            FUstawienia = new Ustawienia();
        }

        public KursyWalutAPI(XDocument _doc, bool _silent_mode=false)
        {
            // A NullReferenceException while reading the settings is only logged, which leaves
            // FUstawienia null. Other exceptions, such as the one SetDBEngine throws, reach the
            // caller.
            if (_doc == null) throw new Exception("Brak pliku inicjalizacyjnego.");
            silent_mode = _silent_mode;
            try
            {
                FUstawienia = new Ustawienia(_doc);
            }
            catch (NullReferenceException e)
            {
                TError.Dump(e);
            }
        }

        public void PobierzKursyDzienne(DateTime _od, DateTime _do, bool _xml = false)
        {
            // In silent mode the passed dates are ignored and the range read from the init
            // document is used.
            if (silent_mode == false)
            {
                FUstawienia.data_od = _od;
                FUstawienia.data_do = _do;
            }
            // Rates from an earlier run are dropped before the new download fills the container.
            KursyDziennePLN.Clear();
            // The downloader gets its own copy of the settings, so later changes to FUstawienia,
            // such as new dates, do not reach the running download.
            PobierzKursDzienny pobierajacy_dzienny = new PobierzKursDzienny(KursyDziennePLN, new Ustawienia(FUstawienia), IncProgressEvent);
            PobierzThread task = new PobierzThread(pobierajacy_dzienny.Run);
            // Counted before BeginInvoke, so the decrement made by this download's callback always
            // follows this increment.
            counterThread++;
            if (_xml == false)
            {
                task.BeginInvoke(new AsyncCallback(CallbackDB), task);                                
            }
            else
                task.BeginInvoke(new AsyncCallback(CallbackXML), task);
        }

        public void PobierzKursyMiesieczne(DateTime _od, DateTime _do, bool _xml = false)
        {
            if (silent_mode == false)
            {
                FUstawienia.data_od = _od;
                FUstawienia.data_do = _do;
            }
            // Same steps as the daily download, but for the monthly container.
            KursyECB.Clear();
            PobierzKursMiesieczny pobierajacy_miesieczny = new PobierzKursMiesieczny(KursyECB, new Ustawienia(FUstawienia), IncProgressEvent);
            PobierzThread task = new PobierzThread(pobierajacy_miesieczny.Run);
            counterThread++;

            if (_xml == false)
            {
                task.BeginInvoke(new AsyncCallback(CallbackDB), task);
            }
            else
                task.BeginInvoke(new AsyncCallback(CallbackXML), task);
        }

        public void PobierzZbiorczo(DateTime _od, DateTime _do, Stop _StopEvent, IncProgress _progress = null, bool _xml=false)
        {
            // Both downloads start at once and share these handlers. A null _StopEvent means their
            // callbacks neither save nor report.
            StopEvent = _StopEvent;
            IncProgressEvent = _progress;
            this.PobierzKursyDzienne(_od, _do, _xml);
            this.PobierzKursyMiesieczne(_od, _do, _xml);
        }
        
        private void ZapiszKurs(KursWaluty _kurs, SqlCommand _cmd)
        {
            // @id is always 0, and @id_u comes from the settings, not from the rate.
            _cmd.Parameters["@id"].Value = 0;
            _cmd.Parameters["@data"].Value = _kurs.data;
            _cmd.Parameters["@waluta"].Value = _kurs.waluta;
            _cmd.Parameters["@kurs"].Value = _kurs.kurs;
            _cmd.Parameters["@przelicznik"].Value = _kurs.przelicznik;

            // A null source table and a czy_kwartalny of zero or less are both sent as SQL NULL.
            if (_kurs.tabela_zrodlowa != null)
            {
                _cmd.Parameters["@tabela"].Value = _kurs.tabela_zrodlowa;
            }
            else
            {
                _cmd.Parameters["@tabela"].Value = DBNull.Value;
            }

            if (_kurs.czy_kwartalny > 0)
                _cmd.Parameters["@czy_kwartalny"].Value = _kurs.czy_kwartalny;
            else
                _cmd.Parameters["@czy_kwartalny"].Value = DBNull.Value;
            
            _cmd.Parameters["@id_u"].Value = FUstawienia.id_u;
            // Runs once per rate on the shared command; every parameter is assigned above, so no
            // value carries over from the previous rate.
            _cmd.ExecuteNonQuery();
        }

        public void ZapiszKursyDoBazy()
        {
            // Every exception, including the connection checks below, leaves this method;
            // CallbackDB logs it and reports code 2.
            try
            {
                // The connection must already be open; this method neither opens nor closes it.
                SqlConnection conn = FUstawienia.DBConn.sqlConnection;
                if (conn == null) throw new Exception("sqlConnection is null");
                if (conn.State != System.Data.ConnectionState.Open) throw new Exception("sqlConnection is closed");
            
                SqlCommand query = FUstawienia.DBConn.GetStoredProcCommand(conn);

                // Parameters are declared once and then reused for every row by ZapiszKurs, which
                // looks them up by these names.
                query.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int));
                query.Parameters.Add(new SqlParameter("@data", System.Data.SqlDbType.DateTime));
                query.Parameters.Add(new SqlParameter("@waluta", System.Data.SqlDbType.NVarChar));
                query.Parameters.Add(new SqlParameter("@kurs", System.Data.SqlDbType.Float));
                query.Parameters.Add(new SqlParameter("@przelicznik", System.Data.SqlDbType.Int));
                query.Parameters.Add(new SqlParameter("@tabela", System.Data.SqlDbType.NVarChar));
                query.Parameters.Add(new SqlParameter("@czy_kwartalny", System.Data.SqlDbType.TinyInt));
                query.Parameters.Add(new SqlParameter("@id_u", System.Data.SqlDbType.Int));
                // The step is set so the whole save yields about 40 ticks. For 200 rates it is 5,
                // so a tick comes roughly every five rows. For 10 rates it is 0.25, so each row
                // raises four ticks.
                double watch = (double)(KursyDziennePLN.Count + KursyECB.Count) / 40;
                double inc = 0;
                // An empty container is only logged, so one failed download still lets the other
                // container be saved.
                if (KursyDziennePLN.Count > 0)
                {
                    foreach (KursWaluty kurs in KursyDziennePLN)
                    {
                        ZapiszKurs(kurs, query);
                        ProgressDecision(ref inc, ref watch, IncProgressEvent);
                    }
                }
                else TError.Dump(new Exception("KursyDziennePLN is empty"));
                if (KursyECB.Count > 0)
                {
                    foreach (KursWaluty kurs in KursyECB)
                    {
                        ZapiszKurs(kurs, query);
                        ProgressDecision(ref inc, ref watch, IncProgressEvent);
                    }
                }
                else TError.Dump(new Exception("KursyECB is empty"));
            }
            catch (InvalidCastException e) { throw e; }
            catch (SqlException e) { throw e; }
        }

        /// <summary>
        /// Ends one download and keeps the first failure code. The code and the counter are updated
        /// together, so two callbacks finishing at once can neither lose a failure nor both see
        /// zero. True for the callback that brings the counter to zero.
        /// </summary>
        private bool ZakonczPobieranie(IAsyncResult ar)
        {
            PobierzThread task = (PobierzThread)ar.AsyncState;
            int wynik = task.EndInvoke(ar);
            lock (m_oPadlock)
            {
                if (Fsuccess == 1)
                    Fsuccess = wynik;
                return --FcounterThread == 0;
            }
        }

        public void CallbackDB(IAsyncResult ar)
        {
            // Runs on a thread-pool thread, so ZapiszKursyDoBazy and StopEvent run there and not
            // on the thread that started the download.
            if (ZakonczPobieranie(ar) && StopEvent!=null)
            {
                try
                {
                    ZapiszKursyDoBazy();
                    
                }
                catch (SqlException e) { success = 2; TError.Dump(e); }
                catch (Exception e) { success = 2; TError.Dump(e); }
                StopEvent(success);
                    // Reset after StopEvent so the next run starts with no failure recorded.
                    success = 1;
            }
        }

        public void CallbackXML(IAsyncResult ar)
        {
            // Same completion rule as CallbackDB, but the two containers are written to files
            // instead of the database.
            if (ZakonczPobieranie(ar) && StopEvent != null)
            {
                // The files are written beside the assemblies and overwrite earlier exports.
                this.KursyDziennePLN.SerializeToFile("kurs_dzien_nbp.xml");
                this.KursyECB.SerializeToFile("kurs_miesiac_ecb.xml");
                StopEvent(success);
                success = 1;
            }
        }

        /// <summary>
        /// Counts one unit of work and raises _event once for each whole multiple of _progressWatch
        /// passed, keeping the remainder, so N units yield about N / _progressWatch ticks. With a
        /// watch of 2.5, calls 1 and 2 raise nothing, and call 3 reaches 3, raises one tick and
        /// keeps 0.5. Nothing is counted while _event is null.
        /// </summary>
        public static void ProgressDecision(ref double _progressTrigger, ref double _progressWatch, IncProgress _event)
        {
            if (_event != null)
            {
                _progressTrigger++;
                if (_progressTrigger > _progressWatch)
                {
                    int div = (int)(_progressTrigger / _progressWatch);
                    for (int i = 0; i < div; i++) _event();
                    _progressTrigger -= (div * _progressWatch);
                }
            }
        }
        
    }


}
