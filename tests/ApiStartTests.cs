/*
 * Covers server startup, first install, sign-in by password and PIN, user and role administration,
 * two-factor setup and sign-in, terminal enrolment, server identity with TLS settings, and backup
 * status. Each test goes through an HTTP client from the shared ApiFixture: anonymous ones from
 * Factory.CreateClient, signed-in ones from AsAsync, or clients given a token by Bearer. Tests
 * that need other configuration build a derived host with WithWebHostBuilder and dispose it at the
 * end. A test that changes server-wide settings resets them in a finally block.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static Melvavel.LocalApi.Tests.ApiHelpers;

namespace Melvavel.LocalApi.Tests;

public sealed class ApiStartTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Health_answers_with_the_database_up()
    {
        // The health route needs no sign-in and reports whether the database answers.
        var health = await api.Factory.CreateClient().GetFromJsonAsync<JsonElement>("/health");
        Assert.True(health.GetProperty("database").GetBoolean());
    }

    [Fact]
    public async Task A_demo_user_signs_in_and_reads_itself()
    {
        var me = await (await api.AsAsync("cashier")).GetFromJsonAsync<JsonElement>("/api/v1/auth/me");
        Assert.Equal("cashier.demo", me.GetProperty("username").GetString());
        // A fresh client carries no token, so the same route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Factory.CreateClient().GetAsync("/api/v1/auth/me")).StatusCode);
    }

    /// <summary>
    /// Sets the token from a login response on the client's default headers, so every later request
    /// from that client sends it until the header is replaced.
    /// </summary>
    static HttpClient Bearer(HttpClient client, JsonElement login)
    {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
        return client;
    }

    /// <summary>
    /// Signs in at the demo site with the demo PIN; the response is returned unchecked so callers
    /// assert its status.
    /// </summary>
    static Task<HttpResponseMessage> PinLogin(HttpClient client, string username) => client.PostAsJsonAsync("/api/v1/auth/pin-login",
        new { establishmentId = ApiFixture.DemoSite, username, pin = DatabaseFixture.DemoPin });

    /// <summary>
    /// Divides current UTC Unix seconds by 30 to get the time step, then adds offset;
    /// AuthTests.Code turns secret and step into a one-time code.
    /// </summary>
    static string Code(string secret, int offset) => AuthTests.Code(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + offset);

    [Fact]
    public async Task First_install_runs_once_on_an_empty_server_and_its_owner_reads_the_onboarding()
    {
        var setup = new { establishmentName = "Chez Awa", username = "awa", displayName = "Awa", password = "awa-password-1", pin = "1357" };
        var seeded = api.Factory.CreateClient();
        // The shared server is already seeded, so setup reports not required and a second install
        // is refused with 409.
        Assert.False((await seeded.GetFromJsonAsync<JsonElement>("/api/v1/setup")).GetProperty("required").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await seeded.PostAsJsonAsync("/api/v1/setup", setup)).StatusCode);

        // A second database created without seed data gives a truly empty server; it is disposed
        // in finally even if an assertion fails.
        var empty = new DatabaseFixture { Seed = false };
        await empty.InitializeAsync();
        try
        {
            // The derived host points at the empty database and turns off demo seeding; await
            // using disposes it before the database is dropped.
            await using var fresh = api.Factory.WithWebHostBuilder(b =>
            {
                b.UseSetting("ConnectionStrings:Database", empty.ConnectionString);
                b.UseSetting("Database:SeedDemoData", "false");
            });
            var client = fresh.CreateClient();
            // Setup is required only until it succeeds once: true before, 201 on install, then
            // false.
            Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/v1/setup")).GetProperty("required").GetBoolean());
            var done = await Body(await client.PostAsJsonAsync("/api/v1/setup", setup), HttpStatusCode.Created);
            Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/v1/setup")).GetProperty("required").GetBoolean());

            // The owner signs in at the establishment that setup created, by password.
            var login = await Body(await client.PostAsJsonAsync("/api/v1/auth/login", new
                { establishmentId = done.GetProperty("establishmentId").GetGuid(), setup.username, setup.password }), HttpStatusCode.OK);
            Assert.Equal("Chez Awa", login.GetProperty("user").GetProperty("establishmentName").GetString());
            Assert.Contains("owner", login.GetProperty("user").GetProperty("roles").EnumerateArray().Select(r => r.GetString()));

            var onboarding = await Bearer(client, login).GetFromJsonAsync<JsonElement>("/api/v1/onboarding");
            Assert.False(onboarding.GetProperty("completed").GetBoolean());
            var checks = onboarding.GetProperty("checks");
            // A fresh install has one user who has a PIN, and no products or tables, so onboarding
            // is not complete.
            Assert.Equal((1, 1, 0, 0), (checks.GetProperty("hasUsers").GetInt32(), checks.GetProperty("hasPin").GetInt32(),
                checks.GetProperty("hasProducts").GetInt32(), checks.GetProperty("hasTables").GetInt32()));
        }
        finally { await empty.DisposeAsync(); }
    }

    [Fact]
    public async Task A_pin_session_signs_out_and_a_wrong_password_is_refused()
    {
        var client = api.Factory.CreateClient();
        // A wrong password answers 401 with the invalid_credentials code in the body.
        var wrong = await Body(await client.PostAsJsonAsync("/api/v1/auth/login",
            new { establishmentId = ApiFixture.DemoSite, username = "waiter.demo", password = "not-the-password" }), HttpStatusCode.Unauthorized);
        Assert.Equal("invalid_credentials", wrong.GetProperty("code").GetString());

        var session = await Body(await PinLogin(client, "waiter.demo"), HttpStatusCode.OK);
        Assert.Equal("waiter.demo", session.GetProperty("user").GetProperty("username").GetString());
        Assert.Equal(HttpStatusCode.OK, (await Bearer(client, session).GetAsync("/api/v1/auth/me")).StatusCode);
        // Logout answers 204. The same token stays on the client, and the next call with it is
        // refused, so the session ends on the server side.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/v1/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/auth/me")).StatusCode);
    }

    [Fact]
    public async Task An_admin_creates_lists_edits_a_user_and_sets_its_password()
    {
        var owner = await api.AsAsync("owner");
        var username = U("anna");
        // The user is created with a PIN only, so the list shows hasPin true and hasPassword
        // false.
        var id = (await Body(await owner.PostAsJsonAsync("/api/v1/users", new { username, displayName = "Anna", roleCode = "cashier", pin = "4321" }),
            HttpStatusCode.Created)).GetProperty("id").GetGuid();
        var listed = Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/users"), id);
        Assert.Equal(("cashier", true, false), (listed.GetProperty("roleCode").GetString(), listed.GetProperty("hasPin").GetBoolean(),
            listed.GetProperty("hasPassword").GetBoolean()));
        var roles = await owner.GetFromJsonAsync<JsonElement>("/api/v1/roles");
        // Single requires exactly one role with the cashier code.
        Assert.Contains("sale.create", roles.EnumerateArray().Single(r => r.GetProperty("code").GetString() == "cashier")
            .GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));

        // The edit replaces the role; the later login lists waiter as the only role.
        var edited = await Body(await owner.PutAsJsonAsync($"/api/v1/users/{id}", new { displayName = "Anna K.", roleCode = "waiter", isActive = true }),
            HttpStatusCode.OK);
        Assert.Equal(("Anna K.", "waiter"), (edited.GetProperty("displayName").GetString(), edited.GetProperty("roleCode").GetString()));
        // Setting a password through the credentials route lets the user sign in by password.
        var credentials = await Body(await owner.PostAsJsonAsync($"/api/v1/users/{id}/credentials", new { password = "anna-password-1" }), HttpStatusCode.OK);
        Assert.True(credentials.GetProperty("hasPassword").GetBoolean());
        var login = await Body(await api.Factory.CreateClient().PostAsJsonAsync("/api/v1/auth/login",
            new { establishmentId = ApiFixture.DemoSite, username, password = "anna-password-1" }), HttpStatusCode.OK);
        Assert.Equal(new[] { "waiter" }, login.GetProperty("user").GetProperty("roles").EnumerateArray().Select(r => r.GetString()));

        // A cashier may not list users, giving 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await api.AsAsync("cashier")).GetAsync("/api/v1/users")).StatusCode);
    }

    [Fact]
    public async Task Own_two_factor_is_enabled_disabled_verified_at_sign_in_and_reset_by_an_admin()
    {
        var owner = await api.AsAsync("owner");
        var (username, password) = (U("mina"), "mina-password-1");
        // A manager created with a password; two-factor starts off and is marked as recommended
        // for this user.
        var id = (await Body(await owner.PostAsJsonAsync("/api/v1/users", new { username, displayName = "Mina", roleCode = "manager", password }),
            HttpStatusCode.Created)).GetProperty("id").GetGuid();
        var anonymous = api.Factory.CreateClient();
        // Each call signs in again from the same anonymous client; the response shape depends on
        // whether two-factor is on.
        async Task<JsonElement> Login() => await Body(await anonymous.PostAsJsonAsync("/api/v1/auth/login",
            new { establishmentId = ApiFixture.DemoSite, username, password }), HttpStatusCode.OK);
        var me = Bearer(api.Factory.CreateClient(), await Login());
        var status = await me.GetFromJsonAsync<JsonElement>("/api/v1/auth/mfa");
        Assert.Equal((false, true), (status.GetProperty("enabled").GetBoolean(), status.GetProperty("recommended").GetBoolean()));

        // Setup returns an otpauth URI and the secret; enabling needs a valid code for the current
        // step.
        async Task<string> Enable()
        {
            var started = await Body(await me.PostAsync("/api/v1/auth/mfa/setup", null), HttpStatusCode.OK);
            Assert.StartsWith("otpauth://totp/", started.GetProperty("otpAuthUri").GetString());
            var secret = started.GetProperty("secret").GetString()!;
            var enabled = await Body(await me.PostAsJsonAsync("/api/v1/auth/mfa/enable", new { code = Code(secret, 0) }), HttpStatusCode.OK);
            Assert.True(enabled.GetProperty("enabled").GetBoolean());
            return secret;
        }
        var secret = await Enable();
        Assert.True((await me.GetFromJsonAsync<JsonElement>("/api/v1/auth/mfa")).GetProperty("enabled").GetBoolean());
        // A valid code is not enough to disable two-factor; a wrong password is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await me.PostAsJsonAsync("/api/v1/auth/mfa/disable", new { password = "wrong-password", code = Code(secret, 1) })).StatusCode);
        var disabled = await Body(await me.PostAsJsonAsync("/api/v1/auth/mfa/disable", new { password, code = Code(secret, 1) }), HttpStatusCode.OK);
        Assert.False(disabled.GetProperty("enabled").GetBoolean());

        // Enabling again issues a new secret, which replaces the old one for the codes that
        // follow.
        secret = await Enable();
        // With two-factor on, the login returns a challenge instead of tokens, and the challenge
        // id plus a code is traded for a session.
        var challenge = await Login();
        Assert.True(challenge.GetProperty("mfaRequired").GetBoolean());
        var verified = await Body(await anonymous.PostAsJsonAsync("/api/v1/auth/mfa/verify",
            new { challengeId = challenge.GetProperty("challengeId").GetGuid(), code = Code(secret, 1) }), HttpStatusCode.OK);
        var twoFactor = Bearer(api.Factory.CreateClient(), verified);
        Assert.Equal(HttpStatusCode.OK, (await twoFactor.GetAsync("/api/v1/auth/me")).StatusCode);

        // An admin reset turns two-factor off and ends the user's session, so the verified token
        // gets 401. The next login returns an access token directly with no challenge.
        Assert.False((await Body(await owner.PostAsync($"/api/v1/users/{id}/mfa/reset", null), HttpStatusCode.OK)).GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await twoFactor.GetAsync("/api/v1/auth/me")).StatusCode);
        Assert.True((await Login()).TryGetProperty("accessToken", out _));
    }

    [Fact]
    public async Task A_terminal_enrols_with_a_code_signs_in_as_itself_and_dies_when_revoked()
    {
        var owner = await api.AsAsync("owner");
        // The owner issues a one-time enrolment code for a named terminal.
        var code = await Body(await owner.PostAsJsonAsync("/api/v1/devices/enrollment-codes", new { name = "Caisse 2", deviceType = "windows_pos" }),
            HttpStatusCode.Created);
        var terminal = api.Factory.CreateClient();
        // An anonymous client enrols with the code and gets a device id and key tied to the demo
        // site.
        var device = await Body(await terminal.PostAsJsonAsync("/api/v1/devices/enroll",
            new { code = code.GetProperty("code").GetString(), appVersion = "2.1.0" }), HttpStatusCode.Created);
        Assert.Equal(ApiFixture.DemoSite, device.GetProperty("establishmentId").GetGuid());

        var deviceId = device.GetProperty("deviceId").GetGuid();
        // The device id and key go on every later request from this client, so the PIN session it
        // opens is bound to the device.
        terminal.DefaultRequestHeaders.Add("X-Device-Id", deviceId.ToString());
        terminal.DefaultRequestHeaders.Add("X-Device-Key", device.GetProperty("deviceKey").GetString());
        var session = await Body(await PinLogin(terminal, "kitchen.demo"), HttpStatusCode.OK);
        Assert.Equal(deviceId, session.GetProperty("deviceId").GetGuid());

        var listed = Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/devices"), deviceId);
        // The device list shows the terminal active, with one open session and the app version
        // given at enrolment.
        Assert.Equal(("active", 1, "2.1.0"), (listed.GetProperty("status").GetString(), listed.GetProperty("activeSessions").GetInt32(),
            listed.GetProperty("appVersion").GetString()));
        // Revoking the device ends the sessions opened from it, so its token answers 401.
        var revoked = await Body(await owner.PostAsJsonAsync($"/api/v1/devices/{deviceId}/revoke", new { reason = "Volée" }), HttpStatusCode.OK);
        Assert.Equal("revoked", revoked.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Bearer(terminal, session).GetAsync("/api/v1/auth/me")).StatusCode);
    }

    [Fact]
    public async Task Server_identity_pairing_qr_and_security_settings_show_the_tls_facts()
    {
        // Without TLS settings the server reports plain http and the demo establishment, and has
        // no pairing QR, which answers 400.
        var plain = await api.Factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/v1/server-info");
        Assert.Equal("http", plain.GetProperty("mode").GetProperty("scheme").GetString());
        Assert.Equal(ApiFixture.DemoSite, plain.GetProperty("establishment").GetProperty("id").GetGuid());
        Assert.Equal("Restaurant de démonstration", plain.GetProperty("establishment").GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Factory.CreateClient().GetAsync("/api/v1/server-info/qr")).StatusCode);

        // The derived host with an HTTPS port and public host reports https mode with both values
        // and a certificate fingerprint.
        await using var https = api.Factory.WithWebHostBuilder(b =>
        {
            b.UseSetting("Tls:HttpsPort", "8443");
            b.UseSetting("Tls:PublicHost", "192.168.1.20");
        });
        var client = https.CreateClient();
        var mode = (await client.GetFromJsonAsync<JsonElement>("/api/v1/server-info")).GetProperty("mode");
        Assert.Equal(("https", 8443, "192.168.1.20"), (mode.GetProperty("scheme").GetString(), mode.GetProperty("port").GetInt32(),
            mode.GetProperty("host").GetString()));
        // The fingerprint is kept to check that security settings report the same certificate.
        var fingerprint = mode.GetProperty("fingerprint").GetString();
        Assert.False(string.IsNullOrEmpty(fingerprint));
        var qr = await client.GetAsync("/api/v1/server-info/qr");
        Assert.Equal("image/png", qr.Content.Headers.ContentType?.MediaType);
        // The QR response begins with the PNG signature bytes.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await qr.Content.ReadAsByteArrayAsync())[..4]);

        // Copies the owner's bearer header so the HTTPS host accepts the settings calls.
        client.DefaultRequestHeaders.Authorization = (await api.AsAsync("owner")).DefaultRequestHeaders.Authorization;
        // The public host is sent with spaces around it and read back trimmed; the saved response
        // matches a later read exactly.
        var saved = await Body(await client.PutAsJsonAsync("/api/v1/security/settings", new { requireEnrolledDevice = true, publicHost = " caisse.local " }),
            HttpStatusCode.OK);
        try
        {
            var read = await client.GetFromJsonAsync<JsonElement>("/api/v1/security/settings");
            Assert.Equal((true, "caisse.local", true, fingerprint), (read.GetProperty("requireEnrolledDevice").GetBoolean(),
                read.GetProperty("publicHost").GetString(), read.GetProperty("tlsEnabled").GetBoolean(), read.GetProperty("tlsFingerprint").GetString()));
            Assert.Equal(saved.ToString(), read.ToString());
        }
        finally
        {
            // Puts the settings back to no enrolled device required and no public host, so later
            // tests on the shared fixture are not affected.
            await client.PutAsJsonAsync("/api/v1/security/settings", new { requireEnrolledDevice = false, publicHost = (string?)null });
        }
    }

    [Fact]
    public async Task Backup_status_lists_the_dumps_and_a_run_request_leaves_the_marker()
    {
        // A 64-byte file named like an encrypted dump is placed in the backups folder under the
        // fixture's data path.
        var folder = Path.Combine(api.DataPath, "backups");
        Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(Path.Combine(folder, "melvavel-20261213-0300.dump.enc"), new byte[64]);
        var owner = await api.AsAsync("owner");
        var status = await owner.GetFromJsonAsync<JsonElement>("/api/v1/backups");
        // Status reports backups configured, one dump, 64 bytes in total, and not overdue.
        Assert.Equal((true, 1, 64L, false), (status.GetProperty("configured").GetBoolean(), status.GetProperty("count").GetInt32(),
            status.GetProperty("totalSize").GetInt64(), status.GetProperty("overdue").GetBoolean()));
        // Asking for a run answers 202 with pending set and leaves a .demande marker file in the
        // backups folder.
        var run = await Body(await owner.PostAsync("/api/v1/backups/run", null), HttpStatusCode.Accepted);
        Assert.True(run.GetProperty("pending").GetBoolean());
        Assert.True(File.Exists(Path.Combine(folder, ".demande")));
    }
}
