/*
 * Downloads NBP mid exchange rates for tables A and B over a date range and fills a shared
 * KontenerWalut with daily records quoted against PLN. The constructor reads the range and
 * currency filter from Ustawienia. Run first moves the start back to a day that returns a table,
 * then downloads the range in chunks of about three months per table. It parses every collected
 * XML document, fills missing days and finally trims to the originally requested range. Run
 * returns 1 on success, and 0 when an exception escapes or a chunk fails with anything other than
 * HTTP 404.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Data;
using System.Globalization;

namespace Data
{
    class PobierzKursDzienny : IPobieranie
    {
        private  Ustawienia FUstawienia;

        private IncProgress IncProgressEvent;

        /// <summary>
        /// Table codes substituted into {table}; DetermineStartDate and Run both iterate them in
        /// this order.
        /// </summary>
        public List<string> tabelaNBP { get; set; }

        public KontenerWalut Executor { get; set; }

        public DateTime data_od { get; set; }

        public DateTime data_do { get; set; }

        private string RestURL = "http://api.nbp.pl/api/exchangerates/tables/{table}/{startDate}/{endDate}/";

        /// <summary>
        /// Currency codes kept by parseToContainer; the whole list is replaced by a non-empty
        /// walutyNBP from the settings.
        /// </summary>
        private List<string> Waluty = new List<string>() { "ALL", "AOA", "BAM", "BGN", "BYN", "CHF", "CZK", "DKK", "EUR",
          "GBP", "GEL", "HRK", "HUF", "INR", "KGS", "KZT", "LTL", "MDL", "MKD", "NOK", "PLN", "RON", "RSD",
          "RUB", "SEK", "TRY", "UAH", "USD" };


        public PobierzKursDzienny(KontenerWalut _KontenerWalut, Ustawienia _ust, IncProgress _progress = null)
        {
            tabelaNBP = new List<string>() { "A", "B" };
            if (_ust == null)
            {
                throw new Exception("Brak ustawień.");
            }
            IncProgressEvent = _progress;
            FUstawienia = _ust;

            if (FUstawienia.walutyNBP != null && FUstawienia.walutyNBP.Any())
            {
                Waluty = FUstawienia.walutyNBP;
            }
            
            data_od = FUstawienia.data_od;
            data_do = FUstawienia.data_do;

            // A reversed range is swapped rather than rejected, so data_od is never later than
            // data_do.
            if (FUstawienia.data_od > FUstawienia.data_do)
            {
                data_od = FUstawienia.data_do;
                data_do = FUstawienia.data_od;
            }
            
            Executor = _KontenerWalut;
        }

      
        private void parseToContainer(XDocument _XmlDoc)
        {
            IEnumerable<XElement> ratesTable = _XmlDoc.Descendants("ExchangeRatesTable");

            foreach (XElement rt in ratesTable)
            {
                string data = rt.Element("EffectiveDate").Value;
                string tabela = rt.Element("No").Value;
                // Rates whose Code is not in Waluty are skipped; a missing element throws
                // NullReferenceException, which Run catches.
                IEnumerable<XElement> filteredRates = rt.Element("Rates").Elements("Rate").Where(p => Waluty.Contains(p.Element("Code").Value));

                foreach (XElement r in filteredRates)
                {
                    KursWaluty newEntry = new KursWaluty();
                    newEntry.data = DateTime.ParseExact(data, "yyyy-MM-dd", null);
                    int przel = 1;
                    decimal Kurs;
                    // If Mid does not parse, kurs and przelicznik keep their defaults of zero, yet
                    // the record is still added.
                    if (decimal.TryParse(r.Element("Mid").Value, NumberStyles.Any, CultureInfo.InvariantCulture, out Kurs))
                    {
                        newEntry.ToDecimal6(ref Kurs, ref przel);
                        newEntry.przelicznik = przel;
                        newEntry.kurs = Kurs;
                    }
                    newEntry.waluta = r.Element("Code").Value;
                    newEntry.waluta_docelowa = "PLN";
                    newEntry.tabela_zrodlowa = tabela;

                    Executor.Add(newEntry);
                }
            }
        }

        /// <summary>
        /// Sends one-day queries per table, stepping the date back a day after each WebException or
        /// null reply, and rethrows after ten failures for a table. The moved date carries over to
        /// the next table, so the result is the date the last table accepted.
        /// </summary>
        private DateTime DetermineStartDate(DateTime _data, HTTPRequest _HTTPRequest)
        {
            DateTime _data_start = _data;
            StringBuilder InterRestURL = new StringBuilder();
            foreach (string s in tabelaNBP)
            {
                bool success = false;
                int tries = 10;
                do
                {
                    InterRestURL.Length = 0;
                    InterRestURL = InterRestURL.Append(RestURL);
                    InterRestURL = InterRestURL.Replace("{startDate}", _data_start.ToString("yyyy-MM-dd"));
                    InterRestURL = InterRestURL.Replace("{endDate}", _data_start.ToString("yyyy-MM-dd"));
                    try
                    {
                        // The proxy argument is null here, unlike the chunk requests in Run.
                        XDocument xmlDoc = _HTTPRequest.InvokeRequest(InterRestURL.Replace("{table}", s).ToString(), null);
                        if (xmlDoc != null)
                        {
                            success = true;
                        }
                        else
                        {
                            throw new System.Net.WebException();
                        }
                    }
                    catch (System.Net.WebException ex)
                    {
                        _data_start = _data_start.AddDays(-1);
                        tries--;
                        if (tries == 0)
                        {
                            throw ex;
                        }
                    }
                } while (!success);
            }
            return _data_start;
        }

        public int Run()
        {
            HTTPRequest HTTPRequest = new HTTPRequest();

            int success = 1;

            List<XDocument> XdocList = new List<XDocument>();

            try
            {           
                DateTime _data_od = data_od;

                // Example: a Sunday start whose Sunday and Saturday queries fail moves back to
                // Friday, so Friday's rate can be copied onto the weekend; _data_od keeps the
                // requested start for the final trim.
                data_od = DetermineStartDate(data_od, HTTPRequest);

                double TotalCtr = (data_do - data_od).TotalDays / 20 * tabelaNBP.Count();
                double CurrCtr = 0;

                #region Pobierz zaraz z biegu

                foreach (string tabela in tabelaNBP)
                {
                    DateTime output_date = data_od;
                    // Example: a start S and an end seven months later give the chunks S to S+3
                    // months, the next day to three months after that, and then the remainder
                    // clipped to data_do.
                    DateTime interdate = output_date.AddMonths(3);
                    StringBuilder InterRestURL = new StringBuilder();
                    do
                    {
                        if (interdate > data_do) interdate = data_do;
                        InterRestURL.Length = 0;
                        InterRestURL = InterRestURL.Append(RestURL);
                        InterRestURL = InterRestURL.Replace("{startDate}", output_date.ToString("yyyy-MM-dd"));
                        InterRestURL = InterRestURL.Replace("{endDate}", interdate.ToString("yyyy-MM-dd"));
                        try
                        {
                            XDocument InterDoc = HTTPRequest.InvokeRequest(InterRestURL.Replace("{table}", tabela).ToString(), FUstawienia.Proxy);
                            if (InterDoc != null) XdocList.Add(InterDoc);
                        }
                        catch (System.Net.WebException wex)
                        {                            
                            System.Net.HttpWebResponse response = wex.Response as System.Net.HttpWebResponse;


                            // A 404 still counts as success; any other failure sets the result to
                            // 0, but the remaining chunks are still fetched and parsed.
                            if (response == null || response.StatusCode != System.Net.HttpStatusCode.NotFound)
                            {
                                success = 0;
                            }
                            TError.Dump(wex);
                        }
                        // ProgressDecision is called once per day spanned by the chunk, sharing
                        // CurrCtr and TotalCtr by reference across both tables.
                        int interdays = (int)interdate.Subtract(output_date).TotalDays;
                        for (; interdays > 0; interdays--)
                        {
                            KursyWalutAPI.ProgressDecision(ref CurrCtr, ref TotalCtr, IncProgressEvent);
                        }
                        output_date = interdate.AddDays(1);
                        interdate = output_date.AddMonths(3);
                    }
                    while (output_date <= data_do);
                }

                #endregion

                // Parsing waits until every download finishes, so records from chunks that did
                // download still reach Executor when a non-404 failure makes Run return 0.
                foreach (XDocument _xdoc in XdocList)
                {
                    parseToContainer(_xdoc);
                }

                // Filling runs up to data_do before trimming, which drops the earlier day found by
                // DetermineStartDate but keeps its copies on the requested days.
                Executor.UzupelnijOBrakujaceWgDni(data_do);
                Executor.UsunSpozaZakresu(_data_od, data_do);

            }
            catch (NullReferenceException _nex)
            {
                success = 0;
                TError.Dump(_nex);
            }
            catch (Exception _ex)
            {
                success = 0;
                TError.Dump(_ex);
            }

            return success;
        }
    }
}
