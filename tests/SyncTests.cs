/*
 * Tests the sync, remote command, update and backup services against a central server process run
 * from a Python script on a free port. xUnit makes a new instance of this class for each test, so
 * each test gets its own central process and temporary folders, and the process is killed
 * afterwards. Services builds a container like the program's; LinkedAsync makes a tenant and links
 * it to the central process; CentralAsync queues work and reads the central state through its
 * admin routes. Each test then runs a sync pass and checks both the local database and the central
 * state.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Inventory;
using Melvavel.LocalApi.Licensing;
using Melvavel.LocalApi.Security;
using Melvavel.LocalApi.Sync;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melvavel.LocalApi.Tests;

/// <summary>Central link, push, remote commands, updates and backup state, against the central stand-in.</summary>
[Collection("db")]
public sealed class SyncTests(DatabaseFixture db) : IAsyncLifetime
{
    /// <summary>
    /// Given to the central process at start and used again for activation, so both sides share the
    /// same code.
    /// </summary>
    private const string Code = "CODE-TEST-1";
    private readonly string backups = Directory.CreateTempSubdirectory().FullName;
    private readonly string updates = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The central process serves releases from this folder, so the update test writes its release
    /// files and manifest here.
    /// </summary>
    private readonly string releases = Directory.CreateTempSubdirectory().FullName;
    private readonly HttpClient client = new();
    /// <summary>
    /// Set in InitializeAsync before any test runs.
    /// </summary>
    private Process central = null!;
    private string url = "";

    /// <summary>The stand-in on a free port of the host named by MELVAVEL_TEST_CENTRAL_HOST (this machine by default).</summary>
    public async Task InitializeAsync()
    {
        // Walks up from the output folder until it finds one that holds stubs/central.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "central"))) root = Path.GetDirectoryName(root)!;
        var host = Environment.GetEnvironmentVariable("MELVAVEL_TEST_CENTRAL_HOST") ?? "localhost";
        // Port 0 lets the system pick a free port, and every run gets a fresh data folder.
        central = Process.Start(new ProcessStartInfo("python3", [Path.Combine(root, "stubs", "central", "central.py"),
            "--code", Code, "--host", host, "--port", "0", "--releases", releases, "--data", Directory.CreateTempSubdirectory().FullName])
            { RedirectStandardOutput = true })!;
        url = $"http://{host}:{(await central.StandardOutput.ReadLineAsync())!.Split(' ')[^1]}";
    }

    public Task DisposeAsync()
    {
        // Stops this test's central process.
        central.Kill();
        return Task.CompletedTask;
    }

    /// <summary>The services as Program.2.cs registers them, with this test's folders.</summary>
    private IServiceProvider Services()
    {
        // Each call builds a new container, so two calls give independent SyncService instances;
        // the remote command test relies on this to run two passes at once.
        var s = new ServiceCollection().AddLogging().AddSingleton(db.DataSource).AddSingleton<AuditWriter>()
            .AddSingleton(TimeProvider.System).AddSingleton<CentralHttp>().AddSingleton<LicenseService>()
            .AddScoped<SyncService>().AddScoped<RemoteCommandService>().AddScoped<UpdateService>().AddScoped<BackupService>()
            .AddScoped<CatalogService>().AddScoped<PromotionService>().AddScoped<StockService>();
        s.AddHttpClient("central");
        s.AddHttpClient("central-gros");
        // AllowHttp is needed because the central URL is plain http.
        s.Configure<SyncOptions>(o => o.AllowHttp = true).Configure<UpdateOptions>(o => o.Path = updates)
            .Configure<BackupOptions>(o => o.Path = backups).Configure<MediaOptions>(o => o.Path = Path.GetTempPath())
            .Configure<LicensingOptions>(_ => { });
        // Scoped services can only be resolved from a scope, so the scope's provider is returned.
        return s.BuildServiceProvider().CreateScope().ServiceProvider;
    }

    private static T Get<T>(IServiceProvider sp) where T : notnull => sp.GetRequiredService<T>();

    /// <summary>A tenant of its own with one site and one user, linked to the stand-in; other links are switched off.</summary>
    private async Task<(CurrentUser User, SyncService Sync, IServiceProvider Sp)> LinkedAsync()
    {
        // Random tenant, site and user ids, so this link cannot collide with rows from other
        // tests.
        var user = new CurrentUser(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "test");
        await using (var c = await db.DataSource.OpenConnectionAsync())
        {
            // Every existing central link is disabled, so the activation below is the only live
            // link.
            await c.ExecuteAsync("""
                insert into establishments(id, tenant_id, name, status, timezone, currency_code)
                values (@EstablishmentId, @TenantId, 'Site sync', 'active', 'Africa/Abidjan', 'XOF');
                insert into users(id, tenant_id, username, display_name) values (@UserId, @TenantId, 'owner.sync', 'Gérant');
                update central_link set status = 'disabled';
                """, new { user.EstablishmentId, user.TenantId, user.UserId });
        }
        var sp = Services();
        var sync = Get<SyncService>(sp);
        // The activation must succeed against the central process with the shared code; the URL
        // ends in a slash.
        Assert.Null((await sync.ActivateAsync(user, new ActivateCentralRequest(url + "/", Code, "Awa", "0700"), null)).Error);
        return (user, sync, sp);
    }

    private async Task<JsonElement> CentralAsync(string path, object? body = null)
    {
        // GET when there is no body, otherwise a POST of the body as JSON.
        using var res = body is null ? await client.GetAsync(url + path) : await client.PostAsJsonAsync(url + path, body);
        return (await res.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task Remote_commands_apply_in_sequence_order_once_and_are_reported()
    {
        var (user, sync, sp) = await LinkedAsync();
        // A product at 1000 and a 10 % promotion, for the queued commands to change.
        var product = (await Get<CatalogService>(sp).CreateAsync(user, new ProductInput("Jus", 1000m, "SKU-" + Guid.NewGuid().ToString("N")[..8]))).Value!;
        var promo = (await Get<PromotionService>(sp).SaveAsync(user, null, new PromotionInput("Happy hour", "percent", 10m))).Value!;
        // siteId is how the central process names this link; queued commands are addressed to it.
        var siteId = (await sync.StatusAsync(user)).SiteId;
        // Queues a command at the central process with a sequence number; passing an existing id
        // sends that command again.
        async Task<string> QueueAsync(object payload, string kind, int seq, string? id = null) =>
            (await CentralAsync("/admin/commands", new { siteId, establishmentId = user.EstablishmentId, kind, payload, seq, id })).GetProperty("id").GetString()!;

        // Queued out of order on purpose: applying seq 1 sets the name and price 1500, then seq 2
        // renames, so the product must end as ("Jus pressé", 1500), not as seq 1's name.
        var second = await QueueAsync(new { productId = product.Id, name = "Jus pressé" }, "product.update", 2);
        await QueueAsync(new { productId = product.Id, name = "Jus frais", price = 1500 }, "product.update", 1);
        await QueueAsync(new { promotionId = promo.Id, value = 20 }, "promotion.update", 3);
        // A second pass started meanwhile (the agent's) waits for the first, then finds nothing left to apply.
        var runs = await Task.WhenAll(sync.RunOnceAsync(user.TenantId), Get<SyncService>(Services()).RunOnceAsync(user.TenantId));
        // The two passes start together; one applies all 3 items and the other finds none, both
        // without error, and sorting by count makes the check hold whichever pass wins.
        Assert.Equal([(3, null), (0, null)], runs.Select(r => (r.ConfigItems, r.Error)).OrderByDescending(r => r.ConfigItems));

        var now = (await Get<CatalogService>(sp).ListAsync(user, product.Id)).Single();
        Assert.Equal(("Jus pressé", 1500m), (now.Name, now.Price));
        Assert.Equal(20m, (await Get<PromotionService>(sp).ListAsync(user)).Single(p => p.Id == promo.Id).Value);
        var state = await CentralAsync("/admin/state");
        // The central process must record an ok result for each of the 3 commands.
        Assert.Equal(3, state.GetProperty("results").EnumerateObject().Count(r => r.Value.GetProperty("ok").GetBoolean()));
        // Reads the name of the first product in the snapshot pushed for this establishment.
        string SnapshotName(JsonElement s) => s.GetProperty("snapshots").GetProperty(user.EstablishmentId.ToString())
            .GetProperty("data").GetProperty("products")[0].GetProperty("name").GetString()!;
        Assert.Equal("Jus pressé", SnapshotName(state));
        await using var c = await db.DataSource.OpenConnectionAsync();
        // No command of this tenant may be left unreported or in a status other than applied.
        Assert.Equal(0, await c.ExecuteScalarAsync<int>(
            "select count(*) from remote_commands where tenant_id = @TenantId and (reported_at is null or status <> 'applied')", new { user.TenantId }));

        // Redelivered: the stored outcome is reported again, the change is not replayed over a local edit.
        await c.ExecuteAsync("update products set name = 'Jus local' where id = @Id", new { product.Id });
        // Sends command "second" again under its old id after the local edit to "Jus local".
        await QueueAsync(new { productId = product.Id, name = "Jus pressé" }, "product.update", 4, second);
        Assert.Null((await sync.RunOnceAsync(user.TenantId)).Error);
        // The redelivered command is not applied again, so the local name survives.
        Assert.Equal("Jus local", (await Get<CatalogService>(sp).ListAsync(user, product.Id)).Single().Name);
        state = await CentralAsync("/admin/state");
        // The outcome stored for that command is reported again as ok, and the pushed snapshot
        // carries the local name.
        Assert.True(state.GetProperty("results").GetProperty(second).GetProperty("ok").GetBoolean());
        Assert.Equal("Jus local", SnapshotName(state));
    }

    [Fact]
    public async Task A_release_with_a_wrong_sha256_is_refused_and_a_matching_one_kept_for_install()
    {
        var (user, sync, sp) = await LinkedAsync();
        var service = Get<UpdateService>(sp);
        // A 4-byte release file, and a manifest whose sha256 does not match it.
        await File.WriteAllBytesAsync(Path.Combine(releases, "server-99.0.0.zip"), [1, 2, 3, 4]);
        await File.WriteAllTextAsync(Path.Combine(releases, "releases.json"),
            """[{"component": "server", "version": "99.0.0", "fileName": "server-99.0.0.zip", "sha256": "00ff"}]""");
        // The check itself succeeds, yet the release is not kept, nothing reaches the updates
        // folder, the last error names SHA-256, and an install cannot be requested.
        Assert.True(await sync.CheckUpdatesNowAsync());
        Assert.Null(await service.LatestAsync("server"));
        Assert.Empty(Directory.GetFiles(updates));
        Assert.Contains("SHA-256", (await sync.StatusAsync(user)).LastError);
        Assert.False(await service.RequestServerInstallAsync());

        // This manifest entry has no sha256 field.
        await File.WriteAllTextAsync(Path.Combine(releases, "releases.json"),
            """[{"component": "server", "version": "99.0.0", "fileName": "server-99.0.0.zip", "notes": "Corrections"}]""");
        Assert.True(await sync.CheckUpdatesNowAsync());
        // The release is now kept with version 99.0.0 and size 4, the byte count written above.
        Assert.Equal(("99.0.0", 4L), ((await service.LatestAsync("server"))!.Version, (await service.LatestAsync("server"))!.Size));
        Assert.True(await service.RequestServerInstallAsync());
        var status = await service.StatusAsync();
        // A release is pending, an install is requested, and the automatic install window is
        // 02:00–05:00.
        Assert.Equal((true, true, "02:00–05:00"), (status.ServerPending, status.ServerInstallRequested, status.AutoWindow));
    }

    [Fact]
    public async Task Backup_status_reads_etat_json_and_the_offsite_copy_made_by_a_sync_pass()
    {
        var (user, sync, sp) = await LinkedAsync();
        // A 3-byte dump file, and an etat.json holding a last success time and an empty lastError.
        await File.WriteAllBytesAsync(Path.Combine(backups, "melvavel-20260101-030000.dump.enc"), [9, 9, 9]);
        await File.WriteAllTextAsync(Path.Combine(backups, "etat.json"), """{"lastSuccess": "2026-01-01T03:00:00Z", "lastError": ""}""");
        // The sync pass also sends the dump to the central process as the off-site copy.
        Assert.Null((await sync.RunOnceAsync(user.TenantId)).Error);

        var status = Get<BackupService>(sp).Status();
        // The empty lastError reads as null, the success time is read as UTC, and the off-site
        // file is the dump just written.
        Assert.Equal((new DateTime(2026, 1, 1, 3, 0, 0, DateTimeKind.Utc), null, "melvavel-20260101-030000.dump.enc", null),
            (status.LastSuccessAt, status.LastError, status.OffsiteFile, status.OffsiteError));
        Assert.NotNull(status.OffsiteAt);
        // The central process received one backup of 3 bytes, the size of the dump.
        Assert.Equal(3, (await CentralAsync("/admin/state")).GetProperty("backups")[0].GetProperty("size").GetInt32());

        // A broken hors-site.json, or a folder that does not exist, gives an all-null OffsiteState
        // instead of an exception.
        await File.WriteAllTextAsync(Path.Combine(backups, "hors-site.json"), "{ pas du json");
        Assert.Equal(new OffsiteState(null, null, null), SyncService.ReadOffsite(backups));
        Assert.Equal(new OffsiteState(null, null, null), SyncService.ReadOffsite(Path.Combine(backups, "absent")));
    }
}
