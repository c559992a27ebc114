using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Inventory;

namespace Melvavel.LocalApi.Sync;

/// <summary>
/// Gestion à distance. La table locale `remote_commands` est le coffre-fort : une
/// commande reçue y est notée d'abord (idempotent sur son id, statut 'applying'),
/// PUIS appliquée. Un id déjà connu n'est jamais rejoué : son issue est relayée
/// telle quelle, et une application restée 'applying' (coupure en cours de route)
/// est marquée échouée. Application ≤ 1 fois dans tous les cas.
///
/// Les modifications passent par les mêmes services métier que l'application de
/// bord (validations serveur identiques).
/// </summary>
public sealed class RemoteCommandService
{
    private readonly NpgsqlDataSource ds;
    private readonly CatalogService catalogSvc;
    private readonly PromotionService promoSvc;
    private readonly StockService stockSvc;
    private readonly ILogger<RemoteCommandService> log;

    /// <summary>
    /// Compte système dédié à la gestion à distance. NE SERT JAMAIS À SE CONNECTER :
    /// il est créé sans mot de passe et désactivé. Il sert uniquement d'acteur pour
    /// les actions du cloud (les services métier exigent un CurrentUser : on ne
    /// contourne pas).
    /// </summary>
    private const string RemoteUsername = "melvavel.distance";

    public RemoteCommandService(NpgsqlDataSource dataSource, CatalogService catalog,
        PromotionService promotions, StockService stock, ILogger<RemoteCommandService> logger) { ds = dataSource; catalogSvc = catalog; promoSvc = promotions; stockSvc = stock; log = logger; }

    private static async Task<Guid> RemoteUserIdAsync(NpgsqlConnection db, Guid tenantId)
    {
        // Idempotent : (tenant, username) est unique.
        await db.ExecuteAsync(@"insert into users(id, tenant_id, username, display_name, status)
values (md5('melvavel-remote:' || @tenantId::text)::uuid, @tenantId, @RemoteUsername, 'Gestion à distance', 'disabled')
on conflict do nothing", new { tenantId, RemoteUsername });
        return await db.ExecuteScalarAsync<Guid>(
            "select id from users where tenant_id = @tenantId and lower(username) = @RemoteUsername",
            new { tenantId, RemoteUsername });
    }

    private async Task<CurrentUser> RemoteUserAsync(Guid tenantId, Guid establishmentId, string? by)
    {
        await using var db = await ds.OpenConnectionAsync();
        var userId = await RemoteUserIdAsync(db, tenantId);
        // The requester, when given, is appended to the display name, e.g. "Gestion à distance
        // (x)".
        return new CurrentUser(userId, tenantId, establishmentId, Guid.Empty, "Gestion à distance" + (string.IsNullOrWhiteSpace(by) ? "" : $" ({by})"));
    }

    /// <summary>Catalogue à plat (produits, promotions, catégories) + empreinte.</summary>
    public async Task<(object Data, string Fingerprint)> SnapshotAsync(Guid tenantId, Guid establishmentId)
    {
        var user = await RemoteUserAsync(tenantId, establishmentId, null);
        var products = await catalogSvc.ListAsync(user);
        // ToDictionary throws if two balances share a ProductId.
        var balances = (await stockSvc.BalancesAsync(user)).ToDictionary(b => b.ProductId);
        var promos = await promoSvc.ListAsync(user);
        var cats = await catalogSvc.CategoriesAsync(user);

        var data = new
        {
            products = products.Select(p =>
            {
                // A product without a balance gets null quantity and level.
                balances.TryGetValue(p.Id, out var b);
                return new
                {
                    p.Id,
                    p.Name,
                    p.Sku,
                    p.CategoryId,
                    p.Category,
                    p.ProductType,
                    p.BaseUnit,
                    p.Price,
                    p.IsActive,
                    p.TrackStock,
                    p.AlertThreshold,
                    quantity = b?.Quantity,
                    level = b?.Level,
                    p.LastCost,
                    p.Version,
                };
            }),
            promotions = promos.Select(x => new
            {
                x.Id,
                x.Name,
                x.Kind,
                x.Value,
                x.Scope,
                x.CategoryId,
                x.CategoryName,
                x.ProductIds,
                x.Days,
                x.StartTime,
                x.EndTime,
                x.StartsOn,
                x.EndsOn,
                x.IsActive,
                x.ActiveNow,
                x.Version,
            }),
            categories = cats.Where(c => c.IsActive).Select(c => new { c.Id, c.Name }),
        };
        // The fingerprint is the lowercase hex SHA-256 (64 characters) of the web-default JSON.
        // Renaming or reordering a property in the anonymous types above changes it even when the
        // data is identical.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data, Json)))).ToLowerInvariant();
        return (data, fingerprint);
    }

    /// <summary>
    /// Applique une commande reçue. Renvoie (ok, message). Idempotent : un id déjà
    /// connu ressert l'issue sans rejouer ; un id resté 'applying' (coupure pendant
    /// l'application) est marqué échoué.
    /// </summary>
    public async Task<(bool Ok, string Message)> ApplyAsync(Guid tenantId, RemoteCommand cmd)
    {
        // (1) Coffre-fort : la commande est notée avant toute action. Si la commande
        // existe déjà, son issue fait foi et on la relaie telle quelle.
        await using (var db = await ds.OpenConnectionAsync())
        {
            // The establishment is checked against the tenant before anything is stored. A refused
            // command leaves no row, so the same id can still be applied later.
            var known = await db.ExecuteScalarAsync<bool>(
                "select exists(select 1 from establishments where id = @EstablishmentId and tenant_id = @tenantId)",
                new { cmd.EstablishmentId, tenantId });
            if (!known)
            {
                // Autre magasin du même compte : ne pas stocker.
                return (false, "Établissement inconnu sur ce serveur.");
            }

            // The row is written in 'applying' before any change is made, so a second delivery of
            // the same id gets 0 rows from ON CONFLICT and never reaches the business services.
            var rows = await db.ExecuteAsync("""
insert into remote_commands(id, tenant_id, establishment_id, kind, status, requested_by)
values (@Id, @tenantId, @EstablishmentId, @Kind, 'applying', @CreatedBy) on conflict (id) do nothing
""", new { cmd.Id, tenantId, cmd.EstablishmentId, cmd.Kind, cmd.CreatedBy });

            // ON CONFLICT : déjà connue → on relit l'issue au lieu de rejouer (anti double application).
            if (rows == 0)
            {
                var prior = await db.QuerySingleAsync<(string Status, string? Result)>(
                    "select status, result from remote_commands where id = @Id", new { cmd.Id });
                // A finished command is relayed as stored: Ok only when the status is 'applied',
                // and a null result becomes an empty message.
                if (prior.Status != "applying") return (prior.Status == "applied", prior.Result ?? "");

                // Toujours 'applying' : une application précédente a été interrompue.
                // On ne la rejoue pas : elle est marquée échouée.
                await db.ExecuteAsync("""
update remote_commands set status = 'failed', result = @interrupted, applied_at = now() where id = @Id
""", new { cmd.Id, interrupted = "Application interrompue (redémarrage du serveur) : vérifiez sur place avant de redemander." });
                // The returned text matches the stored result, so later deliveries of this id
                // relay the same message through the path above.
                return (false, "Application interrompue (redémarrage du serveur) : vérifiez sur place avant de redemander.");
            }
        }

        // (2) Application par les services métier, puis issue notée.
        (bool Ok, string Message) outcome;
        // Only parsing-type exceptions are caught here. Any other exception propagates and leaves
        // the row in 'applying', which the next delivery of that id turns into 'failed'.
        try
        {
            var user = await RemoteUserAsync(tenantId, cmd.EstablishmentId, cmd.CreatedBy);
            outcome = cmd.Kind switch
            {
                "product.update" => await UpdateProductAsync(user, cmd.Payload),
                "product.create" => await CreateProductAsync(user, cmd.Payload),
                "promotion.update" => await UpdatePromotionAsync(user, cmd.Payload),
                "promotion.create" => await CreatePromotionAsync(user, cmd.Payload),
                _ => (false, "Type de modification non pris en charge par ce serveur : mettez THYRKA à jour."),
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            log.LogWarning(ex, "Commande à distance {Id} illisible", cmd.Id);
            outcome = (false, "Modification illisible : " + ex.Message);
        }

        await using (var db = await ds.OpenConnectionAsync())
        {
            // The stored result is capped by Cut, while the caller still receives the full
            // message.
            await db.ExecuteAsync(
                "update remote_commands set status = @status, result = @Message, applied_at = now() where id = @Id",
                new { cmd.Id, status = outcome.Ok ? "applied" : "failed", Message = Cut(outcome.Message) });
        }
        return outcome;
    }

    /// <summary>Le cloud a relevé le résultat : la commande n'a plus besoin d'être rejouée.</summary>
    public async Task MarkReportedAsync(Guid id)
    {
        await using var db = await ds.OpenConnectionAsync();
        await db.ExecuteAsync("update remote_commands set reported_at = now() where id = @id", new { id });
    }

    /// <summary>
    /// True only when the key exists and is not JSON null.
    /// </summary>
    private static bool Has(JsonElement p, string k) => p.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined;
    private static string? Str(JsonElement p, string k) => p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static decimal? Num(JsonElement p, string k) => p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
    private static bool? Bool(JsonElement p, string k) => p.TryGetProperty(k, out var v) && (v.ValueKind is JsonValueKind.True or JsonValueKind.False) ? v.GetBoolean() : null;
    /// <summary>
    /// A missing, non-string or unparsable value gives null rather than an exception.
    /// </summary>
    private static Guid? Id(JsonElement p, string k) => Guid.TryParse(Str(p, k), out var g) ? g : null;

    /// <summary>Mise à jour d'un produit : seuls les champs envoyés changent.</summary>
    private async Task<(bool Ok, string Message)> UpdateProductAsync(CurrentUser user, JsonElement p)
    {
        // A missing or invalid productId fails without throwing, and the failure is recorded.
        if (Id(p, "productId") is not { } pid) return (false, "Produit à préciser.");
        // On relit le produit sous le compte du magasin.
        var current = (await catalogSvc.ListAsync(user, pid)).FirstOrDefault();
        if (current is null) return (false, "Produit introuvable sur ce magasin.");

        // Ce qui n'est pas dans la consigne reprend la valeur actuelle.
        var input = new ProductInput(
            Name: Str(p, "name")?.Trim() is { Length: > 0 } n ? n : current.Name,
            Price: p.TryGetProperty("price", out _) ? Num(p, "price") : current.Price,
            Sku: current.Sku,
            CategoryId: p.TryGetProperty("categoryId", out _) ? Id(p, "categoryId") : current.CategoryId,
            ProductType: current.ProductType,
            BaseUnit: current.BaseUnit,
            TrackStock: current.TrackStock,
            Station: current.Station,
            Description: current.Description,
            Barcodes: [.. (current.Barcodes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
            // La consigne peut fixer un seuil d'alerte (le drapeau de suivi de stock
            // n'en fait pas partie).
            AlertThreshold: p.TryGetProperty("alertThreshold", out _) ? Num(p, "alertThreshold") : current.AlertThreshold,
            IsActive: Bool(p, "isActive") ?? current.IsActive,
            ExpectedVersion: null);
        // A null ExpectedVersion is passed, so the update is not tied to the version last read.
        var r = await catalogSvc.UpdateAsync(user, pid, input);
        return r.Error is { } e ? (false, e) : (true, r.Value.Name + " mis à jour.");
    }

    /// <summary>Création d'un article au catalogue local.</summary>
    private async Task<(bool Ok, string Message)> CreateProductAsync(CurrentUser user, JsonElement p)
    {
        // A missing name becomes "", which is left to CreateAsync to accept or refuse.
        var input = new ProductInput(
            Name: Str(p, "name")?.Trim() ?? "",
            Price: Num(p, "price"),
            Sku: Str(p, "sku"),
            CategoryId: Id(p, "categoryId"),
            // Le cloud pousse l'article de catalogue : produit simple, unité, stock
            // non suivi par défaut.
            ProductType: "simple",
            BaseUnit: "unit",
            TrackStock: Bool(p, "trackStock") ?? false,
            Station: Str(p, "station") ?? "none",
            Description: null,
            Barcodes: null,
            AlertThreshold: Num(p, "alertThreshold"),
            IsActive: true,
            ExpectedVersion: null);
        var r = await catalogSvc.CreateAsync(user, input);
        return r.Error is { } e ? (false, e) : (true, "Produit « " + r.Value.Name + " » créé.");
    }

    /// <summary>Mise à jour partielle d'une promotion (champs envoyés seulement).</summary>
    private async Task<(bool Ok, string Message)> UpdatePromotionAsync(CurrentUser user, JsonElement p)
    {
        // A missing or invalid promotionId fails without throwing.
        if (Id(p, "promotionId") is not { } pid) return (false, "Promotion à préciser.");
        // Modifiables à distance : nom, valeur, jours, horaires et état actif ; le
        // reste garde la valeur actuelle.
        var current = (await promoSvc.ListAsync(user)).FirstOrDefault(x => x.Id == pid);
        if (current is null) return (false, "Promotion introuvable sur ce magasin.");
        var input = new PromotionInput(
            Name: Str(p, "name")?.Trim() is { Length: > 0 } n ? n : current.Name,
            Kind: current.Kind,
            Value: Num(p, "value") ?? current.Value,
            Scope: current.Scope,
            CategoryId: current.CategoryId,
            ProductIds: current.ProductIds?.ToList(),
            Days: Has(p, "days") && p.GetProperty("days").ValueKind == JsonValueKind.Array
                ? [.. p.GetProperty("days").EnumerateArray().Select(x => x.GetInt32())] : current.Days?.ToList(),
            StartTime: p.TryGetProperty("startTime", out _) ? Str(p, "startTime") : current.StartTime,
            EndTime: p.TryGetProperty("endTime", out _) ? Str(p, "endTime") : current.EndTime,
            StartsOn: current.StartsOn is { } so ? DateOnly.FromDateTime(so) : null,
            EndsOn: current.EndsOn is { } eo ? DateOnly.FromDateTime(eo) : null,
            IsActive: Bool(p, "isActive") ?? current.IsActive,
            ExpectedVersion: current.Version);
        var r = await promoSvc.SaveAsync(user, pid, input);
        return r.Error is { } e ? (false, e) : (true, "Promotion « " + r.Value.Name + " » mise à jour.");
    }

    /// <summary>Création d'une promotion (même forme que la mise à jour, sans identifiant).</summary>
    private async Task<(bool Ok, string Message)> CreatePromotionAsync(CurrentUser user, JsonElement p)
    {
        // Web defaults accept camelCase names. A JSON null payload throws JsonException, which
        // ApplyAsync catches.
        var input = JsonSerializer.Deserialize<PromotionInput>(p.GetRawText(), Json)
                    ?? throw new JsonException("promotion vide");
        // A null id means creation. A version sent by the cloud is discarded.
        var r = await promoSvc.SaveAsync(user, null, input with { ExpectedVersion = null });
        return r.Error is { } e ? (false, e) : (true, "Promotion « " + r.Value.Name + " » créée.");
    }

    /// <summary>
    /// Keeps the first 500 characters; an 800-character message is stored as 500.
    /// </summary>
    private static string Cut(string s) => s.Length > 500 ? s[..500] : s;

    /// <summary>
    /// One shared options instance is used for both the snapshot fingerprint and payload reading.
    /// Changing it changes every fingerprint.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
