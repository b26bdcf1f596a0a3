/*
 * Holds the run settings: date range, user id, database connection, currency lists and proxy. They
 * are built either from an init XML document or copied from another instance. In the XML case,
 * each value is read by its own XML_Get method, which logs a missing or bad entry and falls back
 * to a default. The copy gives a download new list, connection and proxy objects built from the
 * source's. The database part is mandatory, because SetDBEngine turns its failure into an
 * exception that ends the XML constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace Data
{
    class Ustawienia
    {               
        public DateTime data_od { get; set; }
        public DateTime data_do { get; set; }
        public int id_u { get; set; }
        public DBEngine.DBConnection DBConn { get; set; }
        public List<string> walutyECB { get; set; }
        public List<string> walutyNBP { get; set; }
        public Proxy Proxy { get; set; }

        public Ustawienia()
        {
            this.data_od = DateTime.Now;
            this.data_do = DateTime.Now;
        }

        /// <summary>
        /// Members that are null in the source stay null in the copy.
        /// </summary>
        public Ustawienia(Ustawienia _Ustawienia) {
            data_od = _Ustawienia.data_od;
            data_do = _Ustawienia.data_do;
            id_u = _Ustawienia.id_u;
            if(_Ustawienia.DBConn!=null)
                this.DBConn = new DBEngine.DBConnection(_Ustawienia.DBConn);
            if (_Ustawienia.walutyECB != null)
                this.walutyECB = new List<string>(_Ustawienia.walutyECB);
            if (_Ustawienia.walutyNBP != null)
                this.walutyNBP = new List<string>(_Ustawienia.walutyNBP);
            if (_Ustawienia.Proxy != null)
                this.Proxy = new Proxy(_Ustawienia.Proxy);
        }

        public Ustawienia(System.Xml.Linq.XDocument _xmlInit) {
            // Runs first and throws when the connection cannot be set up, before any other setting
            // is read.
            this.SetDBEngine(XML_GetSqlConnData(_xmlInit));
            this.id_u = XML_GetIdU(_xmlInit);
            this.walutyNBP = XML_GetWalutyNBP(_xmlInit);
            this.walutyECB = XML_GetWalutyECB(_xmlInit);
            this.data_od = XML_Get_data_od(_xmlInit);
            this.data_do = XML_Get_data_do(_xmlInit);
            this.Proxy = XML_GetProxy(_xmlInit);
        }

        /// <summary>
        /// Reads root/proxy/adres and root/proxy/port. A missing part or a port that is not a
        /// number is logged and leaves the proxy null, so HTTPRequest sets no proxy.
        /// </summary>
        public Proxy XML_GetProxy(System.Xml.Linq.XDocument _xmlInit) {
            Proxy proxy = null;
            try
            {
                var z = from dat in _xmlInit.Root.Element("proxy").Elements("adres")
                        select dat.Value;
                string adres = z.First();
                var y = from dat in _xmlInit.Root.Element("proxy").Elements("port")
                        select dat.Value;
                int port = int.Parse(y.First());

                proxy =  new Proxy(adres, port);
            }
            catch (Exception e) { TError.Dump(e); }
            return proxy;
        }

        /// <summary>
        /// DateTime.Parse follows the current culture. When zakres or data_od is missing or
        /// unreadable, the current time is used.
        /// </summary>
        public DateTime XML_Get_data_od(System.Xml.Linq.XDocument _xmlInit) {
            DateTime data_od = DateTime.Now;
            try
            {
                var z = from dat in _xmlInit.Root.Element("zakres").Elements("data_od")
                        select dat;
                data_od = DateTime.Parse(z.First().Value);
            }
            catch (Exception e) { TError.Dump(e); }
            return data_od;
        }

        /// <summary>
        /// Same rules as XML_Get_data_od, for zakres/data_do.
        /// </summary>
        public DateTime XML_Get_data_do(System.Xml.Linq.XDocument _xmlInit) {
            DateTime data_do = DateTime.Now;
            try
            {
                var z = from dat in _xmlInit.Root.Element("zakres").Elements("data_do")
                        select dat;
                data_do = DateTime.Parse(z.First().Value);
            }
            catch (Exception e) { TError.Dump(e); }
            return data_do;
        }

        public List<string> XML_GetWalutyNBP(System.Xml.Linq.XDocument _xmlInit)
        {
            List<string> waluty = null;
            try
            {
                // A missing walutyNBP element gives null, which is logged. An element present with
                // no waluta children gives an empty list.
                waluty = (from waluty_el in _xmlInit.Root.Element("walutyNBP").Elements("waluta")
                          select waluty_el.Value).ToList();
            }
            catch (NullReferenceException e) { TError.Dump(e); }
            return waluty;
        }

        public List<string> XML_GetWalutyECB(System.Xml.Linq.XDocument _xmlInit)
        {
            List<string> waluty = null;
            try
            {
                // Null or empty both leave the monthly download on its built-in currency list.
                waluty = (from waluty_el in _xmlInit.Root.Element("walutyECB").Elements("waluta")
                          select waluty_el.Value).ToList();
            }
            catch (NullReferenceException e) { TError.Dump(e); }
            return waluty;
        }

        public int XML_GetIdU(System.Xml.Linq.XDocument _xmlInit)
        {
            int id = 0;
            try
            {
                // A missing id_u element gives 0 without logging. A value that is not an integer
                // is logged and also gives 0.
                var z = _xmlInit.Root.Element("id_u");
                if (z != null)
                    id = int.Parse(z.Value);
            }
            catch (Exception e) { TError.Dump(e); }
            return id;
        }

        public DBEngine.TSqlConnData XML_GetSqlConnData(System.Xml.Linq.XDocument _xmlInit)
        {
            DBEngine.TSqlConnData connData = null;
            try
            {
                // Only the first TSqlConnData element is used. Missing children become null
                // through the string casts, and when no such element exists First throws, which is
                // logged and yields null.
                var z = _xmlInit.Root.Elements("TSqlConnData");
                var zc = from connData_el in z
                         select new DBEngine.TSqlConnData()
                         {
                             user = (string)connData_el.Element("user"),
                             pass = (string)connData_el.Element("pass"),
                             instance = (string)connData_el.Element("instance"),
                             dbdir = (string)connData_el.Element("dbdir"),
                             proc = (string)connData_el.Element("proc")
                         };
                connData = zc.First();

            }
            catch (Exception e) { TError.Dump(e); }
            return connData;
        }

       

        public void SetDBEngine(DBEngine.TSqlConnData _sqlConnData)
        {                        
            try
            {
                byte iv = 0xF0;
                byte key = 0x81;
                // pass is stored as hex text and replaced by its decoded form before the
                // connection is built. A null connData or pass fails here, is logged, and is
                // rethrown as a general error.
                byte[] encArray = Ustawienia.StringToByteArray(_sqlConnData.pass);
                _sqlConnData.pass = DecryptPass(ref encArray, key, iv);

                this.DBConn = new DBEngine.DBConnection(_sqlConnData);
            }
            catch (Exception e)
            {
                TError.Dump(e);
                throw new Exception("Błąd inicjalizacji ustawień bazy danych.");
            }
        }

        /// <summary>
        /// Each byte is XORed with the key and with the preceding input byte, or with _initVector
        /// for the first, and the result is read as UTF-8. For input c0, c1 the output is
        /// c0^key^iv, c1^key^c0. The input array is not changed.
        /// </summary>
        private string DecryptPass(ref byte[] _in, byte _key, byte _initVector)
        {
            byte[] buffer = new byte[_in.Length];

            for (int i = 0; i < _in.Length; i++)
            {
                if (i == 0)
                    buffer[i] = (byte)(_in[i] ^ _key ^ _initVector);
                else
                    buffer[i] = (byte)(_in[i] ^ _key ^ _in[i - 1]);
            }
            return System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Converts the text two characters at a time, so "0A1B" gives {0x0A, 0x1B}. An odd length
        /// makes the last Substring throw, and a pair that is not hex makes Convert.ToByte throw.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
             .Where(x => x % 2 == 0)
             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
             .ToArray();
        }
    }
}
