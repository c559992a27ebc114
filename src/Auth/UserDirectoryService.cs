/*
 * Administers the user accounts of the caller's tenant at the caller's establishment. It lists
 * users with one effective role each, lists the roles that can be assigned, and changes a user's
 * name, status, role or credentials. Each write first resolves its target through TargetAsync,
 * which reuses ListAsync, so users outside this establishment, the caller and protected-role
 * holders are refused before any update. Each write runs in one transaction that updates the user,
 * revokes open sessions where required and writes an audit entry. After commit, the row is re-read
 * through ListAsync to build the response.
 */
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Auth;

/// <summary>Administration des utilisateurs du poste. Tout est borné à l'établissement courant.</summary>
public sealed partial class UserDirectoryService
{
    /// <summary>
    /// Each method opens and disposes its own connection from this data source, so no connection or
    /// transaction is shared between calls.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    public UserDirectoryService(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    /// <summary>
    /// The whole string must be 4 to 8 ASCII digits: "0123" and "12345678" match, while "123",
    /// "12a4" and "123456789" do not.
    /// </summary>
    [GeneratedRegex("^[0-9]{4,8}$")]
    internal static partial Regex PinPattern();

    /// <summary>
    /// These codes make a user non-editable, untargetable and unassignable here. RolesAsync filters
    /// the same two codes in its SQL, so a change to this list has to be made there too.
    /// </summary>
    internal static readonly string[] ProtectedRoles = ["superadmin", "owner"];

    public async Task<List<UserListItem>> ListAsync(CurrentUser user)
    {
        await using var db = await _dataSource.OpenConnectionAsync();
        // distinct on keeps one row per user; a protected role wins first, so an owner who also
        // holds a site role stays protected; then ordering establishment_id nulls last makes a role
        // for this establishment win over a tenant-wide one, so AllEstablishments is true only
        // when the user has no role specific to this site.
        var rows = (await db.QueryAsync<UserListItem>("""
            select distinct on (u.id)
                   u.id as Id, u.username as Username, u.display_name as DisplayName, u.status as Status,
                   r.code as RoleCode, r.name as RoleName, (ur.establishment_id is null) as AllEstablishments,
                   (u.password_hash is not null) as HasPassword, (u.pin_hash is not null) as HasPin,
                   (u.mfa_enabled_at is not null) as HasMfa, u.last_login_at as LastLoginAt, u.locked_until as LockedUntil
            from users u
            join user_roles ur on ur.user_id = u.id
            join roles r on r.id = ur.role_id
            where u.tenant_id = @TenantId and (ur.establishment_id = @EstablishmentId or ur.establishment_id is null)
            order by u.id, r.code = any(@ProtectedRoles) desc, ur.establishment_id nulls last
            """, new { TenantId = user.TenantId, EstablishmentId = user.EstablishmentId, ProtectedRoles })).ToList();

        foreach (var r in rows)
        {
            // Editable repeats the self and protected-role checks in TargetAsync, so the list
            // shows the same verdict that a write would give.
            r.IsSelf = r.Id == user.UserId;
            r.Editable = !r.IsSelf && !ProtectedRoles.Contains(r.RoleCode);
        }
        // false sorts before true, so active and locked users come before disabled ones, and each
        // group is ordered by display name ignoring case.
        return rows.OrderBy(r => r.Status == "disabled").ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Rôles attribuables par cet utilisateur (ceux du tenant + rôles système courants) et leurs permissions.</summary>
    public async Task<List<RoleItem>> RolesAsync(CurrentUser user)
    {
        await using var db = await _dataSource.OpenConnectionAsync();
        // The left join keeps a role that has no permissions, as a single row with a null
        // permission code.
        var rows = await db.QueryAsync<(string Code, string Name, string? Permission)>("""
            select r.code, r.name, rp.permission_code
            from roles r left join role_permissions rp on rp.role_id = r.id
            where (r.tenant_id is null or r.tenant_id = @TenantId) and r.code not in ('superadmin','owner')
            order by r.name, rp.permission_code
            """, new { TenantId = user.TenantId });
        // GroupBy keeps first-appearance order, so roles stay sorted by name, and a role whose
        // only row has a null permission gets an empty list.
        return rows.GroupBy(r => (r.Code, r.Name)).Select(g => new RoleItem
        {
            Code = g.Key.Code,
            Name = g.Key.Name,
            Permissions = g.Where(x => x.Permission is not null).Select(x => x.Permission!).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Exactly one of the two tuple items is set: the target on success, or an error outcome ready
    /// to return.
    /// </summary>
    private async Task<(UserListItem? User, Outcome<UserListItem>? Error)> TargetAsync(CurrentUser user, Guid id)
    {
        // A user whose roles are all tied to another establishment is absent from this list, so it
        // is reported as not found.
        var target = (await ListAsync(user)).FirstOrDefault(u => u.Id == id);
        if (target is null) return (null, Outcome<UserListItem>.NotFound("Utilisateur introuvable dans cet établissement."));
        if (target.IsSelf) return (null, Outcome<UserListItem>.Forbidden("Vous ne pouvez pas modifier votre propre compte ici."));
        if (ProtectedRoles.Contains(target.RoleCode)) return (null, Outcome<UserListItem>.Forbidden("Le compte propriétaire ne se modifie pas ici."));
        return (target, null);
    }

    public async Task<Outcome<UserListItem>> UpdateAsync(CurrentUser user, Guid id, UpdateUserRequest r, HttpContext http)
    {
        // The name is checked after trimming, so an all-space name is rejected and 200 visible
        // characters with surrounding spaces pass.
        if (string.IsNullOrWhiteSpace(r.DisplayName) || r.DisplayName.Trim().Length > 200)
            return Outcome<UserListItem>.BadRequest("Nom affiché obligatoire (200 caractères maximum).");
        // A null role code is checked as "". It then matches no role below and ends as "Rôle
        // inconnu".
        if (ProtectedRoles.Contains(r.RoleCode ?? ""))
            return Outcome<UserListItem>.Forbidden("Ce rôle ne peut pas être attribué ici.");

        var (target, error) = await TargetAsync(user, id);
        if (error is not null) return error;

        await using var db = await _dataSource.OpenConnectionAsync();
        // If a tenant role and a system role share the code, the tenant's own role is picked,
        // because null tenant_id sorts last.
        var roleId = await db.QuerySingleOrDefaultAsync<Guid?>("""
            select id from roles where code = @RoleCode and (tenant_id is null or tenant_id = @TenantId)
            order by tenant_id nulls last limit 1
            """, new { r.RoleCode, TenantId = user.TenantId });
        if (roleId is null) return Outcome<UserListItem>.BadRequest("Rôle inconnu.");

        await using var tx = await db.BeginTransactionAsync();
        // failed_attempts is reset only when a user who was not active is reactivated; an active
        // user saved as active keeps the counter. locked_until is cleared whenever IsActive is
        // true, and disabling leaves any lock in place.
        await db.ExecuteAsync("""
            update users set display_name = @name,
              status = case when @IsActive then 'active' else 'disabled' end,
              failed_attempts = case when @IsActive and status <> 'active' then 0 else failed_attempts end,
              locked_until = case when @IsActive then null else locked_until end,
              version = version + 1, updated_at = now()
            where id = @id and tenant_id = @TenantId
            """, new { id, name = r.DisplayName.Trim(), r.IsActive, TenantId = user.TenantId }, tx);
        // Every role row visible here is updated, both the site-specific one and a tenant-wide
        // one, so a user with both ends up with the new role on each.
        await db.ExecuteAsync("""
            update user_roles set role_id = @roleId
            where user_id = @id and tenant_id = @TenantId and (establishment_id = @EstablishmentId or establishment_id is null)
            """, new { id, roleId, TenantId = user.TenantId, user.EstablishmentId }, tx);
        // Disabling or changing the role revokes open sessions, so tokens still carrying the old
        // role or permission claims stop working. Because this runs in the same transaction, a
        // rollback undoes it.
        if (!r.IsActive || target!.RoleCode != r.RoleCode) await RevokeSessionsAsync(db, tx, id);
        await AuditWriter.WriteAsync(db, tx, "user.update", user.TenantId, user.EstablishmentId, user.UserId, "user", id,
            new { role = target!.RoleCode, newRole = r.RoleCode, r.IsActive }, http);
        await tx.CommitAsync();
        // The list is re-read after commit so the response reflects the stored status, role and
        // flags.
        var updated = await ListAsync(user);
        return Outcome<UserListItem>.Ok(updated.First(u => u.Id == id));
    }

    public async Task<Outcome<UserListItem>> SetCredentialsAsync(CurrentUser user, Guid id, CredentialsRequest r, HttpContext http)
    {
        // Either credential or both may be given; an empty string counts as not given and leaves
        // that secret unchanged.
        if (string.IsNullOrEmpty(r.Password) && string.IsNullOrEmpty(r.Pin))
            return Outcome<UserListItem>.BadRequest("Indiquez un nouveau mot de passe ou un nouveau PIN.");
        if (!string.IsNullOrEmpty(r.Password) && (r.Password.Length < 8 || r.Password.Length > 200))
            return Outcome<UserListItem>.BadRequest("Mot de passe : 8 à 200 caractères.");
        if (!string.IsNullOrEmpty(r.Pin) && !PinPattern().IsMatch(r.Pin))
            return Outcome<UserListItem>.BadRequest("PIN : 4 à 8 chiffres.");

        var (_, error) = await TargetAsync(user, id);
        if (error is not null) return error;

        await using var db = await _dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // coalesce keeps the existing hash when its parameter is null. Any credential change
        // clears the counter and lock, and turns 'locked' into 'active', while 'disabled' stays
        // disabled.
        await db.ExecuteAsync("""
            update users set
              password_hash = coalesce(@passwordHash, password_hash),
              password_changed_at = case when @passwordHash is null then password_changed_at else now() end,
              pin_hash = coalesce(@pinHash, pin_hash),
              pin_changed_at = case when @pinHash is null then pin_changed_at else now() end,
              status = case when status = 'locked' then 'active' else status end,
              failed_attempts = 0, locked_until = null, version = version + 1, updated_at = now()
            where id = @id and tenant_id = @TenantId
            """, new
        {
            id, TenantId = user.TenantId,
            passwordHash = string.IsNullOrEmpty(r.Password) ? null : SecretHasher.Hash(r.Password),
            pinHash = string.IsNullOrEmpty(r.Pin) ? null : SecretHasher.Hash(r.Pin!),
        }, tx);
        // Sessions are always revoked here, so anyone holding a token from before the change must
        // sign in again.
        await RevokeSessionsAsync(db, tx, id);
        await AuditWriter.WriteAsync(db, tx, "user.credentials", user.TenantId, user.EstablishmentId, user.UserId, "user", id,
            new { password = !string.IsNullOrEmpty(r.Password), pin = !string.IsNullOrEmpty(r.Pin) }, http);
        await tx.CommitAsync();
        var updated = await ListAsync(user);
        return Outcome<UserListItem>.Ok(updated.First(u => u.Id == id));
    }

    /// <summary>
    /// Only sessions not yet revoked are touched, so an earlier revocation time is kept.
    /// </summary>
    private static Task RevokeSessionsAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid userId) =>
        db.ExecuteAsync("update auth_sessions set revoked_at = now() where user_id = @userId and revoked_at is null",
            new { userId }, tx);
}
