/*
 * Open builds a connection string from the file path alone and returns an opened connection for
 * the caller to dispose. Exec runs one unparameterized statement and then disposes its command.
 */
using Microsoft.Data.Sqlite;

namespace Melritia.Infrastructure.Licensing;

/// <summary>Sqlite 连接工具。</summary>
public static class Sqlite
{
    /// <summary>打开 dbPath 上的连接（文件不存在则创建）。</summary>
    public static SqliteConnection Open(string dbPath)
    {
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        cn.Open();
        return cn;
    }

    /// <summary>执行一条语句。</summary>
    public static void Exec(SqliteConnection cn, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
