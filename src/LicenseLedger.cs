/*
 * Keeps a local SQLite record of issued licenses in one table and maps rows to and from
 * LicenseRecord. Each public method opens its own connection for that single call, so an instance
 * holds only the database path. The constructor creates the table and indexes before any other
 * call. Timestamps are stored as whole Unix seconds and come back with a zero offset, and the text
 * properties of LicenseRecord turn them into local time for display. Query serves both searches
 * and ExportCsv, which renders the same rows as a BOM-prefixed CSV string.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Melritia.Infrastructure.Licensing;

/// <summary>授权台账 1 行（对应 license.db.licenses 表）。</summary>
public sealed class LicenseRecord
{
    /// <summary>
    /// Row id assigned by SQLite on insert; Add does not read it and returns the new value instead.
    /// </summary>
    public long Id { get; set; }
    /// <summary>之江系列号（18 位）。</summary>
    public string Serial { get; set; } = "";
    /// <summary>签发时绑定的机器码。</summary>
    public string MachineCode { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Kid { get; set; } = "";
    /// <summary>
    /// NotBefore and ExpireAt bound the validity window: the start is inclusive and the end
    /// exclusive, the same rule LicenseVerifier applies.
    /// </summary>
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset ExpireAt { get; set; }
    public string PeriodText { get; set; } = "";
    public DateTimeOffset IssuedAt { get; set; }
    public int Seats { get; set; }
    public string? Remark { get; set; }
    /// <summary>授权文件落盘路径；本地台账允许为 null。</summary>
    public string? FilePath { get; set; }
    public string PayloadHash { get; set; } = "";
    /// <summary>
    /// Add fills the column from the clock at insert time, so a value the caller assigns here is
    /// never written.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>到期时间（仅日期）。</summary>
    public string ExpireText => ExpireAt.LocalDateTime.ToString("yyyy-MM-dd");
    /// <summary>
    /// Formatting goes through LocalDateTime, so a row read back with a zero offset still shows the
    /// local date; near midnight that can differ from the UTC day.
    /// </summary>
    public string NotBeforeText => NotBefore.LocalDateTime.ToString("yyyy-MM-dd");
    public string IssuedText => IssuedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>展示用状态文案。</summary>
    public string StatusText
    {
        get
        {
            // Evaluated on every read against the current clock, so the same record changes text
            // over time and a CSV export reflects the moment it was made.
            var now = DateTimeOffset.Now;
            if (now < NotBefore) return "未生效";
            if (now >= ExpireAt) return "已过期";
            return "有效";
        }
    }
}

/// <summary>Sqlite 台账库（license.db）操作。同 bin 目录下另一个 .db 不冲突（Sqlite 支持同进程多库，不同文件名锁互不干扰）。</summary>
public sealed class LicenseLedger
{
    public string DbPath { get; }

    /// <summary>默认路径 {exeDir}/license.db。</summary>
    public static string DefaultPath => AppPaths.Under(AppContext.BaseDirectory, "license.db");

    /// <summary>
    /// Idempotent because of IF NOT EXISTS, so running it on an existing database leaves its data
    /// untouched; remark and file_path are the only nullable columns.
    /// </summary>
    public void EnsureCreated()
    {
        using var cn = Sqlite.Open(DbPath);
        Sqlite.Exec(cn, @"CREATE TABLE IF NOT EXISTS licenses(
id INTEGER PRIMARY KEY AUTOINCREMENT,
serial TEXT NOT NULL,
machine_code TEXT NOT NULL,
customer TEXT NOT NULL,
kid TEXT NOT NULL,
not_before INTEGER NOT NULL,
expire_at INTEGER NOT NULL,
period_text TEXT NOT NULL,
issued_at INTEGER NOT NULL,
seats INTEGER NOT NULL DEFAULT 1,
remark TEXT,
file_path TEXT,
payload_hash TEXT NOT NULL,
created_at INTEGER NOT NULL
);");
        // The machine_code index backs the equality lookup in ByMachine.
        Sqlite.Exec(cn, "CREATE INDEX IF NOT EXISTS ix_licenses_machine ON licenses(machine_code);");
        Sqlite.Exec(cn, "CREATE INDEX IF NOT EXISTS ix_licenses_serial ON licenses(serial);");
    }

    public LicenseLedger(string? dbPath = null)
    {
        // A null path falls back to license.db in the application base directory.
        DbPath = dbPath ?? DefaultPath;
        EnsureCreated();
    }

    /// <summary>写入一条授权记录，返回自增 id。</summary>
    public long Add(LicenseRecord r)
    {
        using var cn = Sqlite.Open(DbPath);
        using var cmd = cn.CreateCommand();
        // The INSERT and the SELECT run as one command on the same connection, so
        // last_insert_rowid returns the id of this very insert.
        cmd.CommandText = @"INSERT INTO licenses
(serial, machine_code, customer, kid, not_before, expire_at, period_text, issued_at, seats, remark, file_path, payload_hash, created_at)
VALUES ($s, $m, $c, $k, $nb, $ea, $pt, $ia, $se, $rm, $fp, $ph, $ca);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$s", r.Serial);
        cmd.Parameters.AddWithValue("$m", r.MachineCode);
        cmd.Parameters.AddWithValue("$c", r.Customer);
        cmd.Parameters.AddWithValue("$k", r.Kid);
        // Converting to Unix seconds drops any sub-second part of the times.
        cmd.Parameters.AddWithValue("$nb", r.NotBefore.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("$ea", r.ExpireAt.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("$pt", r.PeriodText);
        cmd.Parameters.AddWithValue("$ia", r.IssuedAt.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("$se", r.Seats);
        // Null Remark and FilePath are sent as DBNull.Value so the columns hold SQL NULL, which
        // Map turns back into null.
        cmd.Parameters.AddWithValue("$rm", (object?)r.Remark ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fp", (object?)r.FilePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ph", r.PayloadHash);
        cmd.Parameters.AddWithValue("$ca", DateTimeOffset.Now.ToUnixTimeSeconds());
        // ExecuteScalar yields the rowid from the trailing SELECT; the 0 fallback covers a null
        // result.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>按关键字（序列号/机器码/客户）模糊搜索；null/空=全部；limit 默认 1000。</summary>
    public List<LicenseRecord> Query(string? keyword = null, int limit = 1000)
    {
        using var cn = Sqlite.Open(DbPath);
        using var cmd = cn.CreateCommand();
        // A null, empty or whitespace keyword lists the newest rows up to limit; otherwise the
        // trimmed keyword is matched as a substring of serial, machine code or customer.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            cmd.CommandText = @"SELECT id, serial, machine_code, customer, kid, not_before, expire_at, period_text,
issued_at, seats, remark, file_path, payload_hash, created_at FROM licenses ORDER BY id DESC LIMIT $n;";
            cmd.Parameters.AddWithValue("$n", limit);
        }
        else
        {
            cmd.CommandText = @"SELECT id, serial, machine_code, customer, kid, not_before, expire_at, period_text,
issued_at, seats, remark, file_path, payload_hash, created_at FROM licenses
WHERE serial LIKE $kw OR machine_code LIKE $kw OR customer LIKE $kw
ORDER BY id DESC LIMIT $n;";
            // Example: keyword " abc " becomes the pattern %abc% and matches a row when any of the
            // three columns contains abc; SQLite LIKE ignores ASCII case by default.
            cmd.Parameters.AddWithValue("$kw", "%" + keyword.Trim() + "%");
            cmd.Parameters.AddWithValue("$n", limit);
        }
        using var rd = cmd.ExecuteReader();
        var list = new List<LicenseRecord>();
        while (rd.Read()) list.Add(Map(rd));
        return list;
    }

    /// <summary>
    /// Exact match on the stored machine code after trimming only; unlike MachineCode.Normalize it
    /// changes no case and strips no prefix, so callers must pass the stored form. Newest rows come
    /// first.
    /// </summary>
    public List<LicenseRecord> ByMachine(string machineCode)
    {
        using var cn = Sqlite.Open(DbPath);
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT id, serial, machine_code, customer, kid, not_before, expire_at, period_text,
issued_at, seats, remark, file_path, payload_hash, created_at FROM licenses
WHERE machine_code = $m ORDER BY id DESC;";
        cmd.Parameters.AddWithValue("$m", machineCode.Trim());
        using var rd = cmd.ExecuteReader();
        var list = new List<LicenseRecord>();
        while (rd.Read()) list.Add(Map(rd));
        return list;
    }

    public int Count()
    {
        using var cn = Sqlite.Open(DbPath);
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM licenses;";
        // COUNT(*) comes back as a 64-bit integer and is narrowed to int here.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// An id that doesn't exist affects no rows and raises no error.
    /// </summary>
    public void Delete(long id)
    {
        using var cn = Sqlite.Open(DbPath);
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM licenses WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>CSV 导出（搜索后的集合，UTF-8 带 BOM）。</summary>
    public string ExportCsv(string? keyword = null)
    {
        // Reuses Query with a fixed limit of 99999, so the export holds the same filtered,
        // newest-first set a search would show.
        var rows = Query(keyword, 99999);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("之江系列号,机器码,客户,生效,到期,期限,席位,签发时间,状态,备注,文件路径");
        // Each text field is quoted with inner quotes doubled, e.g. a"b becomes "a""b", so commas
        // and line breaks inside a value stay in one cell; Seats is numeric and left bare.
        static string Esc(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        foreach (var r in rows)
        {
            sb.AppendLine(string.Join(",",
                Esc(r.Serial),
                Esc(r.MachineCode),
                Esc(r.Customer),
                Esc(r.NotBeforeText),
                Esc(r.ExpireText),
                Esc(r.PeriodText),
                r.Seats.ToString(),
                Esc(r.IssuedText),
                Esc(r.StatusText),
                Esc(r.Remark ?? ""),
                Esc(r.FilePath ?? "")));
        }
        // The leading U+FEFF becomes the UTF-8 byte order mark once the string is written as
        // UTF-8, letting tools that look for it detect the encoding.
        return "\uFEFF" + sb.ToString();
    }

    /// <summary>
    /// Column ordinals follow the SELECT lists in Query and ByMachine, so adding or reordering a
    /// column there needs the same change here; FromUnixTimeSeconds gives offset zero.
    /// </summary>
    private static LicenseRecord Map(SqliteDataReader rd) => new()
    {
        Id = rd.GetInt64(0),
        Serial = rd.GetString(1),
        MachineCode = rd.GetString(2),
        Customer = rd.GetString(3),
        Kid = rd.GetString(4),
        NotBefore = DateTimeOffset.FromUnixTimeSeconds(rd.GetInt64(5)),
        ExpireAt = DateTimeOffset.FromUnixTimeSeconds(rd.GetInt64(6)),
        PeriodText = rd.GetString(7),
        IssuedAt = DateTimeOffset.FromUnixTimeSeconds(rd.GetInt64(8)),
        Seats = rd.GetInt32(9),
        Remark = rd.IsDBNull(10) ? null : rd.GetString(10),
        FilePath = rd.IsDBNull(11) ? null : rd.GetString(11),
        PayloadHash = rd.GetString(12),
        CreatedAt = DateTimeOffset.FromUnixTimeSeconds(rd.GetInt64(13)),
    };
}
