/*
 * Runs the first installation of a server. StatusAsync tells whether setup is still needed.
 * RunAsync validates the request and checks again inside one transaction. It then creates the
 * establishment, the owner account with its global owner role and an audit entry, and commits.
 * Both use RequiredSql, which stays true while there is no active establishment or no active user,
 * so a server whose accounts are all disabled can be set up again.
 */
using Dapper;
using Microsoft.Extensions.Options;
using Npgsql;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Auth;

/// <summary>Section "Setup" : le fuseau horaire et la devise du premier établissement.</summary>
public sealed class SetupOptions
{
    public string Timezone { get; set; } = "Africa/Abidjan";
    public string CurrencyCode { get; set; } = "XOF";
}

/// <summary>Première installation : l'établissement et le compte propriétaire.</summary>
public sealed record SetupRequest(string EstablishmentName, string Username, string DisplayName, string Password,
    string? Pin = null);

public sealed record SetupStatus(bool Required);

public sealed record SetupDone(Guid TenantId, Guid EstablishmentId, Guid UserId);

/// <summary>
/// Installation initiale d'un serveur vide : possible tant qu'il n'y a aucun établissement actif ou
/// aucun compte actif, refusée ensuite.
/// </summary>
public sealed class SetupService(NpgsqlDataSource dataSource, IOptions<SetupOptions> options)
{
    /// <summary>
    /// This is true when either table lacks an active row; for example, one active establishment
    /// and zero active users still gives true.
    /// </summary>
    const string RequiredSql = """
        select not exists(select 1 from establishments where status = 'active')
            or not exists(select 1 from users where status = 'active')
        """;

    public async Task<SetupStatus> StatusAsync(HttpContext http)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return new SetupStatus(await db.ExecuteScalarAsync<bool>(RequiredSql));
    }

    public async Task<IResult> RunAsync(SetupRequest r, HttpContext http)
    {
        var (timezone, currency) = (options.Value.Timezone, options.Value.CurrencyCode);
        // Checks run in order and the first failure is returned. Name, username and presence of a
        // password are checked here, then display name, password length and PIN through the rule
        // shared with account creation.
        var error = string.IsNullOrWhiteSpace(r.EstablishmentName) || r.EstablishmentName.Trim().Length > 200
                ? "Nom de l'établissement obligatoire (200 caractères maximum)."
            : string.IsNullOrWhiteSpace(r.Username) ? "Identifiant obligatoire."
            : string.IsNullOrEmpty(r.Password) ? "Mot de passe obligatoire."
            : UserAdminService.CheckProfile(r.DisplayName, r.Password, r.Pin);
        if (error is not null) return Outcome<SetupDone>.BadRequest(error).ToResult();

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // This is tested again inside the transaction that does the inserts. When setup is no
        // longer required, the call ends with a conflict and nothing is written.
        if (!await db.ExecuteScalarAsync<bool>(RequiredSql, transaction: tx))
            return Outcome<SetupDone>.Conflict("L'installation initiale est déjà faite.").ToResult();

        // The tenant of the oldest establishment is reused when one exists, even an inactive one,
        // so a repeat setup stays in the same tenant. Only an empty table gives a new tenant id.
        var tenantId = await db.ExecuteScalarAsync<Guid?>("select tenant_id from establishments order by created_at limit 1", transaction: tx)
            ?? Guid.NewGuid();
        var (establishmentId, userId) = (Guid.NewGuid(), Guid.NewGuid());
        await db.ExecuteAsync("""
            insert into establishments(id, tenant_id, name, status, timezone, currency_code)
            values (@establishmentId, @tenantId, @name, 'active', @timezone, @currency)
            """, new { establishmentId, tenantId, name = r.EstablishmentName.Trim(), timezone, currency }, tx);
        var ownerRole = await db.ExecuteScalarAsync<Guid>("select id from roles where tenant_id is null and code = 'owner'", transaction: tx);
        try
        {
            // A null establishment gives the owner its role in every establishment of the tenant.
            await UserAdminService.InsertAsync(db, tx, userId, tenantId, null, ownerRole, r.Username.Trim(), r.DisplayName, r.Password, r.Pin);
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Returning here disposes the transaction without a commit, so the establishment row
            // inserted above is rolled back too.
            return Outcome<SetupDone>.Conflict("Cet identifiant est déjà utilisé.").ToResult();
        }
        await AuditWriter.WriteAsync(db, tx, "setup.completed", tenantId, establishmentId, userId, "establishment", establishmentId,
            new { username = r.Username.Trim(), timezone, currency }, http);
        await tx.CommitAsync();
        return Outcome<SetupDone>.Ok(new SetupDone(tenantId, establishmentId, userId), 201).ToResult();
    }
}
