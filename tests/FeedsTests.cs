/*
 * Tests the currency-rate downloads: the collective API job, the daily NBP download and the
 * monthly ECB export. Pobierz starts PobierzZbiorczo for 5–9 January 2024 and blocks until the
 * stop-code callback fires, so other test classes use it to run a whole job synchronously. The
 * remaining tests run PobierzKursDzienny or PobierzKursMiesieczny into a fresh KontenerWalut. They
 * check the dates, source table numbers and cross rates that Run leaves there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Data;
using Xunit;

// Against the rate feeds stand-in (stubs/with-stubs).
public class FeedsTests
{
    /// <summary>
    /// The callback can fire after PobierzZbiorczo returns, so the code is taken from the callback
    /// once the event is set. If that takes more than 90 seconds the test fails with "no stop
    /// code".
    /// </summary>
    public static int Pobierz(KursyWalutAPI api, bool xml)
    {
        int code = -1;
        var koniec = new ManualResetEvent(false);
        api.PobierzZbiorczo(new DateTime(2024, 1, 5), new DateTime(2024, 1, 9), c => { code = c; koniec.Set(); }, null, xml);
        Assert.True(koniec.WaitOne(TimeSpan.FromSeconds(90)), "no stop code");
        return code;
    }

    [Fact]
    public void WindowJobExportsDailyAndMonthlyRatesToXml()
    {
        // The exports are written next to the assembly that holds KontenerWalut. Old files are
        // deleted so the loads below read only this run's output.
        string folder = Path.GetDirectoryName(typeof(KontenerWalut).Assembly.Location);
        string dzienne = Path.Combine(folder, "kurs_dzien_nbp.xml"), miesieczne = Path.Combine(folder, "kurs_miesiac_ecb.xml");
        File.Delete(dzienne);
        File.Delete(miesieczne);

        // Stop code 1 marks a successful job here, as in the other tests.
        Assert.Equal(1, Pobierz(new KursyWalutAPI(), true));

        var dni = XDocument.Load(dzienne).Descendants("TSysKursWaluty").ToList();
        // KZT gets a row for every day from 5 to 9 January, including the weekend of the 6th and
        // 7th.
        Assert.Equal(new[] { "2024-01-05", "2024-01-06", "2024-01-07", "2024-01-08", "2024-01-09" },
            dni.Where(k => (string)k.Element("waluta") == "KZT").Select(k => (string)k.Element("data")).OrderBy(d => d));
        Assert.All(dni.Where(k => (string)k.Element("waluta") == "KZT"), k => Assert.Equal("001/B/NBP/2024", (string)k.Element("tabela")));
        Assert.Equal(5, dni.Count(k => (string)k.Element("waluta") == "USD"));
        // Monthly rows are keyed as source>target, and both directions between PLN and EUR must
        // appear, plus USD's cross rate to PLN.
        var miesiace = XDocument.Load(miesieczne).Descendants("TSysKursWaluty").Select(k => (string)k.Element("waluta") + ">" + (string)k.Element("waluta_docelowa")).ToList();
        Assert.Contains("PLN>EUR", miesiace);
        Assert.Contains("EUR>PLN", miesiace);
        Assert.Contains("USD>PLN", miesiace);
    }

    /// <summary>
    /// Uses the same currencies for both feeds, but ToList gives each feed its own list.
    /// </summary>
    static Ustawienia Ustawienia(DateTime od, DateTime @do, params string[] waluty)
    {
        return new Ustawienia { data_od = od, data_do = @do, walutyNBP = waluty.ToList(), walutyECB = waluty.ToList() };
    }

    [Fact]
    public void DailyStartStepsBackToAPublishedDayOfEachTable()
    {
        var kursy = new KontenerWalut();
        // The range starts on Saturday 6 January 2024.
        Assert.Equal(1, new PobierzKursDzienny(kursy, Ustawienia(new DateTime(2024, 1, 6), new DateTime(2024, 1, 9), "USD", "KZT")).Run());

        var usd = kursy.Where(k => k.waluta == "USD").OrderBy(k => k.data).ToList();
        Assert.Equal(new[] { 6, 7, 8, 9 }, usd.Select(k => k.data.Day));
        // The weekend days 6 and 7 carry Friday's table 005/A, and the 8th and 9th carry 006/A and
        // 007/A.
        Assert.Equal(new[] { "005/A/NBP/2024", "005/A/NBP/2024", "006/A/NBP/2024", "007/A/NBP/2024" }, usd.Select(k => k.tabela_zrodlowa));
        // KZT's 4 rows all come from table 001/B, so its start also steps back to an earlier
        // published table.
        Assert.Equal(4, kursy.Count(k => k.waluta == "KZT" && k.tabela_zrodlowa == "001/B/NBP/2024"));
    }

    [Fact]
    public void DailyRunIgnoresAChunkWithNoTableButFailsOnOtherErrors()
    {
        // The second three-month chunk is the last day alone, a Thursday: table A has its own
        // table, table B none (404).
        var kursy = new KontenerWalut();
        Assert.Equal(1, new PobierzKursDzienny(kursy, Ustawienia(new DateTime(2024, 1, 3), new DateTime(2024, 4, 4), "USD", "KZT")).Run());
        // Run still returns 1 and the range end 4 April is present, so the 404 for table B does
        // not fail the run.
        Assert.Equal(new DateTime(2024, 4, 4), kursy.Max(k => k.data));
        // USD on 4 April comes from that Thursday's own table 069/A.
        Assert.Equal("069/A/NBP/2024", kursy.Single(k => k.waluta == "USD" && k.data == new DateTime(2024, 4, 4)).tabela_zrodlowa);

        var bezProxy = Ustawienia(new DateTime(2024, 1, 3), new DateTime(2024, 1, 5), "USD");
        bezProxy.Proxy = new Proxy("127.0.0.1", 1);
        Assert.Equal(0, new PobierzKursDzienny(new KontenerWalut(), bezProxy).Run());
    }

    [Fact]
    public void MonthlyRatesGiveEurRowsAndCrossRatesToPln()
    {
        var kursy = new KontenerWalut();
        Assert.Equal(1, new PobierzKursMiesieczny(kursy, Ustawienia(new DateTime(2023, 12, 10), new DateTime(2024, 1, 20), "PLN", "USD")).Run());

        // 10 December to 20 January covers two months, and each month has 4 rows: PLN>EUR and
        // USD>EUR with code 3, and EUR>PLN and USD>PLN with code 4.
        Assert.Equal(8, kursy.Count);
        foreach (var miesiac in new[] { new DateTime(2023, 12, 1), new DateTime(2024, 1, 1) })
        {
            var rows = kursy.Where(k => k.data == miesiac).ToDictionary(k => k.waluta + ">" + k.waluta_docelowa + k.czy_kwartalny);
            decimal pln = rows["PLN>EUR3"].kurs, usd = rows["USD>EUR3"].kurs;
            // Cross rates are truncated, not rounded, to 6 places. EUR>PLN is 1 divided by the
            // PLN>EUR rate, and USD>PLN is the USD>EUR rate divided by it. For example, 1 / 0.23 =
            // 4.3478260… gives 4.347826.
            Assert.Equal(Math.Truncate(1 / pln * 1000000) / 1000000, rows["EUR>PLN4"].kurs);
            Assert.Equal(Math.Truncate(usd / pln * 1000000) / 1000000, rows["USD>PLN4"].kurs);
        }

        // Without PLN on the list its rate still gives the cross rates, and no PLN rows are kept.
        var bezPln = new KontenerWalut();
        Assert.Equal(1, new PobierzKursMiesieczny(bezPln, Ustawienia(new DateTime(2024, 1, 1), new DateTime(2024, 1, 1), "USD")).Run());
        Assert.Equal(new[] { "USD>EUR3", "USD>PLN4" }, bezPln.Select(k => k.waluta + ">" + k.waluta_docelowa + k.czy_kwartalny).OrderBy(k => k));
    }
}
