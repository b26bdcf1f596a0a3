/*
 * Checks data-layer rules one by one, each test building its own inputs. These cover filling and
 * trimming rate dates in KontenerWalut, truncation and scaling in KursWaluty.ToDecimal6, and the
 * ticks from KursyWalutAPI.ProgressDecision. They also cover reading Ustawienia from an init
 * document, including its fallbacks and errors, and which Translate texts an init file replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Data;
using PobieranieForm;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Builds a January 2024 rate for the given day, with przelicznik 1.
    /// </summary>
    static KursWaluty Kurs(string waluta, int dzien, decimal kurs)
    {
        return new KursWaluty { waluta = waluta, data = new DateTime(2024, 1, dzien), kurs = kurs, przelicznik = 1 };
    }

    [Fact]
    public void GapsAreFilledPerCurrencyUpToTheEndAndTrimmedToAnInclusiveRange()
    {
        var kursy = new KontenerWalut { Kurs("USD", 8, 4.1m), Kurs("USD", 5, 4.0m), Kurs("KZT", 3, 0.87m) };

        // Each currency's last known rate is copied forward day by day up to 9 January, and
        // nothing is added before a currency's first date. USD gets 4.0 for the 5th to 7th and 4.1
        // for the 8th and 9th, and KZT gets 0.87 for the 3rd to 9th, which is 7 days.
        kursy.UzupelnijOBrakujaceWgDni(new DateTime(2024, 1, 9));
        Assert.Equal(new[] { 4.0m, 4.0m, 4.0m, 4.1m, 4.1m }, kursy.Where(k => k.waluta == "USD").OrderBy(k => k.data).Select(k => k.kurs));
        Assert.Equal(Enumerable.Range(3, 7), kursy.Where(k => k.waluta == "KZT").OrderBy(k => k.data).Select(k => k.data.Day));
        Assert.All(kursy.Where(k => k.waluta == "KZT"), k => Assert.Equal(0.87m, k.kurs));

        // Both ends are kept, so 9 January and KZT's 3rd are dropped.
        kursy.UsunSpozaZakresu(new DateTime(2024, 1, 4), new DateTime(2024, 1, 8));
        Assert.Equal(new[] { 5, 6, 7, 8 }, kursy.Where(k => k.waluta == "USD").Select(k => k.data.Day).OrderBy(d => d));
        Assert.Equal(new[] { 4, 5, 6, 7, 8 }, kursy.Where(k => k.waluta == "KZT").Select(k => k.data.Day).OrderBy(d => d));
    }

    [Fact]
    public void ToDecimal6ScalesRatesBelowOneTenthAndTruncatesToSixPlaces()
    {
        // 0.00123456789 is below 0.1, so it is scaled by 100 to 0.123456789 and przelicznik
        // becomes 100. Both values are then truncated to 6 places, so 0.123456789 gives 0.123456,
        // not 0.123457.
        decimal maly = 0.00123456789m, duzy = 4.1234567m;
        int przelicznikMaly = 1, przelicznikDuzy = 1;
        new KursWaluty().ToDecimal6(ref maly, ref przelicznikMaly);
        new KursWaluty().ToDecimal6(ref duzy, ref przelicznikDuzy);
        Assert.Equal((0.123456m, 100), (maly, przelicznikMaly));
        Assert.Equal((4.123456m, 1), (duzy, przelicznikDuzy));
    }

    [Fact]
    public void ProgressDecisionFiresOneTickPerWholeWatchAndKeepsTheRest()
    {
        int ticks = 0;
        double trigger = 0, half = 0.5, five = 5;
        // A watch of 0.5 fires 2 ticks in a single call and leaves trigger at 0.
        KursyWalutAPI.ProgressDecision(ref trigger, ref half, () => ticks++);
        Assert.Equal((2, 0.0), (ticks, trigger));

        ticks = 0;
        var calls = new List<int>();
        for (int i = 0; i < 6; i++)
        {
            // With a watch of 5 the first tick comes only on the sixth call, and trigger ends at
            // 1.0.
            KursyWalutAPI.ProgressDecision(ref trigger, ref five, () => ticks++);
            calls.Add(ticks);
        }
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 1 }, calls);
        Assert.Equal(1.0, trigger);

        // A null callback leaves trigger unchanged.
        KursyWalutAPI.ProgressDecision(ref trigger, ref five, null);
        Assert.Equal(1.0, trigger);
    }

    /// <summary>
    /// A complete TSqlConnData block, the only part of an init document that the settings require.
    /// </summary>
    const string Polaczenie = "<TSqlConnData><user>kursy</user><pass>3ACE3DCF3784358633</pass><instance>127.0.0.1,1433</instance><dbdir>Kursy</dbdir><proc>ZapiszKurs</proc></TSqlConnData>";

    [Fact]
    public void SettingsAreReadFromTheInitFileWithFallbacksForMissingElements()
    {
        var pelne = new Ustawienia(XDocument.Parse("<init>" + Polaczenie + "<id_u>7</id_u><walutyNBP><waluta>USD</waluta><waluta>KZT</waluta></walutyNBP>"
            + "<zakres><data_od>2024-01-03</data_od><data_do>2024-01-10</data_do></zakres><proxy><adres>127.0.0.1</adres><port>3128</port></proxy></init>"));
        Assert.Equal("Kursy2024", pelne.DBConn.mainSqlConnData.pass);
        Assert.Equal("ZapiszKurs", pelne.DBConn.mainSqlConnData.proc);
        Assert.Equal(7, pelne.id_u);
        Assert.Equal(new[] { "USD", "KZT" }, pelne.walutyNBP);
        // walutyECB stays null when its element is absent, even though walutyNBP is read.
        Assert.Null(pelne.walutyECB);
        Assert.Equal((new DateTime(2024, 1, 3), new DateTime(2024, 1, 10)), (pelne.data_od, pelne.data_do));
        Assert.Equal(("127.0.0.1", 3128), (pelne.Proxy.Adres, pelne.Proxy.Port));
        // The copy constructor shares the connection data object instead of building a new one.
        Assert.Same(pelne.DBConn.mainSqlConnData, new Ustawienia(pelne).DBConn.mainSqlConnData);

        // With only the connection block, id_u falls back to 0, the lists and proxy stay null, and
        // data_od falls back to today.
        var minimalne = new Ustawienia(XDocument.Parse("<x>" + Polaczenie + "</x>"));
        Assert.Equal(0, minimalne.id_u);
        Assert.Null(minimalne.walutyNBP);
        Assert.Null(minimalne.Proxy);
        Assert.Equal(DateTime.Today, minimalne.data_od.Date);

        // A missing TSqlConnData and a block with only a user give the same plain Exception, and a
        // null init document gives its own message.
        Assert.Equal("Błąd inicjalizacji ustawień bazy danych.", Assert.Throws<Exception>(() => new Ustawienia(XDocument.Parse("<init><id_u>7</id_u></init>"))).Message);
        Assert.Equal("Błąd inicjalizacji ustawień bazy danych.", Assert.Throws<Exception>(() => new Ustawienia(XDocument.Parse("<init><TSqlConnData><user>kursy</user></TSqlConnData></init>"))).Message);
        Assert.Equal("Brak pliku inicjalizacyjnego.", Assert.Throws<Exception>(() => new KursyWalutAPI(null)).Message);
    }

    [Fact]
    public void TranslationKeepsTheDefaultsFromTheFirstMissingText()
    {
        var t = new Translate();
        // T3 is absent, so T3 and every later text keep their defaults, T4 included, even though
        // T4 is given.
        t.SetTranslation(XDocument.Parse("<init><tlumaczenia><T1>Start too late</T1><T2>End too late</T2><T4>Download failed</T4></tlumaczenia></init>"));
        Assert.Equal(("Start too late", "End too late"), (t.T1, t.T2));
        Assert.Equal(new Translate().T3, t.T3);
        Assert.Equal(new Translate().T4, t.T4);

        var bez = new Translate();
        // Without a tlumaczenia element, T1 keeps its default.
        bez.SetTranslation(XDocument.Parse("<init><id_u>1</id_u></init>"));
        Assert.Equal(new Translate().T1, bez.T1);
    }
}
