using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Data;
using Xunit;
using Engine = DBEngine.DBEngine;

// Against the SQL Server stand-in (stubs/with-stubs), with its default login kursy / Kursy2024.
public class DatabaseTests
{
    /// <summary>
    /// Deletes the procedure's CSV first, so only this run's rows are counted. Returns the lines
    /// after the header, or an empty array when no file was written, and passes out the stop code.
    /// </summary>
    static string[] Zapisz(string procedura, string haslo, out int code)
    {
        string plik = Path.Combine(Environment.GetEnvironmentVariable("SQL_STUB_DATA"), procedura + ".csv");
        File.Delete(plik);
        var init = XDocument.Parse("<init><TSqlConnData><user>kursy</user><pass>" + haslo + "</pass><instance>127.0.0.1,1433</instance><dbdir>Kursy</dbdir><proc>" + procedura + "</proc></TSqlConnData>"
            + "<id_u>7</id_u><walutyNBP><waluta>USD</waluta><waluta>KZT</waluta></walutyNBP><walutyECB><waluta>PLN</waluta><waluta>USD</waluta></walutyECB>"
            + "<zakres><data_od>2024-01-03</data_od><data_do>2024-01-10</data_do></zakres></init>");
        // Pobierz asks for 5–9 January, but the rows below are checked against the 3–10 January
        // range of the init file.
        code = FeedsTests.Pobierz(new KursyWalutAPI(init, true), false);
        return File.Exists(plik) ? File.ReadAllLines(plik).Skip(1).ToArray() : new string[0];
    }

    [Fact]
    public void SilentJobSavesEveryRowOfTheInitFileRangeThroughTheProcedure()
    {
        int code;
        var rows = Zapisz("ZapiszKursTest", "3ACE3DCF3784358633", out code);
        Assert.Equal(1, code);
        // There are 8 days from 3 to 10 January for each of the two NBP currencies, which makes 16
        // rows, plus 4 January rows for the ECB list.
        Assert.Equal(8 * 2 + 4, rows.Length);
        // Every row ends with the id_u value 7 from the init file.
        Assert.All(rows, r => Assert.EndsWith(",7", r));
        Assert.Equal(8, rows.Count(r => r.Contains(",KZT,") && r.EndsWith("/B/NBP/2024,NULL,7")));
        // Substring(2, 10) takes the date after a one-character first field and its comma, so the
        // latest date must be the range end.
        Assert.Equal("2024-01-10", rows.Max(r => r.Substring(2, 10)));
        // January's ECB rows start with 0 and the month's first day, and their seventh field holds
        // 3 twice and 4 twice.
        Assert.Equal(new[] { "3", "4", "3", "4" }, rows.Where(r => r.StartsWith("0,2024-01-01")).Select(r => r.Split(',')[6]));
    }

    [Fact]
    public void WrongPasswordEndsWithSaveFailureAndNoRows()
    {
        int code;
        var rows = Zapisz("ZapiszKursZleHaslo", "3ACE3DCF3784358634", out code);
        // Only the pass value differs from the test above, yet the run must stop with code 2 and
        // the procedure must write no rows.
        Assert.Equal(2, code);
        Assert.Empty(rows);
    }

    [Fact]
    public void EachThreadKeepsItsPooledConnectionUntilItFreesIt()
    {
        var engine = new Engine(typeof(SqlConnection), new DBEngine.TSqlConnData("kursy", "Kursy2024", "127.0.0.1,1433", "Kursy", "p").getConnectionString());
        // This first connection is taken on the test thread and must never be handed to any
        // worker.
        IDbConnection master = engine.Get_cnt();
        Assert.Equal(ConnectionState.Open, master.State);

        // The blocking check below expects n held connections to fill every slot.
        int n = Environment.ProcessorCount;
        var held = new IDbConnection[n];
        var kept = new bool[n];
        var taken = new CountdownEvent(n);
        var free = new ManualResetEvent(false);
        var threads = Enumerable.Range(0, n).Select(i => new Thread(() =>
        {
            held[i] = engine.Get_cnt();
            // A second Get_cnt on the same thread must return the connection that thread already
            // holds.
            kept[i] = held[i] == engine.Get_cnt();
            taken.Signal();
            // Workers keep their connections until free is set, so all slots stay taken while the
            // waiting thread asks.
            free.WaitOne();
            // Only worker 0 frees its connection, so that is the only one the waiting thread can
            // get.
            if (i == 0) engine.FreeConnection();
        })).ToList();
        threads.ForEach(t => t.Start());
        Assert.True(taken.Wait(TimeSpan.FromSeconds(30)));

        IDbConnection next = null;
        var waiting = new Thread(() => next = engine.Get_cnt());
        waiting.Start();
        // A false result from Join(300) shows the extra request is still blocked after 300 ms.
        Assert.False(waiting.Join(300), "a thread got a connection while every slot was taken");
        free.Set();
        Assert.True(waiting.Join(5000));

        Assert.All(kept, Assert.True);
        Assert.Equal(n, held.Distinct().Count());
        Assert.DoesNotContain(master, held);
        Assert.All(held, c => Assert.Equal(ConnectionState.Open, c.State));
        // Assert.Same shows that the freed connection object itself is handed on.
        Assert.Same(held[0], next);
    }
}
