/*
 * Tests the SQLite-backed licence ledger and the status text of a record. Each test class instance
 * gets its own temporary database file, so the tests share no rows. The tests cover id order,
 * persistence across ledger instances, trimmed substring search, exact machine lookup, deletion
 * and the quoting and filtering of CSV export.
 */
using System;
using System.IO;
using Melritia.Infrastructure.Licensing;
using Xunit;

namespace Licensing.Tests;

public class LedgerTests : IDisposable
{
    private readonly string _db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

    /// <summary>
    /// ClearAllPools must run first, because pooled connections can keep the file open and make
    /// File.Delete fail.
    /// </summary>
    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }

    /// <summary>
    /// By default a record has been valid since yesterday and stays valid for 30 more days, so its
    /// status is valid unless fromDays or toDays move that window.
    /// </summary>
    private static LicenseRecord Rec(string serial, string machine, string customer, int fromDays = -1, int toDays = 30) => new()
    {
        Serial = serial, MachineCode = machine, Customer = customer, Kid = "LIC-2026", PeriodText = "一年",
        NotBefore = DateTimeOffset.Now.AddDays(fromDays), ExpireAt = DateTimeOffset.Now.AddDays(toDays),
        IssuedAt = DateTimeOffset.Now, Seats = 2, PayloadHash = "ab",
    };

    [Fact] // J6
    public void AddQueryDelete()
    {
        var ledger = new LicenseLedger(_db);
        var a = ledger.Add(Rec("111111111111111111", "AAAA1111", "甲公司"));
        var b = ledger.Add(Rec("222222222222222222", "BBBB2222", "乙公司"));
        Assert.True(b > a);
        Assert.Equal(2, ledger.Count());
        // A second ledger on the same file sees both rows, so Add writes to disk and not only to
        // memory.
        Assert.Equal(2, new LicenseLedger(_db).Query().Count);
        // Query matches a substring of the serial, the machine code or the customer after trimming
        // the search text, so "2222222" finds only record b.
        Assert.Equal(b, Assert.Single(ledger.Query("2222222")).Id);
        Assert.Equal(a, Assert.Single(ledger.Query("AAAA")).Id);
        var found = Assert.Single(ledger.Query(" 乙公司 "));
        Assert.Equal(("BBBB2222", 2, "LIC-2026", null), (found.MachineCode, found.Seats, found.Kid, found.Remark));
        Assert.Equal(a, Assert.Single(ledger.ByMachine(" AAAA1111 ")).Id);
        // ByMachine compares whole codes only, so the prefix "AAAA" finds nothing, while the
        // trimmed full code does.
        Assert.Empty(ledger.ByMachine("AAAA"));

        ledger.Delete(a);
        Assert.Equal(1, ledger.Count());
        Assert.Empty(ledger.ByMachine("AAAA1111"));
    }

    [Fact]
    public void StatusTextFollowsPeriod()
    {
        Assert.Equal("有效", Rec("1", "M", "C").StatusText);
        Assert.Equal("未生效", Rec("1", "M", "C", fromDays: 1).StatusText);
        Assert.Equal("已过期", Rec("1", "M", "C", fromDays: -30, toDays: -1).StatusText);
    }

    [Fact] // J7
    public void ExportCsvQuotesAndFilters()
    {
        var ledger = new LicenseLedger(_db);
        var r = Rec("333333333333333333", "CCCC3333", "丙 \"总部\"");
        r.Remark = "备注";
        ledger.Add(r);
        ledger.Add(Rec("444444444444444444", "DDDD4444", "丁公司"));

        var csv = ledger.ExportCsv("CCCC");
        // The export starts with a UTF-8 byte order mark so that spreadsheet tools read the
        // Chinese header correctly.
        Assert.StartsWith("\uFEFF之江系列号,机器码,客户,生效,到期,期限,席位,签发时间,状态,备注,文件路径", csv);
        // Text fields are wrapped in quotes and inner quotes are doubled, while Seats is written
        // as a bare number; an empty file path is still written as "".
        Assert.Contains("\"333333333333333333\",\"CCCC3333\",\"丙 \"\"总部\"\"\",", csv);
        Assert.Contains(",\"一年\",2,", csv);
        Assert.Contains("\"有效\",\"备注\",\"\"", csv);
        Assert.DoesNotContain("DDDD4444", csv);
        Assert.Contains("DDDD4444", ledger.ExportCsv());
    }
}
