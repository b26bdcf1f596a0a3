/*
 * Downloads monthly rates with one request per calendar year. It keeps the months in the range and
 * the listed currencies, and adds each kept rate to the shared container twice: once against EUR
 * as read, with czy_kwartalny 3, and once converted to PLN, with czy_kwartalny 4. Each month's PLN
 * figure is stored in the container's EntryPLN table first, and the conversion divides by it. The
 * constructor fixes the month range and the year count, which Run consumes, so a second Run on the
 * same instance makes no requests.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using System.Collections.Generic;

namespace Data
{
    class PobierzKursMiesieczny : IPobieranie
    {
        private string RestURL = @"https://api.galvedex.example/waluty/miesieczne.php?year={year}";
        private int FyearCount;
        /// <summary>
        /// Default list, replaced by the settings' ECB list when that list has entries.
        /// </summary>
        private List<string> Waluty = new List<string> { "PLN", "BGN", "CZK", "DKK", "HRK", "LTL", "HUF", "RON", "SEK", "GBP", "NOK", "ISK", "CHF", "USD" };
        private Ustawienia FUstawienia;
        private IncProgress IncProgressEvent;

        public KontenerWalut Executor { get; set; }
        public DateTime data_od { get; set; }
        public DateTime data_do { get; set; }

        public PobierzKursMiesieczny (KontenerWalut _KontenerWalut, Ustawienia _ust, IncProgress _progress=null) {
            if(_ust==null)
                throw new Exception("Brak ustawień.");
            
            this.FUstawienia = _ust;
            this.IncProgressEvent = _progress;

            if(FUstawienia.walutyECB!=null && FUstawienia.walutyECB.Any())
                Waluty = FUstawienia.walutyECB;
            // Both ends move to the first of their month to match the yyyy-MM dates in the feed,
            // and they are swapped when given in reverse order.
            data_od = new DateTime(FUstawienia.data_od.Year, FUstawienia.data_od.Month, 1);
            data_do = new DateTime(FUstawienia.data_do.Year, FUstawienia.data_do.Month, 1);
            if (FUstawienia.data_od > FUstawienia.data_do) { DateTime od = data_od; data_od = data_do; data_do = od; }
            Executor = _KontenerWalut;
            // The number of years after the first: a range from year Y to Y+2 gives 2, and Run
            // then requests Y, Y+1 and Y+2.
            FyearCount = data_do.Year - data_od.Year;
        }

        private void addPLNRate(KursWaluty _KursWwaluty) {
            KursWaluty KursWwaluty = new KursWaluty();
            KursWwaluty.data = _KursWwaluty.data;
            int _przelicznik=1;

            
            decimal kurs;
            // The PLN row itself becomes the EUR row with rate przelicznik / kurs, so kurs 4 per 1
            // gives 0.25. Any other currency is divided by that month's PLN entry, so 1.1 per 1
            // with an entry of 4.4 also gives 0.25.
            if (_KursWwaluty.waluta.Contains("PLN"))
            {
                KursWwaluty.waluta = "EUR";
                kurs = decimal.One / _KursWwaluty.kurs * _KursWwaluty.przelicznik;
            }
            else
            {
                KursWwaluty.waluta = _KursWwaluty.waluta;
                kurs = (_KursWwaluty.kurs / _KursWwaluty.przelicznik) / ((decimal)Executor.EntryPLN[KursWwaluty.data]);
            }
            KursWwaluty.ToDecimal6(ref kurs, ref _przelicznik);
            KursWwaluty.przelicznik = _przelicznik;
            KursWwaluty.kurs = kurs;
            KursWwaluty.waluta_docelowa = "PLN";
            KursWwaluty.czy_kwartalny = 4;

            Executor.Add(KursWwaluty);
        }

        private void parseToContainer(XDocument _XmlDoc) {
            // Keeps months within the range and currencies on the list, and PLN, which the cross
            // rates need even when it is not listed. PLN rows are sorted first so EntryPLN is
            // filled before other currencies use it.
            foreach (XElement el_wlasc in (from el in _XmlDoc.Root.Element("kursy").Elements("kurs") where DateTime.ParseExact(el.Element("data").Value, "yyyy-MM", null) >= data_od && DateTime.ParseExact(el.Element("data").Value, "yyyy-MM", null) <= data_do && (Waluty.Contains(el.Element("waluta").Value) || el.Element("waluta").Value.Contains("PLN")) select el).OrderByDescending(el=>el.Element("waluta").Value.Contains("PLN")))
            {
                KursWaluty KursWwaluty = new KursWaluty();
                string data = el_wlasc.Element("data").Value;
                KursWwaluty.data = DateTime.ParseExact(data, "yyyy-MM", null);
                KursWwaluty.waluta = el_wlasc.Element("waluta").Value;
                // int.Parse throws on a bad przelicznik, which ends the whole Run with code 0.
                int _przelicznik = int.Parse(el_wlasc.Element("przelicznik").Value);
                decimal _kurs;
                
                // A rate that does not parse under the invariant culture leaves kurs and
                // przelicznik as the new object has them, and the row is still stored.
                if (decimal.TryParse(el_wlasc.Element("kurs").Value, NumberStyles.Any, CultureInfo.InvariantCulture, out _kurs))
                {
                    KursWwaluty.ToDecimal6(ref _kurs, ref _przelicznik);
                    KursWwaluty.przelicznik = _przelicznik;
                    KursWwaluty.kurs = _kurs;
                    
                }

                // The PLN entry is recorded per single unit and kept even when PLN is not on the
                // list, because addPLNRate needs it for every other currency of that month.
                if (KursWwaluty.waluta.Contains("PLN"))
                    Executor.EntryPLN[KursWwaluty.data] = KursWwaluty.kurs / KursWwaluty.przelicznik;
                if (!Waluty.Contains(KursWwaluty.waluta))
                    continue;

                KursWwaluty.waluta_docelowa = "EUR";
                KursWwaluty.czy_kwartalny = 3;
                this.Executor.Add(KursWwaluty);
                // Each kept row adds two entries to the container: the EUR-based row above and its
                // PLN-based counterpart.
                addPLNRate(KursWwaluty);
            }            
        }

        /// <summary>
        /// Returns 1 when every yearly request is handled, or 0 after logging the first exception.
        /// Rows added before a failure stay in the container, and no later year is fetched.
        /// </summary>
        public int Run()
        {
            HTTPRequest Request= new HTTPRequest();
            int success = 1;
            try
            {                
                // With a year count of 2 the step is 0.1, so each request passes 1 / 0.1 = 10
                // multiples and raises ten ticks.
                var watchProgress = (double)FyearCount / 20;
                double incProgress = 0;
                while (FyearCount >= 0)
                {
                    XDocument dataXML = Request.InvokeRequest(RestURL.Replace("{year}", (data_do.Year - FyearCount).ToString()), FUstawienia.Proxy);
                    // A null document, which means the body was not XML, is skipped, and the next
                    // year is still fetched.
                    if (dataXML != null)
                        parseToContainer(dataXML);
                    KursyWalutAPI.ProgressDecision(ref incProgress, ref watchProgress, IncProgressEvent);
                    FyearCount--;
                }
            }
            catch (NullReferenceException e)
            {
                success = 0;
                TError.Dump(e);
            }
            catch (WebException e)
            {
                success = 0;
                TError.Dump(e);
            }
            catch (Exception e)
            {
                success = 0;
                TError.Dump(e);
            }
            return success;
        }

    }
}
