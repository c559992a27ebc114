/*
 * Stores an establishment's promotions in PostgreSQL through Dapper and turns the ones in force
 * into discounted prices. SaveAsync validates a PromotionInput and normalizes it into one
 * parameter object. Then, in a single transaction, it either updates an existing row under a
 * version check or inserts a new one, and rereads the result through ListAsync. ActiveNowSql is
 * the shared test for whether a promotion is in force right now: ListAsync uses it to flag each
 * row, and ActiveAsync uses it to pick the rows that Apply weighs against a product's base price,
 * keeping the lowest.
 */
using System.Data;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;

namespace Melvavel.LocalApi.Catalog;

/// <summary>
/// Payload for a save; Scope decides whether CategoryId or ProductIds is used, and ExpectedVersion
/// must equal the stored version when an existing promotion is changed.
/// </summary>
public sealed record PromotionInput(
    string Name, string Kind, decimal Value,
    string Scope = "all", Guid? CategoryId = null, List<Guid>? ProductIds = null,
    List<int>? Days = null, string? StartTime = null, string? EndTime = null,
    DateOnly? StartsOn = null, DateOnly? EndsOn = null,
    bool IsActive = true, long? ExpectedVersion = null);

/// <summary>
/// Row shape read back by ListAsync; ActiveNow is computed by the database at read time and is not
/// a stored column.
/// </summary>
public sealed class PromotionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public decimal Value { get; set; }
    public string Scope { get; set; } = "all";
    public Guid? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public Guid[]? ProductIds { get; set; }
    public int[]? Days { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public DateTime? StartsOn { get; set; }
    public DateTime? EndsOn { get; set; }
    public bool IsActive { get; set; }
    public bool ActiveNow { get; set; }
    public long Version { get; set; }
}

/// <summary>
/// Minimal projection of a promotion in force, holding only what Apply needs to price a product.
/// </summary>
public sealed class ActivePromotion
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public decimal Value { get; set; }
    public string Scope { get; set; } = "all";
    public Guid? CategoryId { get; set; }
    public Guid[]? ProductIds { get; set; }
}

/// <summary>
/// Promotions temporaires : une remise (pourcentage, montant ou prix fixe) appliquée sur une catégorie,
/// des produits précis ou l'ensemble de la carte, éventuellement limitée à des jours et plages horaires.
/// </summary>
public sealed class PromotionService
{
    private readonly NpgsqlDataSource _dataSource;
    public PromotionService(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    /// <summary>
    /// Accepted values for Kind and Scope; Validate refuses anything else, and Apply treats an
    /// unknown value as not lowering the price.
    /// </summary>
    private static readonly string[] Kinds = ["percent", "amount", "price"];
    private static readonly string[] Scopes = ["all", "category", "product"];

    // Fuseau de l'établissement : la caisse et la carte voient la même heure locale.
    private const string ActiveNowSql = """
        p.is_active
        and (p.starts_on is null or p.starts_on <= (now() at time zone e.timezone)::date)
        and (p.ends_on is null or p.ends_on >= (now() at time zone e.timezone)::date)
        and (p.days is null or cardinality(p.days) = 0 or extract(isodow from now() at time zone e.timezone)::int = any(p.days))
        and (p.start_time is null or case
              when p.start_time <= p.end_time then (now() at time zone e.timezone)::time >= p.start_time and (now() at time zone e.timezone)::time < p.end_time
              else (now() at time zone e.timezone)::time >= p.start_time or (now() at time zone e.timezone)::time < p.end_time end)
        """;

    /// <summary>
    /// Runs inside the caller's transaction, when it passes one, so pricing sees the same snapshot
    /// as the rest of that work.
    /// </summary>
    internal static async Task<List<ActivePromotion>> ActiveAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid establishmentId)
        => (await db.QueryAsync<ActivePromotion>(new CommandDefinition(
            "select p.id as Id, p.name as Name, p.kind as Kind, p.value as Value, p.scope as Scope,\n" +
            "       p.category_id as CategoryId, p.product_ids as ProductIds\n" +
            "from promotions p join establishments e on e.id = p.establishment_id\n" +
            "where p.establishment_id = @establishmentId and " + ActiveNowSql,
            new { establishmentId }, tx))).ToList();

    /// <summary>Prix le plus avantageux pour le client parmi les promotions qui concernent le produit.</summary>
    internal static (decimal PriceFinal, ActivePromotion? Applied) Apply(
        IEnumerable<ActivePromotion> promotions, Guid productId, Guid? categoryId, decimal basePrice)
    {
        // Starting from the base price means a promotion only counts if it lowers it; when none
        // does, the result is (basePrice, null).
        var final = basePrice;
        ActivePromotion? applied = null;
        foreach (var p in promotions)
        {
            // A category promotion needs both ids present and equal, so a product passed with a
            // null categoryId can only match "all" or "product" promotions.
            var concerned = p.Scope switch
            {
                "all" => true,
                "category" => p.CategoryId is not null && p.CategoryId == categoryId,
                "product" => p.ProductIds is not null && p.ProductIds.Contains(productId),
                _ => false
            };
            if (!concerned) continue;

            // Percent results are rounded to whole units, midpoint away from zero: base 999 at 15
            // gives 999 × 85 / 100 = 849.15, so 849. "amount" floors at 0 (5 off a base of 3 gives
            // 0), and "price" never raises (a fixed 8 on a base of 6 stays 6).
            var v = p.Kind switch
            {
                "percent" => Math.Round(basePrice * (100m - p.Value) / 100m, 0, MidpointRounding.AwayFromZero),
                "amount" => Math.Max(0m, basePrice - p.Value),
                "price" => Math.Min(basePrice, p.Value),
                _ => basePrice
            };
            // The strict comparison keeps the earlier promotion on a tie, so enumeration order
            // decides which one is reported as applied.
            if (v < final) { final = v; applied = p; }
        }
        return (final, applied);
    }

    public async Task<List<PromotionDto>> ListAsync(CurrentUser user)
    {
        await using var db = await _dataSource.OpenConnectionAsync();
        // ActiveNowSql relies on the aliases p and e and on the establishment's timezone column.
        // Date bounds are inclusive, and days are ISO weekdays (1 Monday to 7 Sunday). The time
        // window is half-open: 11:00–14:00 covers 11:00 up to 13:59. When the start is later than
        // the end, the window wraps midnight: 22:00–02:00 is in force at 23:30 and at 01:00.
        var rows = await db.QueryAsync<PromotionDto>(
            "select p.id as Id, p.name as Name, p.kind as Kind, p.value as Value, p.scope as Scope, p.category_id as CategoryId,\n" +
            "       c.name as CategoryName, p.product_ids as ProductIds, p.days as Days,\n" +
            "       to_char(p.start_time, 'HH24:MI') as StartTime, to_char(p.end_time, 'HH24:MI') as EndTime,\n" +
            "       p.starts_on::timestamp as StartsOn, p.ends_on::timestamp as EndsOn, p.is_active as IsActive,\n" +
            "       (" + ActiveNowSql + ") as ActiveNow, p.version as Version\n" +
            "from promotions p join establishments e on e.id = p.establishment_id\n" +
            "left join categories c on c.id = p.category_id\n" +
            "where p.establishment_id = @EstablishmentId and p.tenant_id = @TenantId\n" +
            "order by p.is_active desc, p.name",
            new { user.EstablishmentId, user.TenantId });
        return rows.ToList();
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when the input is acceptable; start and
    /// end are set only when both times are given and parse.
    /// </summary>
    private static string? Validate(PromotionInput r, out TimeOnly? start, out TimeOnly? end)
    {
        start = end = null;
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Trim().Length > 100) return "Nom obligatoire (100 caractères maximum).";
        if (!Kinds.Contains(r.Kind)) return "Type : percent, amount ou price.";
        // At most two decimals are allowed: 12.345 rounds to 12.35, differs from itself and is
        // refused, while 12.30 passes.
        if (r.Value < 0 || decimal.Round(r.Value, 2) != r.Value) return "Valeur invalide.";
        // A percentage must be above 0 and at most 100; "price" accepts 0, since only the
        // non-negative check applies to it.
        if (r.Kind == "percent" && (r.Value <= 0 || r.Value > 100)) return "Pourcentage entre 1 et 100.";
        if (r.Kind == "amount" && r.Value <= 0) return "Montant de la réduction obligatoire.";
        if (!Scopes.Contains(r.Scope)) return "Portée : all, category ou product.";
        if (r.Scope == "category" && r.CategoryId is null) return "Choisissez la catégorie concernée.";
        if (r.Scope == "product" && (r.ProductIds is null || r.ProductIds.Count == 0)) return "Choisissez au moins un produit.";
        // A fixed price is refused with scope "all", so it has to name a category or specific
        // products.
        if (r.Kind == "price" && r.Scope == "all") return "Un prix fixe s'applique à une catégorie ou à des produits précis.";
        if (r.Days is not null && r.Days.Any(d => d is < 1 or > 7)) return "Jours : 1 (lundi) à 7 (dimanche).";
        // Either both times are given or neither; an empty Days list passes and means every day
        // under ActiveNowSql.
        if (string.IsNullOrWhiteSpace(r.StartTime) != string.IsNullOrWhiteSpace(r.EndTime))
            return "Indiquez l'heure de début et l'heure de fin.";
        if (!string.IsNullOrWhiteSpace(r.StartTime))
        {
            if (!TimeOnly.TryParse(r.StartTime, out var s) || !TimeOnly.TryParse(r.EndTime, out var e))
                return "Heures au format HH:MM.";
            // Equal times are refused because ActiveNowSql's half-open test would give an empty
            // window (time ≥ 12:00 and < 12:00 never holds).
            if (s == e) return "L'heure de fin doit différer de l'heure de début.";
            start = s; end = e;
        }
        // Equal dates pass, which makes a single-day promotion.
        if (r.StartsOn is not null && r.EndsOn is not null && r.StartsOn > r.EndsOn)
            return "La date de fin précède la date de début.";
        return null;
    }

    public async Task<Outcome<PromotionDto>> SaveAsync(CurrentUser user, Guid? id, PromotionInput r)
    {
        var err = Validate(r, out var start, out var end);
        if (err is not null) return Outcome<PromotionDto>.Fail(StatusCodes.Status400BadRequest, err);

        // ProductIds is deduplicated and sent only for "product" scope, so switching scope clears
        // stale ids; Days is deduplicated and sorted; times and dates are sent as text and cast in
        // SQL.
        var args = new
        {
            user.EstablishmentId, user.TenantId, id, Name = r.Name.Trim(), r.Kind, r.Value, r.Scope, r.CategoryId,
            ProductIds = r.Scope == "product" ? r.ProductIds!.Distinct().ToArray() : null,
            Days = r.Days?.Distinct().OrderBy(d => d).ToArray(), StartTime = start?.ToString("HH:mm"), EndTime = end?.ToString("HH:mm"),
            StartsOn = r.StartsOn?.ToString("yyyy-MM-dd"), EndsOn = r.EndsOn?.ToString("yyyy-MM-dd"), r.IsActive, r.ExpectedVersion
        };

        await using var db = await _dataSource.OpenConnectionAsync();
        // Each early return below disposes the transaction without committing, which rolls back
        // any update already issued.
        await using var tx = await db.BeginTransactionAsync();

        // The existing row is read only for its version, matched by id and establishment; a
        // missing row yields 404 before anything is written.
        var existing = id is null ? null : (await db.QueryAsync<PromotionDto>(new CommandDefinition(
            "select id as Id, version as Version, is_active as IsActive from promotions\n" +
            "where id = @id and establishment_id = @er",
            new { id, er = user.EstablishmentId }, tx))).FirstOrDefault();
        if (id is not null && existing is null) return Outcome<PromotionDto>.Fail(StatusCodes.Status404NotFound, "Promotion introuvable.");

        // One update for a pause and an edit alike; IsActive is false when pausing.
        const string UpdateSql =
            "update promotions set name=@Name, kind=@Kind, value=@Value::numeric, scope=@Scope, category_id=@CategoryId, product_ids=@ProductIds, days=@Days,\n" +
            "start_time=@StartTime::time, end_time=@EndTime::time, starts_on=@StartsOn::date, ends_on=@EndsOn::date, is_active=@IsActive,\n" +
            "    version=version+1, updated_at=now()\n" +
            "where id=@id and establishment_id=@EstablishmentId and tenant_id=@TenantId and version=@ExpectedVersion\n" +
            "returning version";

        // Pausing only needs the version, not a valid target, so a promotion whose products were
        // withdrawn can still be switched off; the other fields are saved with it, on an already
        // paused promotion too. A new promotion may be created paused.
        if (!r.IsActive && existing is not null)
        {
            // Checking the version here refuses a stale pause with 409 before any write.
            if (r.ExpectedVersion is null || r.ExpectedVersion != existing.Version)
                return Outcome<PromotionDto>.Fail(StatusCodes.Status409Conflict, "Un collaborateur a changé cette promotion depuis l'ouverture.");
            // The update's version filter covers a change committed after the read above: no row
            // matches, "returning" yields null, and the result is 409.
            var pausedVersion = await db.ExecuteScalarAsync<long?>(new CommandDefinition(UpdateSql, args, tx));
            if (pausedVersion is null)
                return Outcome<PromotionDto>.Fail(StatusCodes.Status409Conflict, "Un collaborateur a changé cette promotion depuis l'ouverture.");
            await tx.CommitAsync();
            // The reread runs on a new connection after the commit, so it returns the saved row
            // with its new version and ActiveNow.
            return Outcome<PromotionDto>.Ok((await ListAsync(user)).First(p => p.Id == id));
        }

        // Comme un produit proposé, une promotion doit s'appliquer à quelque chose de vendable :
        // un produit actif, ou une catégorie abritant des produits actifs.
        async Task<Outcome<PromotionDto>?> CheckTargetAsync()
        {
            // A category target must be active in this tenant and hold at least one active
            // product.
            if (r.Scope == "category")
            {
                var ok = await db.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "select exists(select 1 from categories where id = @CategoryId and tenant_id = @TenantId and is_active\n" +
                    "  and exists(select 1 from products where category_id = @CategoryId and tenant_id = @TenantId and is_active))",
                    args, tx));
                return ok ? null : Outcome<PromotionDto>.Fail(StatusCodes.Status404NotFound, "Catégorie introuvable ou sans produit vendable.");
            }
            // Scope "all" has no target to check, so it always passes.
            if (r.Scope != "product") return null;
            var count = await db.ExecuteScalarAsync<int>(new CommandDefinition(
                "select count(*) from products where id = any(@ProductIds) and tenant_id = @TenantId and is_active",
                args, tx));
            // If any requested product is missing, inactive or belongs to another tenant,
            // the count falls short and the save is refused.
            return count == args.ProductIds!.Length
                ? null
                : Outcome<PromotionDto>.Fail(StatusCodes.Status404NotFound, "Produit(s) introuvable(s) ou indisponible(s).");
        }

        if (existing is not null)
        {
            // Same version check as the pause path, done before the target queries so a stale edit
            // fails fast.
            if (r.ExpectedVersion is null || r.ExpectedVersion != existing.Version)
                return Outcome<PromotionDto>.Fail(StatusCodes.Status409Conflict, "Un collaborateur a changé cette promotion depuis l'ouverture.");
            // Unlike a pause, an active edit must still point at something sellable.
            var vErr = await CheckTargetAsync(); if (vErr is not null) return vErr;
            var newVersion = await db.ExecuteScalarAsync<long?>(new CommandDefinition(UpdateSql, args, tx));
            if (newVersion is null)
                return Outcome<PromotionDto>.Fail(StatusCodes.Status409Conflict, "Un collaborateur a changé cette promotion depuis l'ouverture.");
            await tx.CommitAsync();
            return Outcome<PromotionDto>.Ok((await ListAsync(user)).FirstOrDefault(p => p.Id == id));
        }

        var tErr = await CheckTargetAsync(); if (tErr is not null) return tErr;
        // The cap counts existing active promotions of the establishment, so at 50 even a new
        // paused promotion is refused; updates, including reactivation, do not check it.
        var activeCount = await db.ExecuteScalarAsync<int>(new CommandDefinition(
            "select count(*) from promotions where establishment_id = @EstablishmentId and is_active", args, tx));
        if (activeCount >= 50) return Outcome<PromotionDto>.Fail(StatusCodes.Status409Conflict, "50 promotions actives maximum.");
        // The generated id is returned so the response can pick the new row out of ListAsync.
        var newId = await db.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "insert into promotions (establishment_id, tenant_id, name, kind, value, scope, category_id, product_ids, days,\n" +
            "    start_time, end_time, starts_on, ends_on, is_active)\n" +
            "values (@EstablishmentId, @TenantId, @Name, @Kind, @Value::numeric, @Scope, @CategoryId, @ProductIds, @Days,\n" +
            "    @StartTime::time, @EndTime::time, @StartsOn::date, @EndsOn::date, @IsActive)\n" +
            "returning id", args, tx));
        await tx.CommitAsync();
        // 201 marks a creation; the update paths return Ok without a status.
        return Outcome<PromotionDto>.Ok((await ListAsync(user)).First(p => p.Id == newId), 201);
    }
}
