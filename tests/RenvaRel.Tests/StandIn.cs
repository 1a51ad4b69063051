using System;
using Npgsql;
using RenvaRel;
using SqlServerStandIn;
using Xunit;

/// <summary>
/// A fresh PostgreSQL database with the stand-in SQL Server in front of it, on a free loopback
/// port. Each test uses a company (selskap) of its own, so tests do not see each other's rows.
/// </summary>
public class StandIn : IDisposable
{
    readonly string admin = Environment.GetEnvironmentVariable("RENVAREL_PG")
        ?? "Host=/var/run/postgresql;Username=" + Environment.UserName + ";Database=postgres";
    readonly string database = "renvarel_" + Guid.NewGuid().ToString("N");
    readonly string pg;
    readonly string connectionString;

    public StandIn()
    {
        Admin("CREATE DATABASE " + database);
        pg = new NpgsqlConnectionStringBuilder(admin) { Database = database }.ConnectionString;
        var server = new TdsServer(pg);
        server.Start(0);
        connectionString = "Data Source=127.0.0.1," + server.Port + ";User ID=test;Password=test";
    }

    public Repository Repository(int selskap, string bruker = "ola") =>
        new Repository(new DbSession { connectionString = connectionString, selskap = selskap, tab = 2, bruker = bruker });

    /// <summary>Runs SQL on the stand-in's database with the values as $1, $2, ...; gives the first value it returns.</summary>
    public object Sql(string sql, params object[] values)
    {
        using var con = new NpgsqlConnection(pg + ";Search Path=dbo");
        con.Open();
        using var cmd = new NpgsqlCommand(sql, con);
        foreach (var v in values) cmd.Parameters.Add(new NpgsqlParameter { Value = v ?? DBNull.Value });
        return cmd.ExecuteScalar();
    }

    void Admin(string sql)
    {
        using var con = new NpgsqlConnection(admin);
        con.Open();
        new NpgsqlCommand(sql, con).ExecuteNonQuery();
    }

    public void Dispose()
    {
        NpgsqlConnection.ClearAllPools();
        Admin("DROP DATABASE " + database + " WITH (FORCE)");
    }
}

[CollectionDefinition("StandIn")]
public class StandInCollection : ICollectionFixture<StandIn>
{
}
