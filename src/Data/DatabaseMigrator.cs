using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Melvavel.LocalApi.Data;

/// <summary>Une migration SQL versionnee, chargee depuis les ressources incorporees au build.</summary>
public sealed record MigrationScript(string Version, string Name, string Sql, string Checksum);

/// <summary>
/// Applique les migrations SQL au demarrage de l'API — les installations n'ont aucune CLI a executer.
///
/// <para>
/// Les scripts <c>LocalApi/Migrations/NNNN_description.sql</c> sont incorpores au binaire et executes
/// dans l'ordre de leur version. L'etat est suivi dans <c>schema_migrations</c>. Garde-fous : un verrou
/// consultatif de session Postgres (<c>pg_advisory_lock</c>) empeche deux API concurrentes de migrer en meme
/// temps, et le checksum de chaque migration deja appliquee doit correspondre au script actuel — toute
/// modification a posteriori d'une migration appliquee est refusee (il faut creer une migration
/// suivante).
/// </para>
/// </summary>
public sealed class DatabaseMigrator(NpgsqlDataSource dataSource, ILogger<DatabaseMigrator> logger)
{
    /// <summary>Cle de verrou arbitraire mais fixe.</summary>
    private const long AdvisoryLockKey = 340_684_000_065L;

    private const string MigrationPrefix = "Migrations/";
    private const string DemoSeedResource = "Seeds/demo_seed.sql";

    /// <summary>Les scripts incorpores, tries par version, sans doublon de version.</summary>
    public static IReadOnlyList<MigrationScript> LoadScripts()
    {
        var assembly = typeof(DatabaseMigrator).Assembly;
        // Ordinal sort of full names means versions order correctly only when zero-padded to the
        // same width: "10_x" would sort before "9_x".
        var scripts = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(MigrationPrefix, StringComparison.Ordinal)
                     && n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.Ordinal)
            .Select(n =>
            {
                // "Migrations/0003_add_index.sql" gives fileName "0003_add_index" and version
                // "0003"; a name with no underscore, or one starting with it, is rejected.
                var fileName = n[MigrationPrefix.Length..^".sql".Length];
                var separator = fileName.IndexOf('_');
                if (separator <= 0)
                    throw new InvalidOperationException(
                        $"Nom de migration invalide : {n} (attendu NNNN_description.sql).");
                var sql = ReadResource(assembly, n);
                return new MigrationScript(fileName[..separator], fileName, sql, ComputeChecksum(sql));
            })
            .ToList();

        // Versions are the schema_migrations primary key, so two scripts sharing one would be
        // indistinguishable once applied.
        var duplicate = scripts.GroupBy(s => s.Version).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new InvalidOperationException($"Version de migration en double : {duplicate.Key}.");

        return scripts;
    }

    /// <summary>
    /// Applique les migrations en attente (retourne leur nombre). <paramref name="seedDemoData"/>
    /// enchaine les donnees de demonstration apres les migrations.
    /// </summary>
    public async Task<int> MigrateAsync(bool seedDemoData, CancellationToken ct = default)
    {
        var scripts = LoadScripts();

        await using var conn = await dataSource.OpenConnectionAsync(ct);
        // Session-level (pas xact) : connexion dediee au demarrage, simple, et libere a la deconnexion.
        await conn.ExecuteAsync("select pg_advisory_lock(@key)", new { key = AdvisoryLockKey });
        try
        {
            // Created under the lock so a concurrent first start cannot race on it.
            await conn.ExecuteAsync("""
                create table if not exists schema_migrations (
                  version varchar(20) primary key,
                  name varchar(200) not null,
                  checksum char(64) not null,
                  applied_at timestamptz not null default now())
                """);

            // The checksum column is char(64), so Postgres pads it; trimming keeps the comparison
            // exact.
            var applied = (await conn.QueryAsync<AppliedRow>(
                    "select version as Version, checksum as Checksum from schema_migrations"))
                .ToDictionary(r => r.Version, r => r.Checksum.Trim());

            var count = 0;
            foreach (var script in scripts)
            {
                if (applied.TryGetValue(script.Version, out var appliedChecksum))
                {
                    // A recorded version whose embedded script is gone is not checked here; only
                    // scripts still embedded are compared.
                    if (!string.Equals(appliedChecksum, script.Checksum, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            $"La migration {script.Name} a été modifiée après son application. " +
                            "Ne modifiez jamais une migration appliquée : créez-en une nouvelle.");
                    continue;
                }

                logger.LogInformation("Application de la migration {Migration}", script.Name);
                // One transaction per script: earlier scripts stay applied if a later one fails,
                // and the next start resumes from the failed one.
                await using (var tx = await conn.BeginTransactionAsync(ct))
                {
                    // Followed by the bookkeeping insert in the same transaction: a failure leaves
                    // the database with neither the migration nor its record.
                    await using var cmd = new NpgsqlCommand(script.Sql, conn, tx)
                    {
                        CommandTimeout = 300
                    };
                    await cmd.ExecuteNonQueryAsync(ct);
                    await conn.ExecuteAsync(
                        "insert into schema_migrations(version, name, checksum) values (@Version, @Name, @Checksum)",
                        new { script.Version, script.Name, script.Checksum }, tx);
                    await tx.CommitAsync(ct);
                }
                count++;
            }

            // The seed runs on every call with the flag set, whether or not any migration was
            // applied, so the seed script must tolerate rerunning.
            if (seedDemoData)
            {
                var seed = ReadResource(typeof(DatabaseMigrator).Assembly, DemoSeedResource);
                await using var seedTx = await conn.BeginTransactionAsync(ct);
                await using (var seedCmd = new NpgsqlCommand(seed, conn, seedTx))
                    await seedCmd.ExecuteNonQueryAsync(ct);
                await seedTx.CommitAsync(ct);
            }

            logger.LogInformation(
                "Base à jour : {Applied} migration(s) appliquée(s), version {Version}",
                count, scripts.Count > 0 ? scripts[^1].Version : "aucune");
            return count;
        }
        finally
        {
            // Runs even when a migration throws, so another instance can proceed without waiting
            // for this connection to close.
            await conn.ExecuteAsync("select pg_advisory_unlock(@key)", new { key = AdvisoryLockKey });
        }
    }

    private static string ReadResource(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Ressource introuvable : {name}");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Line endings are normalized before hashing so a checkout with CRLF yields the same
        // checksum as one with LF.
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

    private static string ComputeChecksum(string sql)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql))).ToLowerInvariant();

    private sealed class AppliedRow
    {
        public string Version { get; set; } = "";
        public string Checksum { get; set; } = "";
    }
}
