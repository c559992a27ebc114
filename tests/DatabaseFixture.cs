/*
 * Gives each test collection its own throwaway PostgreSQL database. InitializeAsync creates a
 * randomly named database on the admin server, points a data source at it and runs
 * DatabaseMigrator, with the demo seed unless Seed is false. DisposeAsync releases that data
 * source and drops the database. Tests reach the database only through DataSource or
 * ConnectionString, which are set only once InitializeAsync has run.
 */
using Xunit;
using Melvavel.LocalApi.Data;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace Melvavel.LocalApi.Tests;

/// <summary>A fresh database, migrated through DatabaseMigrator with the demo seed, dropped at the end.</summary>
public sealed class DatabaseFixture : IAsyncLifetime
{
    public static readonly Guid DemoTenant = Guid.Parse("11111111-1111-4111-8111-111111111111");
    public const string DemoPassword = "demo-password-1";
    public const string DemoPin = "2468";

    /// <summary>
    /// Read on every access, so the environment variable overrides the local default for both the
    /// create and the drop.
    /// </summary>
    private static string Server =>
        Environment.GetEnvironmentVariable("MELVAVEL_TEST_DB")
        ?? "Host=127.0.0.1;Username=melvavel;Password=melvavel;Database=melvavel";

    public string ConnectionString { get; private set; } = "";
    public NpgsqlDataSource DataSource { get; private set; } = null!;
    /// <summary>False leaves the database empty, as a server before its first install.</summary>
    public bool Seed { get; init; } = true;
    private string name = "";

    public async Task InitializeAsync()
    {
        // The "N" format gives only lowercase hex digits, so the name can be spliced unquoted into
        // the DDL below, which cannot take parameters.
        name = "melvavel_test_" + Guid.NewGuid().ToString("N")[..12];
        await using (var admin = new NpgsqlConnection(Server))
        {
            await admin.OpenAsync();
            await using var create = new NpgsqlCommand($"create database {name}", admin);
            await create.ExecuteNonQueryAsync();
        }
        ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
        DataSource = NpgsqlDataSource.Create(ConnectionString);
        await new DatabaseMigrator(DataSource, NullLogger<DatabaseMigrator>.Instance).MigrateAsync(seedDemoData: Seed);
    }

    public async Task DisposeAsync()
    {
        // Pooled connections to the test database are closed first so the drop does not meet idle
        // sessions; "with (force)" ends any that are still open.
        await DataSource.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var admin = new NpgsqlConnection(Server);
        await admin.OpenAsync();
        await using var drop = new NpgsqlCommand($"drop database if exists {name} with (force)", admin);
        await drop.ExecuteNonQueryAsync();
    }
}

[CollectionDefinition("db")]
public sealed class DatabaseCollection : ICollectionFixture<DatabaseFixture>;
