using System.Security.Cryptography;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;

namespace Melvavel.LocalApi.Data;

/// <summary>
/// Secrets des comptes de demonstration du tenant de demonstration.
/// </summary>
public static class DemoSecrets
{
    private static readonly Guid DemoTenant = Guid.Parse("11111111-1111-4111-8111-111111111111");

    /// <summary>
    /// <para>
    /// Alimente les comptes de demonstration a partir de la configuration <c>Auth:DemoPassword</c> /
    /// <c>Auth:DemoPin</c> (variables d'environnement <c>Auth__DemoPassword</c> / <c>Auth__DemoPin</c>),
    /// sans jamais les figer dans le code. Idempotent
    /// (apres la seed initiale, les lignes ont deja un hash) et limite aux comptes de demonstration du
    /// tenant de demonstration ; configuration absente → no-op.
    /// </para>
    /// </summary>
    public static async Task ApplyAsync(NpgsqlDataSource dataSource, AuthOptions options)
    {
        // Either value alone is enough; the missing one leaves its column untouched through the
        // null passed to coalesce.
        if (string.IsNullOrEmpty(options.DemoPassword) && string.IsNullOrEmpty(options.DemoPin)) return;

        await using var db = await dataSource.OpenConnectionAsync();
        // Only rows missing at least one hash are selected, so existing passwords or PINs are
        // never overwritten and repeated starts do nothing once both are set.
        var userIds = (await db.QueryAsync<Guid>(
            """
            select id from users
            where tenant_id = @DemoTenant and username like '%.demo'
              and (password_hash is null or pin_hash is null)
            """,
            new { DemoTenant })).ToList();
        foreach (var id in userIds)
        {
            // Each row gets its own hash call, so salted hashes may differ between accounts
            // sharing the same secret. Updates are not in a transaction: a failure midway leaves
            // earlier rows updated, and they are skipped on the next run.
            await db.ExecuteAsync(
                """
                update users set
                  password_hash = coalesce(password_hash, @passwordHash),
                  pin_hash = coalesce(pin_hash, @pinHash),
                  updated_at = now()
                where id = @id
                """,
                new
                {
                    id,
                    passwordHash = string.IsNullOrEmpty(options.DemoPassword)
                        ? null : SecretHasher.Hash(options.DemoPassword),
                    pinHash = string.IsNullOrEmpty(options.DemoPin)
                        ? null : SecretHasher.Hash(options.DemoPin)
                });
        }
    }
}
