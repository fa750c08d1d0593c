/*
 * Creates a uniquely named database on the server that POS_TEST_DB points to, gives tests a
 * connection string for it, and drops it when disposed.
 */
using Npgsql;

namespace Pos.Tests.Infrastructure;

/// <summary>A fresh, empty database of its own on POS_TEST_DB's server, dropped on dispose.</summary>
public sealed class TestDatabase : IAsyncDisposable
{
    private readonly string _server;
    private readonly string _name;

    private TestDatabase(string server, string name, string connectionString)
    {
        _server = server;
        _name = name;
        ConnectionString = connectionString;
    }

    public string ConnectionString { get; }

    public static async Task<TestDatabase> CreateAsync()
    {
        var server = Environment.GetEnvironmentVariable("POS_TEST_DB")
            ?? throw new InvalidOperationException("POS_TEST_DB is not set: run the tests through run-tests.sh.");
        // The N format gives 32 lowercase hex digits without dashes, so the name is unique per
        // test and fits unquoted in SQL.
        var name = "pos_test_" + Guid.NewGuid().ToString("N");
        await using (var connection = new NpgsqlConnection(server))
        {
            await connection.OpenAsync();
            await using var create = new NpgsqlCommand($"create database {name}", connection);
            await create.ExecuteNonQueryAsync();
        }
        var connectionString = new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
        return new TestDatabase(server, name, connectionString);
    }

    public async ValueTask DisposeAsync()
    {
        // This database's idle pooled connections are closed first, so they don't hold it open
        // during the drop.
        await using (var pooled = new NpgsqlConnection(ConnectionString))
            NpgsqlConnection.ClearPool(pooled);
        // The drop runs over the server connection, because a database can't be dropped by a
        // session that is connected to it.
        await using var connection = new NpgsqlConnection(_server);
        await connection.OpenAsync();
        await using var drop = new NpgsqlCommand($"drop database if exists {_name} with (force)", connection);
        await drop.ExecuteNonQueryAsync();
    }
}
