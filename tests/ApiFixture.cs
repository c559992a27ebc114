using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melvavel.LocalApi.Tests;

/// <summary>The program as Program.2.cs joins it, on a fresh migrated database with the demo seed and demo secrets (one per test class: IClassFixture).</summary>
public class ApiFixture : IAsyncLifetime
{
    public static readonly Guid DemoSite = Guid.Parse("22222222-2222-4222-8222-222222222222");
    public DatabaseFixture Db { get; } = new();
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public string DataPath { get; } = Path.Combine(Path.GetTempPath(), "melvavel-tests-" + Guid.NewGuid().ToString("N")[..8]);
    readonly Dictionary<string, string> tokens = [];
    /// <summary>Settings a derived fixture adds before the program starts.</summary>
    protected Dictionary<string, string> Settings { get; } = [];

    public virtual async Task InitializeAsync()
    {
        await Db.InitializeAsync();
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseSetting("ConnectionStrings:Database", Db.ConnectionString);
            b.UseSetting("Database:MigrateOnStartup", "true");
            b.UseSetting("Database:SeedDemoData", "true");
            b.UseSetting("Auth:SigningKey", new string('t', 48));
            b.UseSetting("Auth:DemoPassword", DatabaseFixture.DemoPassword);
            b.UseSetting("Auth:DemoPin", DatabaseFixture.DemoPin);
            b.UseSetting("Media:Path", Path.Combine(DataPath, "media"));
            b.UseSetting("Backups:Path", Path.Combine(DataPath, "backups"));
            b.UseSetting("Updates:Path", Path.Combine(DataPath, "updates"));
            b.UseSetting("Security:DataPath", Path.Combine(DataPath, "security"));
            foreach (var (key, value) in Settings) b.UseSetting(key, value);
        });
        _ = Factory.Server;
    }

    public virtual async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await Db.DisposeAsync();
        try { Directory.Delete(DataPath, true); } catch (IOException) { }
    }

    /// <summary>A client signed in as the demo account of that role (owner, manager, cashier, waiter, kitchen).</summary>
    public async Task<HttpClient> AsAsync(string role)
    {
        var client = Factory.CreateClient();
        if (!tokens.TryGetValue(role, out var token))
        {
            var login = await client.PostAsJsonAsync("/api/v1/auth/login",
                new { establishmentId = DemoSite, username = role + ".demo", password = DatabaseFixture.DemoPassword });
            login.EnsureSuccessStatusCode();
            tokens[role] = token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
        }
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}

/// <summary>Helpers the HTTP test classes share: unique names, ids, status checks and a product made through its route.</summary>
public static class ApiHelpers
{
    public static string U(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
    public static Guid Id(JsonElement e, string key = "id") => e.GetProperty(key).GetGuid();

    public static JsonElement Find(JsonElement list, Guid id, string key = "id") =>
        list.EnumerateArray().Single(e => e.GetProperty(key).GetGuid() == id);

    /// <summary>Asserts the status and returns the JSON body (default when the body is empty).</summary>
    public static async Task<JsonElement> Body(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{response.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static async Task<JsonElement> Call(Task<HttpResponseMessage> request, HttpStatusCode status = HttpStatusCode.OK) =>
        await Body(await request, status);

    public static Task<JsonElement> ProductAsync(HttpClient c, object body) =>
        Call(c.PostAsJsonAsync("/api/v1/catalog/products", body), HttpStatusCode.Created);
}
