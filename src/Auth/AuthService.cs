/*
 * Authenticates users of an establishment by password or PIN, adds an optional TOTP second step,
 * and issues HMAC-signed JWTs that are tied to rows in auth_sessions. LoginAsync checks the
 * establishment, the user, the lockout, the secret, the roles, the device and MFA, in that order.
 * A login that passes all of these goes to OpenSessionAsync, which resets the failure counters and
 * records the session and its audit entry in one transaction before CreateToken signs the claims.
 * A password login on an MFA account stops at a stored challenge, and VerifyMfaAsync later
 * consumes that challenge before it opens the session. All state lives in PostgreSQL, and the
 * static IsSessionActiveAsync, SigningKey and ValidationParameters take their inputs explicitly.
 */
using System.Security.Claims;
using Dapper;
using Npgsql;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Security;

namespace Melvavel.LocalApi.Auth;

public sealed class AuthService(NpgsqlDataSource dataSource, IOptions<AuthOptions> options, MfaService mfa)
{
    /// <summary>
    /// Caps the codes tried per MFA challenge. The cap is checked both when the challenge is read
    /// and in the conditional attempts update.
    /// </summary>
    const int MfaMaxAttempts = 5;
    /// <summary>
    /// Reused for blank input, unknown or inactive users and wrong secrets, so these failures look
    /// alike to the caller.
    /// </summary>
    const string InvalidMessage = "Identifiant ou secret incorrect.";

    /// <summary>
    /// Reads options.Value on every access rather than caching it.
    /// </summary>
    AuthOptions Opt => options.Value;

    /// <summary>
    /// The method string chooses which stored hash is checked, is stored as the session's
    /// auth_method, and decides the MFA path.
    /// </summary>
    public Task<AuthResult> LoginWithPasswordAsync(LoginRequest r, HttpContext http) =>
        LoginAsync(r.EstablishmentId, r.Username, r.Password, "password", http);

    public Task<AuthResult> LoginWithPinAsync(PinLoginRequest r, HttpContext http) =>
        LoginAsync(r.EstablishmentId, r.Username, r.Pin, "pin", http);

    async Task<AuthResult> LoginAsync(Guid establishmentId, string username, string secret, string method, HttpContext http)
    {
        // Rejects a blank username, an empty secret or a secret over 200 characters before
        // touching the database. A whitespace-only secret still passes, because only emptiness is
        // tested.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(secret) || secret.Length > 200) return new AuthFailed("invalid_credentials", InvalidMessage);

        await using var db = await dataSource.OpenConnectionAsync();
        // Only an establishment with status 'active' is found. When it is null, the user lookup is
        // skipped and the user stays null.
        var establishment = await db.QuerySingleOrDefaultAsync<EstablishmentRow>(
            "select id as Id, tenant_id as TenantId, name as Name from establishments\nwhere id = @establishmentId and status = 'active'", new { establishmentId });
        // Users are matched by trimmed, case-insensitive username within the establishment's
        // tenant, not within the establishment; access to the establishment itself is decided
        // later by roles.
        var user = establishment is null ? null : await db.QuerySingleOrDefaultAsync<UserRow>(
            """
            select id as Id, username as Username, display_name as DisplayName, password_hash as PasswordHash,
                   pin_hash as PinHash, status as Status, locked_until as LockedUntil, mfa_enabled_at as MfaEnabledAt
            from users where tenant_id = @TenantId and lower(username) = lower(@username)
            """, new { establishment.TenantId, username = username.Trim() });

        // Same answer for unknown / inactive / wrong secret: no account enumeration.
        if (establishment is null || user is null || user.Status != "active")
        {
            // The result is ignored; the verifier still runs on this path, as it does for a wrong
            // secret.
            SecretHasher.Verify(secret, null);
            // The reason is "unknown_user" whenever the user is null, which also covers an unknown
            // or inactive establishment.
            await AuditWriter.WriteAsync(db, null, "auth.failed", establishment?.TenantId, establishment?.Id, user?.Id,
                details: new { method, reason = user is null ? "unknown_user" : "inactive" }, http: http);
            return new AuthFailed("invalid_credentials", InvalidMessage);
        }

        // LockedUntil comes back with no DateTimeKind, so it is marked UTC before being compared
        // with UtcNow. While the lock lasts, the secret is not checked at all.
        if (user.LockedUntil is { } lockedUntil && DateTime.SpecifyKind(lockedUntil, DateTimeKind.Utc) > DateTime.UtcNow)
        {
            await AuditWriter.WriteAsync(db, null, "auth.locked", establishment.TenantId, establishment.Id, user.Id,
                details: new { method }, http: http);
            return new AuthFailed("locked", "Compte temporairement verrouillé après plusieurs échecs. Réessayez plus tard.");
        }

        // A PIN login checks pin_hash and a password login checks password_hash; the other column
        // is never consulted.
        var storedHash = method == "pin" ? user.PinHash : user.PasswordHash;
        if (!SecretHasher.Verify(secret, storedHash))
        {
            // One update increments failed_attempts and sets a lock when the new count reaches
            // MaxFailedAttempts. For example, with a maximum of 5 and 4 stored failures, 4+1 ≥ 5
            // locks for LockoutMinutes and returns true. The counter is reset only by a successful
            // session, so after the lock expires a sixth failure (6 ≥ 5) locks again at once.
            var locked = await db.ExecuteScalarAsync<bool>(
                """
                update users set
                  failed_attempts = failed_attempts + 1,
                  locked_until = case when failed_attempts + 1 >= @max
                                      then now() + make_interval(mins => @minutes) else locked_until end,
                  updated_at = now()
                where id = @Id
                returning locked_until is not null and locked_until > now()
                """,
                new { max = Opt.MaxFailedAttempts, minutes = Opt.LockoutMinutes, user.Id });
            // The audit records whether this failure produced the lock, so the lock-triggering
            // attempt can be told apart.
            await AuditWriter.WriteAsync(db, null, "auth.failed", establishment.TenantId, establishment.Id, user.Id,
                details: new { method, reason = "bad_secret", locked }, http: http);
            return locked
                ? new AuthFailed("locked", "Compte temporairement verrouillé après plusieurs échecs. Réessayez plus tard.")
                : new AuthFailed("invalid_credentials", InvalidMessage);
        }

        // A correct secret is not enough: with no role in this tenant for this establishment (or
        // tenant-wide), login fails, and the failure counter is left unchanged.
        var (roles, permissions) = await LoadAccessAsync(db, user.Id, establishment.TenantId, establishment.Id);
        if (roles.Count == 0)
        {
            await AuditWriter.WriteAsync(db, null, "access.denied", establishment.TenantId, establishment.Id, user.Id,
                details: new { method, reason = "no_role_for_establishment" }, http: http);
            return new AuthFailed("no_access", "Aucun rôle ne vous donne accès à cet établissement.");
        }

        // A device header that matches no usable device is audited but does not stop the login.
        // The device-requirement check below decides the outcome.
        var (device, deviceHeaderPresent) = await DeviceService.ResolveAsync(db, http, establishment.Id);
        if (deviceHeaderPresent && device is null)
            await AuditWriter.WriteAsync(db, null, "device.rejected", establishment.TenantId, establishment.Id, user.Id,
                details: new { method, reason = "unknown_or_revoked_device" }, http: http);
        // Owner and superadmin roles may still log in without an enrolled device when one is
        // required, with an audit entry. Every other role is refused.
        if (device is null && await DeviceService.RequireDeviceAsync(db, establishment.Id))
        {
            if (!roles.Contains("owner") && !roles.Contains("superadmin"))
            {
                await AuditWriter.WriteAsync(db, null, "access.denied", establishment.TenantId, establishment.Id, user.Id,
                    details: new { method, reason = "device_required" }, http: http);
                return new AuthFailed("device_required",
                    "Cet appareil n'est pas enregistré. Demandez un code d'enregistrement au responsable (Paramètres → Sécurité).");
            }
            await AuditWriter.WriteAsync(db, null, "auth.unenrolled_device", establishment.TenantId, establishment.Id, user.Id,
                details: new { method }, http: http);
        }

        // For MFA accounts, a PIN login succeeds only from a resolved device and then skips the
        // code. A password login always gets a challenge, even from a device, and no session is
        // opened yet.
        if (user.MfaEnabledAt is not null)
        {
            // PIN fast login on an enrolled device stays password-free.
            if (method == "pin" && device is null)
                return new AuthFailed("mfa_required",
                    "Ce compte est protégé par la double authentification : connectez-vous avec le mot de passe et le code, ou depuis un appareil enregistré.");
            if (method == "password")
            {
                // The challenge lasts five minutes and stores the resolved device, so the session
                // opened after verification is bound to the same device.
                var challengeId = Guid.NewGuid();
                var challengeExpires = DateTimeOffset.UtcNow.AddMinutes(5);
                await db.ExecuteAsync(
                    """
                    insert into mfa_challenges(id, tenant_id, establishment_id, user_id, device_id, expires_at, ip_address)
                    values (@challengeId, @TenantId, @establishmentId, @userId, @deviceId, @challengeExpires, @ip)
                    """,
                    new { challengeId, establishment.TenantId, establishmentId = establishment.Id, userId = user.Id, deviceId = device?.Id, challengeExpires, ip = http.Connection.RemoteIpAddress?.ToString() });
                return new AuthMfaRequired(challengeId, challengeExpires);
            }
        }

        // Reached by accounts without MFA and by PIN logins on a device for MFA accounts. The
        // session is recorded with mfa false.
        var success = await OpenSessionAsync(db, establishment, user, roles, permissions, method, device, mfa: false, http);
        return new AuthSucceeded(success);
    }

    /// <summary>
    /// Completes a password login for an MFA account. The challenge's expiry and use state are
    /// evaluated by the database clock in the Usable column.
    /// </summary>
    public async Task<AuthResult> VerifyMfaAsync(MfaVerifyRequest r, HttpContext http)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var challenge = await db.QuerySingleOrDefaultAsync<ChallengeRow>(
            """
            select c.id as Id, c.user_id as UserId, c.establishment_id as EstablishmentId, c.device_id as DeviceId,
                   c.attempts as Attempts, (c.used_at is null and c.expires_at > now()) as Usable
            from mfa_challenges c where c.id = @ChallengeId
            """, new { r.ChallengeId });
        // An unknown, used or expired challenge, or one whose attempts are already at the limit,
        // all give the same "expired" answer.
        if (challenge is null || !challenge.Usable || challenge.Attempts >= MfaMaxAttempts)
            return new AuthFailed("invalid_credentials", "Étape expirée : reconnectez-vous avec votre mot de passe.");

        // QuerySingleAsync throws if the establishment or user row no longer exists.
        var establishment = await db.QuerySingleAsync<EstablishmentRow>(
            "select id as Id, tenant_id as TenantId, name as Name from establishments where id = @EstablishmentId", new { challenge.EstablishmentId });
        var user = await db.QuerySingleAsync<UserRow>(
            """
            select id as Id, username as Username, display_name as DisplayName, status as Status, locked_until as LockedUntil,
                   mfa_enabled_at as MfaEnabledAt, mfa_secret as MfaSecret, mfa_last_step as MfaLastStep
            from users where id = @UserId
            """, new { challenge.UserId });
        // Only an active user with a stored MFA secret can go on. The hashes are not loaded here,
        // so those properties stay null.
        if (user.Status != "active" || user.MfaSecret is null)
            return new AuthFailed("invalid_credentials", InvalidMessage);

        // The attempt is counted before the code is checked, in one conditional update, so
        // verifications sent at the same moment cannot check more than five codes between them.
        var attempts = await db.ExecuteScalarAsync<int?>("update mfa_challenges set attempts = attempts + 1 where id = @Id and attempts < @MfaMaxAttempts returning attempts", new { challenge.Id, MfaMaxAttempts });
        // Null means the conditional update matched nothing because concurrent requests used up
        // the attempts after this challenge was read.
        if (attempts is null)
            return new AuthFailed("invalid_credentials", "Trop d'essais : reconnectez-vous avec votre mot de passe.");
        // The stored secret is unprotected before checking, and the last accepted step is passed
        // in. The matched step comes back in step. If this increment returned 5, the reply is "too
        // many"; if it returned 3, the reply is "incorrect".
        if (!Totp.Verify(mfa.Unprotect(user.MfaSecret), r.Code, DateTimeOffset.UtcNow, user.MfaLastStep, out var step))
        {
            await AuditWriter.WriteAsync(db, null, "auth.mfa_failed", establishment.TenantId, establishment.Id, user.Id, details: new { attempts }, http: http);
            return new AuthFailed("invalid_credentials", attempts >= MfaMaxAttempts
                ? "Trop d'essais : reconnectez-vous avec votre mot de passe."
                : "Code incorrect. Saisissez le code affiché par votre application d'authentification.");
        }

        // Consume the challenge and reject code reuse, then persist the accepted step.
        var consumed = await db.ExecuteAsync("update mfa_challenges set used_at = now() where id = @Id and used_at is null;", new { challenge.Id });
        // Advances only to a strictly later step, so a code for the same or an earlier step than
        // the last accepted one is refused. The challenge was already consumed above, so after
        // this refusal a new password login is needed.
        var advanced = await db.ExecuteAsync("update users set mfa_last_step = @step where id = @Id and (mfa_last_step is null or mfa_last_step < @step)", new { step, user.Id });
        if (consumed == 0 || advanced == 0)
            return new AuthFailed("invalid_credentials", "Code déjà utilisé : attendez le code suivant.");

        // Roles are loaded again because they may have changed since the challenge was issued.
        var (roles, permissions) = await LoadAccessAsync(db, user.Id, establishment.TenantId, establishment.Id);
        if (roles.Count == 0)
            return new AuthFailed("no_access", "Aucun rôle ne vous donne accès à cet établissement.");

        // The device is reattached only if it is still active. A device revoked in the meantime
        // gives a session with no device binding rather than a failure.
        DeviceIdentity? device = null;
        if (challenge.DeviceId is { } deviceId)
            device = await db.QuerySingleOrDefaultAsync<DeviceIdentity>("select id as Id, name as Name, device_type as DeviceType from devices where id = @deviceId and status = 'active'", new { deviceId });

        // Recorded as a password login with mfa true.
        var success = await OpenSessionAsync(db, establishment, user, roles, permissions, "password", device, mfa: true, http);
        return new AuthSucceeded(success);
    }

    /// <summary>
    /// The counter reset, the session row and the login audit share one transaction. The token is
    /// signed only after commit, so a failed commit yields no token. The token and the session
    /// share the same expiry of SessionHours.
    /// </summary>
    async Task<LoginSuccess> OpenSessionAsync(NpgsqlConnection db, EstablishmentRow establishment, UserRow user,
        List<string> roles, List<string> permissions, string method, DeviceIdentity? device, bool mfa, HttpContext http)
    {
        var sessionId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var expiresAt = now.AddHours(Opt.SessionHours);
        await using var tx = await db.BeginTransactionAsync();
        // Clears failed_attempts and any lock, since only a full success reaches here.
        await db.ExecuteAsync("update users set failed_attempts = 0, locked_until = null, last_login_at = now(), updated_at = now()\nwhere id = @Id",
            new { user.Id }, transaction: tx);
        // The user agent is cut to 300 characters, and an absent header is stored as null.
        await db.ExecuteAsync(
            """
            insert into auth_sessions(id, tenant_id, user_id, establishment_id, auth_method,
                                      created_at, expires_at, ip_address, user_agent, device_id, mfa)
            values (@sessionId, @TenantId, @userId, @establishmentId, @method, @now, @expiresAt, @ip, @agent, @deviceId, @mfa)
            """,
            new
            {
                sessionId, establishment.TenantId, userId = user.Id, establishmentId = establishment.Id, method,
                now, expiresAt, ip = http.Connection.RemoteIpAddress?.ToString(),
                agent = Truncate(http.Request.Headers.UserAgent.ToString(), 300), deviceId = device?.Id, mfa
            }, transaction: tx);
        await AuditWriter.WriteAsync(db, tx, "auth.login", establishment.TenantId, establishment.Id, user.Id,
            "auth_session", sessionId, new { method, mfa, device = device?.Name }, http);
        await tx.CommitAsync();

        var info = new UserInfo(user.Id, user.Username, user.DisplayName, establishment.TenantId, establishment.Id,
            establishment.Name, roles, permissions);
        // The session id goes into the token's sid claim, which IsSessionActiveAsync later checks
        // against this row.
        var token = CreateToken(info, sessionId, now, expiresAt);
        return new LoginSuccess(token, expiresAt, info, device?.Id, device?.Name);
    }

    /// <summary>
    /// Revokes only a session not already revoked, so revoked_at keeps the first logout time. The
    /// audit entry is written either way.
    /// </summary>
    public async Task LogoutAsync(CurrentUser user, HttpContext http)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await db.ExecuteAsync("update auth_sessions set revoked_at = now() where id = @SessionId and revoked_at is null", new { user.SessionId });
        await AuditWriter.WriteAsync(db, null, "auth.logout", user.TenantId, user.EstablishmentId, user.UserId, "auth_session", user.SessionId, http: http);
    }

    /// <summary>
    /// Rebuilds the profile from the database with current roles, which may differ from the token's
    /// claims. Returns null if the user is not in the tenant or the establishment belongs to
    /// another tenant.
    /// </summary>
    public async Task<UserInfo?> GetCurrentAsync(CurrentUser current)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var row = await db.QuerySingleOrDefaultAsync<MeRow>(
            """
            select u.username as Username, u.display_name as DisplayName, e.name as EstablishmentName
            from users u join establishments e on e.id = @EstablishmentId and e.tenant_id = u.tenant_id
            where u.id = @UserId and u.tenant_id = @TenantId
            """, new { current.UserId, current.TenantId, current.EstablishmentId });
        if (row is null) return null;
        var (roles, permissions) = await LoadAccessAsync(db, current.UserId, current.TenantId, current.EstablishmentId);
        return new UserInfo(current.UserId, row.Username, row.DisplayName, current.TenantId, current.EstablishmentId,
            row.EstablishmentName, roles, permissions);
    }

    // Rejects tokens whose session was revoked, expired or whose user was deactivated; a
    // device-bound session also dies with its device.
    public static async Task<bool> IsSessionActiveAsync(NpgsqlDataSource dataSource, Guid sessionId)
    {
        // An unknown session id simply yields false.
        await using var db = await dataSource.OpenConnectionAsync();
        return await db.ExecuteScalarAsync<bool>(
            """
            select exists(
              select 1 from auth_sessions s join users u on u.id = s.user_id
              where s.id = @sessionId and s.revoked_at is null and s.expires_at > now() and u.status = 'active'
                and (s.device_id is null or exists(select 1 from devices d where d.id = s.device_id and d.status = 'active')))
            """, new { sessionId });
    }

    /// <summary>
    /// Both queries share one filter. An assignment with a null establishment applies to every
    /// establishment of the tenant, and a role with a null tenant is global. Results are distinct
    /// and sorted.
    /// </summary>
    public static async Task<(List<string> Roles, List<string> Permissions)> LoadAccessAsync(NpgsqlConnection db, Guid userId, Guid tenantId, Guid establishmentId)
    {
        var args = new { userId, tenantId, establishmentId };
        var roles = (await db.QueryAsync<string>(
            "select distinct r.code from user_roles ur join roles r on r.id = ur.role_id\nwhere ur.user_id = @userId and ur.tenant_id = @tenantId\n  and (ur.establishment_id is null or ur.establishment_id = @establishmentId)\n  and (r.tenant_id is null or r.tenant_id = @tenantId) order by 1", args)).ToList();
        // The permission query reuses the role filter text and inserts the role_permissions join
        // with Replace. Edits to that filter must keep the exact substring "from user_roles ur" or
        // the join disappears.
        var permissions = (await db.QueryAsync<string>(
            "select distinct rp.permission_code " +
            "from user_roles ur join roles r on r.id = ur.role_id\nwhere ur.user_id = @userId and ur.tenant_id = @tenantId\n  and (ur.establishment_id is null or ur.establishment_id = @establishmentId)\n  and (r.tenant_id is null or r.tenant_id = @tenantId)".Replace("from user_roles ur", "from user_roles ur join role_permissions rp on rp.role_id = ur.role_id") + " order by 1", args)).ToList();
        return (roles, permissions);
    }

    /// <summary>
    /// Adds one "role" claim per role and one "perm" claim per permission, so token size grows with
    /// the permission count. The token is signed with HMAC-SHA256.
    /// </summary>
    string CreateToken(UserInfo user, Guid sessionId, DateTimeOffset now, DateTimeOffset expiresAt)
    {
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new("tid", user.TenantId.ToString()),
            new("eid", user.EstablishmentId.ToString()),
            new("sid", sessionId.ToString()),
            new("name", user.DisplayName)
        };
        claims.AddRange(user.Roles.Select(r => new Claim("role", r)));
        claims.AddRange(user.Permissions.Select(p => new Claim("perm", p)));

        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = Opt.Issuer,
            Audience = Opt.Audience,
            Subject = new ClaimsIdentity(claims),
            IssuedAt = now.UtcDateTime,
            NotBefore = now.UtcDateTime,
            Expires = expiresAt.UtcDateTime,
            SigningCredentials = new SigningCredentials(SigningKey(Opt), SecurityAlgorithms.HmacSha256)
        };
        return new JsonWebTokenHandler().CreateToken(descriptor);
    }

    /// <summary>
    /// The minimum is 32 UTF-8 bytes, not characters; for example, 16 two-byte characters pass. A
    /// short or missing key throws both when signing and when building the validation parameters.
    /// </summary>
    public static SymmetricSecurityKey SigningKey(AuthOptions options)
    {
        if (string.IsNullOrEmpty(options.SigningKey) || System.Text.Encoding.UTF8.GetByteCount(options.SigningKey) < 32)
            throw new InvalidOperationException("Auth:SigningKey doit contenir au moins 32 caractères.");
        return new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(options.SigningKey));
    }

    /// <summary>Checks what CreateToken writes: issuer, audience, key and lifetime.</summary>
    public static TokenValidationParameters ValidationParameters(AuthOptions options) => new()
    {
        ValidateIssuer = true,
        ValidIssuer = options.Issuer,
        ValidateAudience = true,
        ValidAudience = options.Audience,
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = SigningKey(options),
        ValidateLifetime = true,
        ClockSkew = TimeSpan.FromMinutes(1),
        NameClaimType = "name",
        RoleClaimType = "role"
    };

    /// <summary>
    /// Null or empty becomes null; otherwise the first max characters are kept.
    /// </summary>
    static string? Truncate(string? value, int max) =>
        string.IsNullOrEmpty(value) ? null : value.Length <= max ? value : value[..max];

    /// <summary>
    /// Dapper fills these rows through the column aliases in the SQL, so the aliases must keep
    /// matching the property names.
    /// </summary>
    sealed class EstablishmentRow
    {
        public Guid Id { get; set; }
        public Guid TenantId { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Shared by the login and MFA queries, each of which selects only some columns. The rest keep
    /// their defaults, so MfaSecret is null during a password login and the hashes are null during
    /// verification.
    /// </summary>
    sealed class UserRow
    {
        public Guid Id { get; set; }
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? PasswordHash { get; set; }
        public string? PinHash { get; set; }
        public string Status { get; set; } = "";
        public DateTime? LockedUntil { get; set; }
        public DateTime? MfaEnabledAt { get; set; }
        public string? MfaSecret { get; set; }
        public long? MfaLastStep { get; set; }
    }

    /// <summary>
    /// Usable is computed in SQL from used_at and expires_at and is not a stored column.
    /// </summary>
    sealed class ChallengeRow
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public Guid EstablishmentId { get; set; }
        public Guid? DeviceId { get; set; }
        public int Attempts { get; set; }
        public bool Usable { get; set; }
    }

    /// <summary>
    /// Holds the joined user and establishment names for GetCurrentAsync.
    /// </summary>
    sealed class MeRow
    {
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string EstablishmentName { get; set; } = "";
    }
}
