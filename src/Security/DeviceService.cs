using System.Security.Cryptography;
using System.Text;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Settings;

namespace Melvavel.LocalApi.Security;

/// <summary>
/// Postes enrôlés : un responsable émet un code à usage unique, le poste l'échange contre son
/// identité (id + clé, dont seul le hash est gardé) et la présente ensuite à chaque connexion dans les
/// en-têtes <c>X-Device-Id</c> / <c>X-Device-Key</c>. Les réglages de sécurité du site (poste enrôlé
/// exigé, hôte publié) vivent dans <c>establishment_settings.settings → security</c>.
/// </summary>
public sealed class DeviceService(NpgsqlDataSource dataSource, TlsInfo tls)
{
    public const string IdHeader = "X-Device-Id";
    public const string KeyHeader = "X-Device-Key";
    const int CodeMinutes = 15;
    const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    const string ListSql = """
        select d.id as Id, d.name as Name, d.device_type as DeviceType, d.status as Status, d.created_at as CreatedAt,
               d.last_seen_at as LastSeenAt, d.last_ip as LastIp, d.app_version as AppVersion, u.display_name as EnrolledBy,
               d.revoked_at as RevokedAt, d.revoke_reason as RevokeReason,
               (select count(*)::int from auth_sessions s where s.device_id = d.id and s.revoked_at is null and s.expires_at > now()) as ActiveSessions,
               exists(select 1 from auth_sessions s where s.id = @SessionId and s.device_id = d.id) as IsCurrent
        from devices d left join users u on u.id = d.enrolled_by
        where d.establishment_id = @EstablishmentId
        """;

    /// <summary>
    /// The device named by the request headers, when it is active in this establishment and its key
    /// matches; HeaderPresent tells whether the request named a device at all.
    /// </summary>
    public static async Task<(DeviceIdentity? Device, bool HeaderPresent)> ResolveAsync(NpgsqlConnection db, HttpContext http, Guid establishmentId)
    {
        var idText = http.Request.Headers[IdHeader].ToString();
        var key = http.Request.Headers[KeyHeader].ToString();
        if (idText.Length == 0 && key.Length == 0) return (null, false);
        var device = Guid.TryParse(idText, out var id)
            ? await db.QuerySingleOrDefaultAsync<DeviceIdentity>(
                "select id as Id, name as Name, device_type as DeviceType, secret_hash as SecretHash from devices where id = @id and establishment_id = @establishmentId and status = 'active'",
                new { id, establishmentId })
            : null;
        if (!SecretHasher.Verify(key, device?.SecretHash)) return (null, true);
        await db.ExecuteAsync("update devices set last_seen_at = now(), last_ip = @ip where id = @id",
            new { id, ip = http.Connection.RemoteIpAddress?.ToString() });
        return (device, true);
    }

    public static async Task<bool> RequireDeviceAsync(NpgsqlConnection db, Guid establishmentId) =>
        await db.ExecuteScalarAsync<bool?>(
            "select (settings -> 'security' ->> 'requireEnrolledDevice')::boolean from establishment_settings where establishment_id = @establishmentId",
            new { establishmentId }) ?? false;

    public async Task<Outcome<EnrolledDevice>> EnrollAsync(EnrollRequest r, HttpContext http)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        var code = await db.QuerySingleOrDefaultAsync<CodeRow>(
            """
            select c.id as Id, c.tenant_id as TenantId, c.establishment_id as EstablishmentId, c.name as Name,
                   c.device_type as DeviceType, c.created_by as CreatedBy, e.name as EstablishmentName
            from device_enrollment_codes c join establishments e on e.id = c.establishment_id
            where c.code_hash = @hash and c.used_at is null and c.expires_at > now()
            for update of c
            """, new { hash = CodeHash(r.Code ?? "") }, tx);
        if (code is null) return Outcome<EnrolledDevice>.BadRequest("Code d'enregistrement invalide ou expiré.");

        var deviceId = Guid.NewGuid();
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        await db.ExecuteAsync(
            """
            insert into devices(id, tenant_id, establishment_id, name, device_type, status, secret_hash, app_version, enrolled_by, last_ip)
            values (@deviceId, @TenantId, @EstablishmentId, @Name, @DeviceType, 'active', @hash, @appVersion, @CreatedBy, @ip)
            """,
            new { deviceId, code.TenantId, code.EstablishmentId, code.Name, code.DeviceType, hash = SecretHasher.Hash(key),
                  appVersion = r.AppVersion, code.CreatedBy, ip = http.Connection.RemoteIpAddress?.ToString() }, tx);
        await db.ExecuteAsync("update device_enrollment_codes set used_at = now() where id = @Id", new { code.Id }, tx);
        await AuditWriter.WriteAsync(db, tx, "device.enrolled", code.TenantId, code.EstablishmentId, null, "device", deviceId,
            new { code.Name, code.DeviceType, r.AppVersion }, http);
        await tx.CommitAsync();
        return Outcome<EnrolledDevice>.Ok(new EnrolledDevice(deviceId, key, code.Name, code.DeviceType, code.EstablishmentId,
            code.EstablishmentName, tls.Fingerprint ?? "", tls.SpkiPin ?? ""), 201);
    }

    public async Task<IReadOnlyList<DeviceDto>> ListAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return (await db.QueryAsync<DeviceDto>(ListSql + " order by d.status, d.name", new { user.EstablishmentId, user.SessionId })).ToList();
    }

    public async Task<Outcome<EnrollmentCode>> CreateCodeAsync(CurrentUser user, EnrollmentCodeRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name))
            return Outcome<EnrollmentCode>.BadRequest("Nom du poste obligatoire.");
        if (string.IsNullOrWhiteSpace(r.DeviceType))
            return Outcome<EnrollmentCode>.BadRequest("Type de poste obligatoire.");

        var code = string.Concat(Enumerable.Range(0, 8).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]));
        var id = Guid.NewGuid();
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(CodeMinutes);
        await using var db = await dataSource.OpenConnectionAsync();
        await db.ExecuteAsync(
            """
            insert into device_enrollment_codes(id, tenant_id, establishment_id, code_hash, name, device_type, expires_at, created_by)
            values (@id, @TenantId, @EstablishmentId, @hash, @name, @type, @expiresAt, @UserId)
            """,
            new { id, user.TenantId, user.EstablishmentId, hash = CodeHash(code), name = r.Name.Trim(), type = r.DeviceType.Trim(), expiresAt, user.UserId });
        var host = await PublicHostAsync(db, user.EstablishmentId) ?? tls.PublicHost;
        var uri = $"melvavel://enroll?code={code}" + (tls.Enabled && host is not null
            ? $"&h={Uri.EscapeDataString(host)}&p={tls.HttpsPort}&fp={Uri.EscapeDataString(tls.Fingerprint ?? "")}" : "");
        return Outcome<EnrollmentCode>.Ok(new EnrollmentCode(id, code, r.Name.Trim(), r.DeviceType.Trim(), expiresAt, uri), 201);
    }

    /// <summary>The device's sessions die with it (AuthService.IsSessionActiveAsync checks its status).</summary>
    public async Task<Outcome<DeviceDto>> RevokeAsync(CurrentUser user, Guid id, RevokeDeviceRequest r, HttpContext http)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        var revoked = await db.ExecuteAsync(
            """
            update devices set status = 'revoked', revoked_at = now(), revoke_reason = @reason
            where id = @id and establishment_id = @EstablishmentId and status = 'active'
            """, new { id, user.EstablishmentId, reason = r.Reason?.Trim() }, tx);
        if (revoked > 0)
            await AuditWriter.WriteAsync(db, tx, "device.revoked", user.TenantId, user.EstablishmentId, user.UserId, "device", id,
                new { reason = r.Reason }, http);
        await tx.CommitAsync();
        var device = await db.QuerySingleOrDefaultAsync<DeviceDto>(ListSql + " and d.id = @id", new { id, user.EstablishmentId, user.SessionId });
        return device is null ? Outcome<DeviceDto>.NotFound("Poste introuvable.") : Outcome<DeviceDto>.Ok(device);
    }

    public async Task<SecuritySettings> GetSettingsAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return await SettingsAsync(db, user.EstablishmentId);
    }

    public async Task<Outcome<SecuritySettings>> SetSettingsAsync(CurrentUser user, SecuritySettingsInput input, HttpContext http)
    {
        var host = string.IsNullOrWhiteSpace(input.PublicHost) ? null : input.PublicHost.Trim();
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        await SettingsService.PatchAsync(db, tx, user, new { security = new { input.RequireEnrolledDevice, publicHost = host } });
        await AuditWriter.WriteAsync(db, tx, "security.settings", user.TenantId, user.EstablishmentId, user.UserId,
            "establishment", user.EstablishmentId, new { input.RequireEnrolledDevice, publicHost = host }, http);
        await tx.CommitAsync();
        return Outcome<SecuritySettings>.Ok(await SettingsAsync(db, user.EstablishmentId));
    }

    async Task<SecuritySettings> SettingsAsync(NpgsqlConnection db, Guid establishmentId) =>
        new(await RequireDeviceAsync(db, establishmentId), await PublicHostAsync(db, establishmentId) ?? tls.PublicHost,
            tls.Enabled, tls.HttpsPort, tls.Fingerprint, tls.SpkiPin, tls.NotAfter);

    static Task<string?> PublicHostAsync(NpgsqlConnection db, Guid establishmentId) =>
        db.ExecuteScalarAsync<string?>(
            "select settings -> 'security' ->> 'publicHost' from establishment_settings where establishment_id = @establishmentId",
            new { establishmentId });

    static string CodeHash(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant())));

    sealed class CodeRow
    {
        public Guid Id { get; set; }
        public Guid TenantId { get; set; }
        public Guid EstablishmentId { get; set; }
        public string Name { get; set; } = "";
        public string DeviceType { get; set; } = "";
        public Guid CreatedBy { get; set; }
        public string EstablishmentName { get; set; } = "";
    }
}
