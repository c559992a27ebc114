using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Melvavel.LocalApi.Licensing;

/// <summary>
/// Licence du tenant. Une licence est un document JSON signé (ECDSA P-256, SHA-256, signature base64 au
/// format IEEE P1363) rangé dans <c>licenses</c> et vérifié avec <c>Licensing:PublicKey</c> (PEM ou SPKI en
/// base64). Sans licence valable, le tenant est en essai pendant <c>Licensing:TrialDays</c> jours comptés depuis
/// la première fois que ce serveur l'a vu (<c>license_trials</c>). L'heure retenue ne recule jamais : une horloge
/// remise en arrière garde la dernière heure vue et lève <see cref="LicenseView.ClockIssue"/> ; l'essai ne laisse
/// alors pas travailler, pour qu'aucune date ne l'allonge.
/// </summary>
public sealed class LicenseService(NpgsqlDataSource dataSource, IOptions<LicensingOptions> options, TimeProvider clock)
{
    /// <summary>Every feature LicenseFeatureGate.FeatureName names: the trial carries them all.</summary>
    private static readonly string[] TrialFeatures =
        ["advanced_stock", "loyalty", "multi_establishment", "central_supervision", "white_label"];

    public async Task<LicenseView> CurrentAsync(Guid tenantId, Guid establishmentId)
    {
        var now = clock.GetUtcNow();
        await using var db = await dataSource.OpenConnectionAsync();
        var seen = await db.QuerySingleAsync<SeenRow>("""
            insert into license_trials(tenant_id, started_at, last_seen_at) values (@tenantId, @now, @now)
            on conflict (tenant_id) do update set last_seen_at = greatest(license_trials.last_seen_at, excluded.last_seen_at)
            returning started_at as StartedAt, last_seen_at as LastSeenAt
            """, new { tenantId, now });
        var lastSeen = Utc(seen.LastSeenAt);
        var at = lastSeen > now ? lastSeen : now;
        var clockIssue = lastSeen > now.AddMinutes(5);
        var trusted = !string.IsNullOrWhiteSpace(options.Value.PublicKey);

        var stored = await db.QuerySingleOrDefaultAsync<StoredLicense>(
            "select payload as Payload, signature as Signature from licenses where tenant_id = @tenantId", new { tenantId });
        var doc = stored is null ? null : Verify(stored, tenantId);
        if (doc is null)
        {
            var start = Utc(seen.StartedAt);
            var until = start.AddDays(options.Value.TrialDays);
            var open = at < until && !clockIssue;
            var left = DaysLeft(until, at);
            return new LicenseView(open ? "trial" : "expired", "trial", "trial", "Essai", open ? TrialFeatures : [],
                null, true, null, start, until, until, left, open, clockIssue, trusted, null, null,
                open ? null : Warn(clockIssue, "Période d'essai terminée : activez une licence pour continuer."),
                Warn(clockIssue, open && left <= 7 ? $"Période d'essai : {left} jour(s) restant(s)." : null));
        }

        clockIssue |= now < doc.IssuedAt;
        var grace = doc.GraceUntil ?? doc.ValidUntil;
        var state = at <= doc.ValidUntil ? "active" : at <= grace ? "grace" : "expired";
        // Sans plafond, tous les établissements du tenant sont couverts ; sinon les plus anciens.
        var covered = doc.MaxEstablishments is not { } max || await db.ExecuteScalarAsync<bool>("""
            select @establishmentId in (select id from establishments where tenant_id = @tenantId order by created_at, id limit @max)
            """, new { establishmentId, tenantId, max });
        var canOperate = covered && state != "expired";
        return new LicenseView(state, "license", doc.Plan, doc.PlanName ?? doc.Plan, canOperate ? doc.Features ?? [] : [],
            doc.MaxEstablishments, covered, doc.BillingPeriod, doc.ValidFrom, doc.ValidUntil, grace,
            DaysLeft(doc.ValidUntil, at), canOperate, clockIssue, trusted, doc.LicenseId, doc.IssuedAt,
            !covered ? "Cet établissement n'est pas couvert par la licence."
                : state == "expired" ? "Licence expirée : renouvelez-la pour continuer." : null,
            Warn(clockIssue, state == "grace" ? $"Licence expirée : délai de grâce jusqu'au {grace:dd/MM/yyyy}." : null),
            doc.UpdatesUntil);
    }

    /// <summary>The document when its signature verifies against the configured key and it names this tenant.</summary>
    private LicenseDocument? Verify(StoredLicense stored, Guid tenantId)
    {
        var key = options.Value.PublicKey;
        if (string.IsNullOrWhiteSpace(key)) return null;
        try
        {
            using var ecdsa = ECDsa.Create();
            if (key.Contains("-----BEGIN", StringComparison.Ordinal)) ecdsa.ImportFromPem(key);
            else ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.Trim()), out _);
            var payload = Encoding.UTF8.GetBytes(stored.Payload);
            if (!ecdsa.VerifyData(payload, Convert.FromBase64String(stored.Signature), HashAlgorithmName.SHA256))
                return null;
            var doc = JsonSerializer.Deserialize<LicenseDocument>(payload, JsonSerializerOptions.Web);
            return doc?.TenantId == tenantId ? doc : null;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException or JsonException)
        {
            return null;
        }
    }

    private static int DaysLeft(DateTimeOffset until, DateTimeOffset at) =>
        Math.Max(0, (int)Math.Ceiling((until - at).TotalDays));

    private static string? Warn(bool clockIssue, string? warning) =>
        clockIssue ? "L'horloge de ce serveur semble retarder : vérifiez la date et l'heure." : warning;

    private static DateTimeOffset Utc(DateTime t) => new(DateTime.SpecifyKind(t, DateTimeKind.Utc));

    /// <summary>Le contenu signé d'une licence (JSON camelCase).</summary>
    private sealed record LicenseDocument(Guid LicenseId, Guid TenantId, DateTimeOffset IssuedAt, string Plan,
        string? PlanName, string[]? Features, int? MaxEstablishments, string? BillingPeriod,
        DateTimeOffset ValidFrom, DateTimeOffset ValidUntil, DateTimeOffset? GraceUntil, DateTimeOffset? UpdatesUntil);

    private sealed class StoredLicense
    {
        public string Payload { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    private sealed class SeenRow
    {
        public DateTime StartedAt { get; set; }
        public DateTime LastSeenAt { get; set; }
    }
}
