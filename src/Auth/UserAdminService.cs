/*
 * Creates a user account in the caller's tenant. CreateAsync checks the request, the role code and
 * the caller's right to grant tenant-wide access, then resolves the role id. It writes the user,
 * its role and an audit entry in one transaction. CheckProfile and InsertAsync are also called by
 * first setup with its own connection and transaction.
 */
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Auth;

/// <summary>Nouveau compte : rôle par code, pour l'établissement courant ou pour tous ; secrets facultatifs.</summary>
public sealed record CreateUserRequest(string Username, string DisplayName, string RoleCode,
    bool AllEstablishments = false, string? Password = null, string? Pin = null);

/// <summary>
/// These are the outcomes of CreateAsync: UserCreated carries the new id, and UserRejected carries
/// a message and the HTTP status to send.
/// </summary>
public abstract record CreateUserResult;
public sealed record UserCreated(Guid UserId) : CreateUserResult;
public sealed record UserRejected(string Error, int StatusCode) : CreateUserResult;

/// <summary>
/// Création des comptes du tenant, sous les règles que UserDirectoryService applique aux
/// modifications : nom affiché, rôles protégés, longueur du mot de passe, chiffres du PIN.
/// </summary>
public sealed class UserAdminService(NpgsqlDataSource dataSource)
{
    public async Task<CreateUserResult> CreateAsync(CurrentUser user, IReadOnlyCollection<string> callerPermissions,
        CreateUserRequest r, HttpContext http)
    {
        // Validation stops at the first failure: 400 for bad input, and 403 for a protected role
        // or for tenant-wide access the caller may not grant.
        if (string.IsNullOrWhiteSpace(r.Username)) return new UserRejected("Identifiant obligatoire.", 400);
        if (CheckProfile(r.DisplayName, r.Password, r.Pin) is { } error) return new UserRejected(error, 400);
        // A null role code is tested here as an empty string; the lookup below then finds no role
        // and returns 400.
        if (UserDirectoryService.ProtectedRoles.Contains(r.RoleCode ?? ""))
            return new UserRejected("Ce rôle ne peut pas être attribué ici.", 403);
        // A role for every establishment reaches beyond this one: it is tenant administration.
        if (r.AllEstablishments && !callerPermissions.Contains(Permissions.TenantManage))
            return new UserRejected("Seule l'administration du compte peut donner accès à tous les établissements.", 403);

        await using var db = await dataSource.OpenConnectionAsync();
        // A tenant's own role wins over a global one with the same code, because "nulls last" puts
        // the row with a tenant_id first. For example, a tenant 'waiter' role is picked before the
        // global 'waiter'.
        var roleId = await db.QuerySingleOrDefaultAsync<Guid?>("""
            select id from roles where code = @RoleCode and (tenant_id is null or tenant_id = @TenantId)
            order by tenant_id nulls last limit 1
            """, new { r.RoleCode, user.TenantId });
        if (roleId is null) return new UserRejected("Rôle inconnu.", 400);

        var id = Guid.NewGuid();
        // The transaction opens after the role lookup, so only the insert and the audit entry are
        // committed together.
        await using var tx = await db.BeginTransactionAsync();
        try
        {
            // With AllEstablishments, the role row gets no establishment and applies everywhere;
            // otherwise it is bound to the caller's current establishment.
            await InsertAsync(db, tx, id, user.TenantId, r.AllEstablishments ? null : user.EstablishmentId, roleId.Value,
                r.Username.Trim(), r.DisplayName, r.Password, r.Pin);
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A duplicate username surfaces as a unique violation. Returning here disposes the
            // uncommitted transaction, so no user row remains.
            return new UserRejected("Cet identifiant est déjà utilisé.", 409);
        }
        // The audit entry records only whether a password or PIN was set, as booleans, and never
        // the secrets themselves.
        await AuditWriter.WriteAsync(db, tx, "user.create", user.TenantId, user.EstablishmentId, user.UserId, "user", id,
            new { username = r.Username.Trim(), role = r.RoleCode, r.AllEstablishments,
                  password = !string.IsNullOrEmpty(r.Password), pin = !string.IsNullOrEmpty(r.Pin) }, http);
        await tx.CommitAsync();
        return new UserCreated(id);
    }

    /// <summary>Les règles de UserDirectoryService pour le nom affiché et les secrets ; null si tout va bien.</summary>
    internal static string? CheckProfile(string? displayName, string? password, string? pin) =>
        string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 200 ? "Nom affiché obligatoire (200 caractères maximum)."
        : !string.IsNullOrEmpty(password) && (password.Length < 8 || password.Length > 200) ? "Mot de passe : 8 à 200 caractères."
        : !string.IsNullOrEmpty(pin) && !UserDirectoryService.PinPattern().IsMatch(pin) ? "PIN : 4 à 8 chiffres."
        : null;

    /// <summary>The user row and its role; establishmentId null gives the role in every establishment.</summary>
    internal static async Task InsertAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid id, Guid tenantId, Guid? establishmentId,
        Guid roleId, string username, string displayName, string? password, string? pin)
    {
        // Both rows are written in one batch. Each secret is hashed with its own salt, and its
        // changed_at time is set only when a hash is present. For example, a PIN-only account has
        // a null password_hash and a null password_changed_at.
        await db.ExecuteAsync("""
            insert into users(id, tenant_id, username, display_name, password_hash, password_changed_at, pin_hash, pin_changed_at)
            values (@id, @tenantId, @username, @name, @passwordHash, case when @passwordHash is null then null else now() end,
                    @pinHash, case when @pinHash is null then null else now() end);
            insert into user_roles(user_id, role_id, tenant_id, establishment_id) values (@id, @roleId, @tenantId, @establishmentId);
            """, new
        {
            id, tenantId, username, name = displayName.Trim(), roleId, establishmentId,
            passwordHash = string.IsNullOrEmpty(password) ? null : SecretHasher.Hash(password),
            pinHash = string.IsNullOrEmpty(pin) ? null : SecretHasher.Hash(pin),
        }, tx);
    }
}
