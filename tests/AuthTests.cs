/*
 * Database tests of sign-in, lockout, MFA, device enrolment and user management, calling the
 * services directly with a DefaultHttpContext in place of a request. SiteAsync and UserAsync
 * create a new tenant, site and user with a known password for each test, so tests in the shared
 * "db" collection do not collide. Code computes TOTP codes from the secret that MfaService hands
 * out, so MFA can be enabled and verified without a device. Auth builds a new AuthService on each
 * call, and every one shares the single MfaService.
 */
using Xunit;
using System.Security.Cryptography;
using Dapper;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Security;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Melvavel.LocalApi.Tests;

/// <summary>
/// Shares one DatabaseFixture with the other "db" tests.
/// </summary>
[Collection("db")]
public sealed class AuthTests(DatabaseFixture fx)
{
    const string Password = "correct-horse-1";
    /// <summary>
    /// Fixed id of the seeded demo site; the seed test signs in there.
    /// </summary>
    static readonly Guid DemoSite = Guid.Parse("22222222-2222-4222-8222-222222222222");

    /// <summary>
    /// Its data protection keys are ephemeral and live in memory only, so every AuthService built
    /// here has to use this same instance to read the secrets it stored.
    /// </summary>
    MfaService Mfa { get; } = new(fx.DataSource, new EphemeralDataProtectionProvider());

    /// <summary>
    /// The signing key is 32 characters, and the number of failed attempts before lockout can be
    /// set per test.
    /// </summary>
    AuthService Auth(int maxFailedAttempts = 5) => new(fx.DataSource,
        Options.Create(new AuthOptions { SigningKey = new string('k', 32), MaxFailedAttempts = maxFailedAttempts }), Mfa);

    internal static async Task<(Guid Tenant, Guid Site)> SiteAsync(DatabaseFixture fx)
    {
        var (tenant, site) = (Guid.NewGuid(), Guid.NewGuid());
        await using var db = await fx.DataSource.OpenConnectionAsync();
        await db.ExecuteAsync("insert into establishments(id, tenant_id, name, timezone, currency_code) values (@site, @tenant, 'Site', 'Africa/Abidjan', 'XOF')", new { site, tenant });
        return (tenant, site);
    }

    internal static async Task<CurrentUser> UserAsync(DatabaseFixture fx, Guid tenant, Guid site, string role, string? pin = null)
    {
        var id = Guid.NewGuid();
        await using var db = await fx.DataSource.OpenConnectionAsync();
        // Inserts the user, then a role row selected from the global role with the given code
        // (tenant_id null); if no role has that code, the select yields no row and the user has no
        // role.
        await db.ExecuteAsync(
            """
            insert into users(id, tenant_id, username, display_name, password_hash, pin_hash) values (@id, @tenant, @name, @name, @hash, @pinHash);
            insert into user_roles(user_id, role_id, tenant_id, establishment_id)
            select @id, id, @tenant, @site from roles where tenant_id is null and code = @role;
            """, new { id, tenant, site, role, name = role + id.ToString("N")[..6], hash = SecretHasher.Hash(Password), pinHash = pin is null ? null : SecretHasher.Hash(pin) });
        return new CurrentUser(id, tenant, site, Guid.NewGuid(), role);
    }

    static async Task<string> UsernameAsync(DatabaseFixture fx, Guid id)
    {
        await using var db = await fx.DataSource.OpenConnectionAsync();
        // Returns an empty string when the user does not exist.
        return await db.ExecuteScalarAsync<string>("select username from users where id = @id", new { id }) ?? "";
    }

    /// <summary>
    /// Looks up the username and signs in with the password; with no context given, an empty one is
    /// used.
    /// </summary>
    async Task<AuthResult> LoginAsync(CurrentUser u, string secret = Password, HttpContext? http = null, int max = 5) =>
        await Auth(max).LoginWithPasswordAsync(new LoginRequest(u.EstablishmentId, await UsernameAsync(fx, u.UserId), secret), http ?? new DefaultHttpContext());

    /// <summary>RFC 6238 code for a given 30-second step (SHA-1, 6 digits).</summary>
    internal static string Code(string base32, long step)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Each base32 character becomes 5 bits, so "A" gives 00000 and "7" gives 11111.
        var bits = string.Concat(base32.Select(c => Convert.ToString(alphabet.IndexOf(c), 2).PadLeft(5, '0')));
        // Keeps whole bytes only; any trailing bits that do not fill 8 are dropped.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes(step);
        // The HMAC input must be the big-endian counter; BitConverter gives host order, which is
        // reversed here.
        Array.Reverse(counter);
        var h = HMACSHA1.HashData(key, counter);
        // Dynamic truncation: the low 4 bits of the last hash byte give an offset from 0 to 15.
        var o = h[^1] & 0xf;
        // Reads 31 bits from four bytes at that offset and keeps the last six digits with zero
        // padding, so 1234567 gives "234567" and 42 gives "000042".
        return (((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task Demo_seed_reruns_and_demo_accounts_sign_in_with_a_token()
    {
        var migrator = new DatabaseMigrator(fx.DataSource, NullLogger<DatabaseMigrator>.Instance);
        // Rerunning the migrator with demo seeding returns 0 on a database that is already
        // migrated; the demo secrets are then applied so the known password and PIN work.
        Assert.Equal(0, await migrator.MigrateAsync(seedDemoData: true));
        await DemoSecrets.ApplyAsync(fx.DataSource, new AuthOptions { DemoPassword = DatabaseFixture.DemoPassword, DemoPin = DatabaseFixture.DemoPin });

        var owner = Assert.IsType<AuthSucceeded>(await Auth().LoginWithPasswordAsync(
            new LoginRequest(DemoSite, "Owner.Demo", DatabaseFixture.DemoPassword), new DefaultHttpContext()));
        // The access token has the three dot-separated parts of a JWT.
        Assert.Equal(3, owner.Login.AccessToken.Split('.').Length);
        Assert.Contains(Permissions.UserManage, owner.Login.User.Permissions);
        var cashier = Assert.IsType<AuthSucceeded>(await Auth().LoginWithPinAsync(
            new PinLoginRequest(DemoSite, "cashier.demo", DatabaseFixture.DemoPin), new DefaultHttpContext()));
        Assert.DoesNotContain(Permissions.UserManage, cashier.Login.User.Permissions);
        // The sid claim in the token names a session that is active.
        Assert.True(await AuthService.IsSessionActiveAsync(fx.DataSource, Guid.Parse(
            new Microsoft.IdentityModel.JsonWebTokens.JsonWebToken(cashier.Login.AccessToken).GetClaim("sid").Value)));
    }

    [Fact]
    public async Task Failed_attempts_lock_the_account_even_for_the_right_secret()
    {
        var (tenant, site) = await SiteAsync(fx);
        var user = await UserAsync(fx, tenant, site, "cashier");
        // With a limit of 3, two wrong passwords give invalid_credentials, the third gives locked,
        // and after that even the right password is refused as locked.
        Assert.Equal("invalid_credentials", Assert.IsType<AuthFailed>(await LoginAsync(user, "wrong-one", max: 3)).Code);
        Assert.Equal("invalid_credentials", Assert.IsType<AuthFailed>(await LoginAsync(user, "wrong-two", max: 3)).Code);
        Assert.Equal("locked", Assert.IsType<AuthFailed>(await LoginAsync(user, "wrong-three", max: 3)).Code);
        Assert.Equal("locked", Assert.IsType<AuthFailed>(await LoginAsync(user, max: 3)).Code);
    }

    [Fact]
    public async Task Mfa_login_needs_a_fresh_code_and_refuses_a_replayed_one()
    {
        var (tenant, site) = await SiteAsync(fx);
        var user = await UserAsync(fx, tenant, site, "manager");
        var secret = (await Mfa.SetupAsync(user)).Value!.Secret;
        // Index of the current 30-second TOTP step.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        // Enabling needs a valid code; a null Error means it succeeded.
        Assert.Null((await Mfa.EnableAsync(user, new MfaCodeRequest(Code(secret, now)), new DefaultHttpContext())).Error);

        // Once MFA is on, a password sign-in returns a challenge instead of a token.
        var first = Assert.IsType<AuthMfaRequired>(await LoginAsync(user));
        // The code that enabled MFA is spent; the next step's code is accepted once.
        Assert.IsType<AuthFailed>(await Auth().VerifyMfaAsync(new MfaVerifyRequest(first.ChallengeId, Code(secret, now)), new DefaultHttpContext()));
        Assert.IsType<AuthSucceeded>(await Auth().VerifyMfaAsync(new MfaVerifyRequest(first.ChallengeId, Code(secret, now + 1)), new DefaultHttpContext()));
        var second = Assert.IsType<AuthMfaRequired>(await LoginAsync(user));
        // A new challenge refuses a code that has already been used, so a code cannot be replayed
        // across challenges.
        Assert.IsType<AuthFailed>(await Auth().VerifyMfaAsync(new MfaVerifyRequest(second.ChallengeId, Code(secret, now + 1)), new DefaultHttpContext()));
    }

    [Fact]
    public async Task A_site_requiring_devices_admits_only_enrolled_ones_and_owners()
    {
        var (tenant, site) = await SiteAsync(fx);
        var owner = await UserAsync(fx, tenant, site, "owner");
        var cashier = await UserAsync(fx, tenant, site, "cashier");
        var devices = new DeviceService(fx.DataSource, TlsInfo.Disabled);
        // Turns on the rule that devices must be enrolled; the saved settings are returned.
        Assert.True((await devices.SetSettingsAsync(owner, new SecuritySettingsInput(true, null), new DefaultHttpContext())).Value!.RequireEnrolledDevice);

        // Without a device, the cashier is refused while the owner still gets in.
        Assert.Equal("device_required", Assert.IsType<AuthFailed>(await LoginAsync(cashier)).Code);
        Assert.IsType<AuthSucceeded>(await LoginAsync(owner));

        var code = (await devices.CreateCodeAsync(owner, new EnrollmentCodeRequest("Caisse 1", "windows_pos"))).Value!;
        // The enrolment code is accepted in lower case, and a second use of the same code gives
        // 400.
        var device = (await devices.EnrollAsync(new EnrollRequest(code.Code.ToLowerInvariant()), new DefaultHttpContext())).Value!;
        Assert.Equal(400, (await devices.EnrollAsync(new EnrollRequest(code.Code), new DefaultHttpContext())).StatusCode);
        // Builds a request context that carries the device id and key headers.
        HttpContext FromDevice(string key)
        {
            var http = new DefaultHttpContext();
            http.Request.Headers[DeviceService.IdHeader] = device.DeviceId.ToString();
            http.Request.Headers[DeviceService.KeyHeader] = key;
            return http;
        }
        // A wrong key is refused; the right key signs in and the device id is recorded on the
        // login.
        Assert.Equal("device_required", Assert.IsType<AuthFailed>(await LoginAsync(cashier, http: FromDevice("not-the-key"))).Code);
        var signedIn = Assert.IsType<AuthSucceeded>(await LoginAsync(cashier, http: FromDevice(device.DeviceKey)));
        Assert.Equal(device.DeviceId, signedIn.Login.DeviceId);

        // Once the device is revoked, its key no longer admits the cashier.
        Assert.Equal("revoked", (await devices.RevokeAsync(owner, device.DeviceId, new RevokeDeviceRequest("perdu"), new DefaultHttpContext())).Value!.Status);
        Assert.Equal("device_required", Assert.IsType<AuthFailed>(await LoginAsync(cashier, http: FromDevice(device.DeviceKey))).Code);
    }

    [Fact]
    public async Task Protected_roles_are_left_unchanged()
    {
        var (tenant, site) = await SiteAsync(fx);
        var owner = await UserAsync(fx, tenant, site, "owner");
        var manager = await UserAsync(fx, tenant, site, "manager");
        var waiter = await UserAsync(fx, tenant, site, "waiter");
        var directory = new UserDirectoryService(fx.DataSource);
        var http = new DefaultHttpContext();
        // Dapper takes the parameters from the owner's properties: the owner role becomes
        // tenant-wide (null establishment), and a cashier role is added on this site.
        await using (var db = await fx.DataSource.OpenConnectionAsync()) // owner everywhere, and cashier on this site
            await db.ExecuteAsync("""
                update user_roles set establishment_id = null where user_id = @UserId;
                insert into user_roles(user_id, role_id, tenant_id, establishment_id)
                select @UserId, id, @TenantId, @EstablishmentId from roles where tenant_id is null and code = 'cashier';
                """, owner);

        // A manager may not edit the owner, change the owner's credentials or make a waiter an
        // owner, and the manager's role list leaves out owner.
        Assert.Equal(403, (await directory.UpdateAsync(manager, owner.UserId, new UpdateUserRequest("X", "cashier", false), http)).StatusCode);
        Assert.Equal(403, (await directory.SetCredentialsAsync(manager, owner.UserId, new CredentialsRequest("new-password-1", null), http)).StatusCode);
        Assert.Equal(403, (await directory.UpdateAsync(manager, waiter.UserId, new UpdateUserRequest("Waiter", "owner", true), http)).StatusCode);
        Assert.DoesNotContain(await directory.RolesAsync(manager), r => r.Code == "owner");

        var list = await directory.ListAsync(manager);
        // The owner still lists as owner even with the extra cashier row, and can still sign in.
        Assert.Equal("owner", list.Single(u => u.Id == owner.UserId).RoleCode);
        Assert.Equal("waiter", list.Single(u => u.Id == waiter.UserId).RoleCode);
        Assert.IsType<AuthSucceeded>(await LoginAsync(owner));
    }

    [Fact]
    public async Task Created_users_sign_in_and_duplicates_or_protected_roles_are_refused()
    {
        var (tenant, site) = await SiteAsync(fx);
        var manager = await UserAsync(fx, tenant, site, "manager");
        var admin = new UserAdminService(fx.DataSource);
        var perms = new[] { Permissions.UserManage };
        var http = new DefaultHttpContext();
        var name = "new" + tenant.ToString("N")[..6];

        // A user created with a password and a PIN can sign in with the PIN and lists as a
        // cashier.
        var created = Assert.IsType<UserCreated>(await admin.CreateAsync(manager, perms, new CreateUserRequest(name, "Nouveau", "cashier", Password: Password, Pin: "1234"), http));
        Assert.IsType<AuthSucceeded>(await Auth().LoginWithPinAsync(new PinLoginRequest(site, name, "1234"), http));
        Assert.Equal("cashier", (await new UserDirectoryService(fx.DataSource).ListAsync(manager)).Single(u => u.Id == created.UserId).RoleCode);

        // The same username in upper case gives 409, so names are compared without case. An owner
        // role or access to all establishments gives 403, and a PIN that is not all digits gives
        // 400.
        Assert.Equal(409, Assert.IsType<UserRejected>(await admin.CreateAsync(manager, perms, new CreateUserRequest(name.ToUpperInvariant(), "Bis", "waiter"), http)).StatusCode);
        Assert.Equal(403, Assert.IsType<UserRejected>(await admin.CreateAsync(manager, perms, new CreateUserRequest("boss" + name, "Boss", "owner"), http)).StatusCode);
        Assert.Equal(403, Assert.IsType<UserRejected>(await admin.CreateAsync(manager, perms, new CreateUserRequest("all" + name, "Partout", "waiter", AllEstablishments: true), http)).StatusCode);
        Assert.Equal(400, Assert.IsType<UserRejected>(await admin.CreateAsync(manager, perms, new CreateUserRequest("pin" + name, "Pin", "waiter", Pin: "12ab"), http)).StatusCode);
    }
}
