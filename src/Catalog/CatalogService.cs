/*
 * Manages a tenant's product catalog in PostgreSQL through Dapper: the point-of-sale and admin
 * listings, product creation and update with per-establishment prices, barcodes and price history,
 * recipes, categories, product images stored on disk, and CSV import. Queries take TenantId, and
 * where prices or stock are involved EstablishmentId, from the CurrentUser passed in. CreateAsync,
 * UpdateAsync and SaveRecipeAsync each work inside one transaction. They first write the product
 * or recipe rows, then call WriteEventAsync for the outbox and audit entries, then reload the
 * result with the private ListAsync or RecipeLinesAsync on that same transaction, and only then
 * commit. ImportAsync turns each CSV row into a ProductInput and sends the rows that pass
 * validation through CreateAsync or UpdateAsync, so imported products follow the same rules and
 * version checks as edits made by hand.
 */
using System.Globalization;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Catalog;

public sealed partial class CatalogService(NpgsqlDataSource dataSource, IOptions<MediaOptions> media)
{
    // Stock = somme des mouvements de l'établissement.
    private const string StockJoin = """
        left join (select product_id, sum(quantity_delta) as qty from stock_movements
                   where establishment_id = @EstablishmentId group by product_id) b on b.product_id = p.id
        """;
    /// <summary>
    /// SQL fragment for the image URL, or null when no image is stored. The URL carries the product
    /// version, for example '/api/v1/products/{id}/image?v=7'. Saving an image raises the version,
    /// so the URL changes and clients do not keep showing a cached old picture.
    /// </summary>
    private const string ImageExpr =
        "case when p.image_path is not null then '/api/v1/products/' || p.id || '/image?v=' || p.version end";
    /// <summary>
    /// Correlated subquery that joins all barcodes of the product into one string, sorted and
    /// separated by single spaces. For example, codes B2 and A1 give "A1 B2". ImportAsync splits
    /// this string back on spaces when a row leaves the barcodes cell empty.
    /// </summary>
    private const string BarcodesExpr =
        "(select string_agg(pb.barcode, ' ' order by pb.barcode) from product_barcodes pb where pb.product_id = p.id and pb.tenant_id = p.tenant_id)";

    /// <summary>
    /// Products sellable at the caller's establishment, with stock state and any active promotion.
    /// The inner join on establishment_prices leaves out products that have no price there.
    /// StockLevel is 'none' when stock is not tracked and 'out' at zero or below. It is 'low' when
    /// the quantity is at or under the establishment threshold, or the product threshold if the
    /// establishment has none, and 'ok' otherwise. For example, qty 3 with threshold 5 gives 'low',
    /// and qty 3 with no threshold gives 'ok'.
    /// </summary>
    public async Task<IReadOnlyList<PosProduct>> PosCatalogAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Active promotions are loaded once here and matched against every row in memory below,
        // rather than looked up per product.
        var promotions = await PromotionService.ActiveAsync(db, null, user.EstablishmentId);
        var rows = (await db.QueryAsync<PosProduct>($"""
            select p.id as Id, p.name as Name, ep.price as Price, p.sku as Sku, c.name as Category, p.category_id as CategoryId,
                   p.preparation_station as Station, p.track_stock as TrackStock,
                   case when p.track_stock then coalesce(b.qty, 0) end as Stock,
                   case when not p.track_stock then 'none'
                        when coalesce(b.qty, 0) <= 0 then 'out'
                        when coalesce(ep.alert_threshold, p.alert_threshold) is not null
                             and coalesce(b.qty, 0) <= coalesce(ep.alert_threshold, p.alert_threshold) then 'low'
                        else 'ok' end as StockLevel,
                   {ImageExpr} as ImageUrl, {BarcodesExpr} as Barcodes
            from products p
            join establishment_prices ep on ep.product_id = p.id and ep.establishment_id = @EstablishmentId
            left join categories c on c.id = p.category_id
            {StockJoin}
            where p.tenant_id = @TenantId and p.is_active and not p.is_system
            order by c.sort_order nulls last, c.name nulls last, p.name
            """, new { user.EstablishmentId, user.TenantId })).ToList();
        foreach (var product in rows)
        {
            // Price keeps the establishment price. Only when a promotion comes back are PromoPrice
            // and PromoName filled, so a null PromoName means the product has no discount.
            var (effective, promo) = PromotionService.Apply(promotions, product.Id, product.CategoryId, product.Price);
            if (promo is not null)
            {
                product.PromoPrice = effective;
                product.PromoName = promo.Name;
            }
        }
        return rows;
    }

    /// <summary>
    /// Opens its own connection and delegates to the overload. ImportAsync uses it to index
    /// existing products by SKU.
    /// </summary>
    public async Task<IReadOnlyList<AdminProduct>> ListAsync(CurrentUser user, Guid? productId = null)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return await ListAsync(db, null, user, productId);
    }

    /// <summary>
    /// Admin listing that shares the caller's transaction, so writers can reload a row they have
    /// just changed before committing. The left join keeps products that have no price at this
    /// establishment, with Price null. AlertThreshold prefers the establishment value over the
    /// product value. A null productId lists the whole tenant, inactive products first-to-last
    /// after active ones. The ::uuid cast gives PostgreSQL a type for the parameter when it is
    /// null.
    /// </summary>
    private static async Task<IReadOnlyList<AdminProduct>> ListAsync(NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user, Guid? productId)
    {
        return (await db.QueryAsync<AdminProduct>($"""
            select p.id as Id, p.name as Name, p.sku as Sku, p.category_id as CategoryId, c.name as Category,
                   p.product_type as ProductType, p.base_unit as BaseUnit, p.track_stock as TrackStock,
                   p.preparation_station as Station, p.description as Description, p.is_active as IsActive,
                   ep.price as Price, coalesce(ep.alert_threshold, p.alert_threshold) as AlertThreshold, {BarcodesExpr} as Barcodes,
                   {ImageExpr} as ImageUrl, p.last_cost as LastCost,
                   (select count(*)::int from recipe_lines rl where rl.product_id = p.id) as RecipeLines, p.version as Version
            from products p
            left join establishment_prices ep on ep.product_id = p.id and ep.establishment_id = @EstablishmentId
            left join categories c on c.id = p.category_id
            where p.tenant_id = @TenantId and not p.is_system and (@productId::uuid is null or p.id = @productId)
            order by p.is_active desc, c.sort_order nulls last, p.name
            """, new { user.EstablishmentId, user.TenantId, productId }, transaction: tx)).ToList();
    }

    /// <summary>
    /// Returns the 50 most recent price changes for this product at the caller's establishment,
    /// newest first. The join on products keeps another tenant's product out. ChangedBy is null
    /// when the user row no longer matches, because of the left join.
    /// </summary>
    public async Task<IReadOnlyList<PriceChange>> PriceHistoryAsync(CurrentUser user, Guid productId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return (await db.QueryAsync<PriceChange>("""
            select h.old_price as OldPrice, h.new_price as NewPrice, h.changed_at as ChangedAt, u.display_name as ChangedBy
            from price_history h join products p on p.id = h.product_id left join users u on u.id = h.changed_by
            where h.product_id = @productId and h.establishment_id = @EstablishmentId and p.tenant_id = @TenantId
            order by h.changed_at desc limit 50
            """, new { productId, user.EstablishmentId, user.TenantId })).ToList();
    }

    /// <summary>
    /// SKU: 1 to 80 characters, each a letter, digit, dot, underscore, hyphen or slash.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._\\-/]{1,80}$")]
    private static partial Regex SkuPattern();

    /// <summary>
    /// Barcode: 1 to 64 letters, digits or hyphens. Spaces cannot pass, which keeps the
    /// space-separated form built by BarcodesExpr unambiguous.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9\\-]{1,64}$")]
    private static partial Regex BarcodePattern();

    /// Validations métier communes création/maj (retourne le message ou null).
    private string? Validate(ProductInput r)
    {
        // The checks run in order and return the first message found. The name length is measured
        // after trimming, so 200 letters plus padding spaces passes.
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Trim().Length > 200) return "Nom obligatoire (200 caractères maximum).";
        if (r.Sku is { Length: > 0 } sku && !SkuPattern().IsMatch(sku))
            return "SKU : lettres, chiffres, . _ - / (80 maximum).";
        // Rejects more than two decimals. For example, 12.345 rounds to 12.35 and differs, so it
        // is refused, while 12.50 is kept. A null price is allowed here; for a non-ingredient it
        // means no establishment price.
        if (r.Price is { } price && (price < 0 || price > 1_000_000_000 || decimal.Round(price, 2) != price))
            return "Prix invalide.";
        // Types and Stations are compared with their exact case. For this reason, ImportAsync
        // lowercases the type and station cells before building the input.
        if (!Types.Contains(r.ProductType)) return "Type : simple, service ou ingredient.";
        if (!Stations.Contains(r.Station)) return "Poste de préparation : none, kitchen ou bar.";
        if (string.IsNullOrWhiteSpace(r.BaseUnit) || r.BaseUnit.Length > 30) return "Unité invalide.";
        if (r.Description is { Length: > 500 }) return "Description : 500 caractères maximum.";
        // The property pattern matches only a non-null negative value, so a null threshold passes.
        if (r.AlertThreshold is < 0) return "Seuil d'alerte invalide.";
        if (r.ProductType == "service" && r.TrackStock) return "Un service n'a pas de stock.";
        if (r.ProductType == "ingredient" && !r.TrackStock) return "Un ingrédient est toujours suivi en stock.";
        if (r.ProductType == "ingredient" && r.Price is not null) return "Un ingrédient ne se vend pas : laissez le prix vide.";
        if (r.ProductType == "ingredient" && r.Station != "none") return "Un ingrédient n'a pas de poste de préparation.";
        // Barcodes are counted and checked after trimming, dropping blanks and removing
        // duplicates, so the 20 limit applies to distinct codes.
        var barcodes = NormalizeBarcodes(r.Barcodes);
        if (barcodes.Count > 20 || barcodes.Any(b => !BarcodePattern().IsMatch(b)))
            return "Codes-barres invalides (lettres/chiffres, 64 maximum).";
        return null;
    }

    /// <summary>
    /// Example: [" 123 ", "", "123", "ABC"] becomes ["123", "ABC"]. Distinct compares exactly, so
    /// "abc" and "ABC" both stay.
    /// </summary>
    private static List<string> NormalizeBarcodes(IEnumerable<string>? barcodes) =>
        (barcodes ?? []).Select(b => b.Trim()).Where(b => b.Length > 0).Distinct().ToList();

    /// <summary>
    /// Validation runs before a connection is opened. On a unique violation the method returns
    /// before commit, so disposing the transaction rolls back the partial insert. It answers 201
    /// with the row reloaded in the same transaction.
    /// </summary>
    public async Task<Outcome<AdminProduct>> CreateAsync(CurrentUser user, ProductInput r)
    {
        if (Validate(r) is { } error) return Outcome<AdminProduct>.BadRequest(error);
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // The category must belong to the caller's tenant. Its error outcome is returned as is,
        // and the open transaction is rolled back on dispose.
        if (await CheckCategoryAsync(db, tx, user, r.CategoryId) is { } categoryError) return categoryError;
        var productId = Guid.NewGuid();
        try
        {
            await db.ExecuteAsync("""
                insert into products(id, tenant_id, sku, name, track_stock, is_active, category_id, product_type, base_unit,
                                     preparation_station, description, alert_threshold)
                values (@id, @TenantId, @sku, @name, @TrackStock, @IsActive, @CategoryId, @ProductType, @BaseUnit, @Station, @description,
                        @AlertThreshold)
                """, new { id = productId, user.TenantId, sku = Blank(r.Sku), name = r.Name.Trim(), r.TrackStock, r.IsActive, r.CategoryId,
                    r.ProductType, BaseUnit = r.BaseUnit.Trim(), Station = r.Station, description = Blank(r.Description), r.AlertThreshold }, tx);
            // Stores the establishment price and threshold in establishment_prices and records
            // price history. A null price stores nothing for this establishment.
            await SetPriceAsync(db, tx, user, productId, r.Price, r.AlertThreshold, setThreshold: true);
            await SetBarcodesAsync(db, tx, user, productId, NormalizeBarcodes(r.Barcodes));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return Outcome<AdminProduct>.Conflict(UniqueMessage(ex));
        }
        // Runs after the inserts, so the outbox row reads the new product's stored version.
        await WriteEventAsync(db, tx, user, "product.created", productId, new { r.Name, r.Sku, r.Price });
        var rows = await ListAsync(db, tx, user, productId);
        // Single throws unless exactly one row comes back.
        var product = rows.Single();
        await tx.CommitAsync();
        return Outcome<AdminProduct>.Ok(product, StatusCodes.Status201Created);
    }

    /// <summary>
    /// Same flow as CreateAsync, plus a row lock and version check so that two tills cannot
    /// silently overwrite each other. The whole input replaces the stored values, and the price and
    /// barcodes are rewritten too.
    /// </summary>
    public async Task<Outcome<AdminProduct>> UpdateAsync(CurrentUser user, Guid id, ProductInput r)
    {
        if (Validate(r) is { } error) return Outcome<AdminProduct>.BadRequest(error);
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // Verrou + contrôle de version (concurrence multi-caisses).
        var current = await db.QuerySingleOrDefaultAsync<long?>(
            "select version from products where id = @id and tenant_id = @TenantId for update",
            new { id, user.TenantId }, tx);
        // No row means the id is unknown or belongs to another tenant; both give NotFound.
        if (current is null) return Outcome<AdminProduct>.NotFound("Produit introuvable.");
        // A null ExpectedVersion skips the check. For example, a caller holding version 4 while
        // the row is at 5 gets Conflict, and nothing is written.
        if (r.ExpectedVersion is { } expected && expected != current)
            return Outcome<AdminProduct>.Conflict("Produit modifié sur un autre poste : rechargez-le.");
        if (await CheckCategoryAsync(db, tx, user, r.CategoryId) is { } categoryError) return categoryError;
        try
        {
            // version is raised here, before WriteEventAsync, so the outbox event carries the new
            // version.
            await db.ExecuteAsync("""
                update products set name = @name, sku = @sku, category_id = @CategoryId, product_type = @ProductType,
                  base_unit = @BaseUnit, track_stock = @TrackStock, preparation_station = @Station, description = @description,
                  is_active = @IsActive, alert_threshold = @AlertThreshold, version = version + 1, updated_at = now()
                where id = @id
                """, new { id, name = r.Name.Trim(), sku = Blank(r.Sku), r.CategoryId, r.ProductType,
                    BaseUnit = r.BaseUnit.Trim(), r.TrackStock, Station = r.Station, description = Blank(r.Description),
                    r.IsActive, r.AlertThreshold }, tx);
            await SetPriceAsync(db, tx, user, id, r.Price, r.AlertThreshold, setThreshold: true);
            await SetBarcodesAsync(db, tx, user, id, NormalizeBarcodes(r.Barcodes));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return Outcome<AdminProduct>.Conflict(UniqueMessage(ex));
        }
        await WriteEventAsync(db, tx, user, "product.updated", id, new { r.Name, r.Sku, r.Price, r.IsActive });
        var rows = await ListAsync(db, tx, user, id);
        var product = rows.Single();
        await tx.CommitAsync();
        return Outcome<AdminProduct>.Ok(product);
    }

    /// <summary>
    /// Maps the two unique constraints known here to a readable message. Any other unique violation
    /// gets the generic text.
    /// </summary>
    private static string UniqueMessage(PostgresException ex) => ex.ConstraintName switch
    {
        "ux_products_tenant_sku" => "Ce SKU est déjà utilisé par un autre produit.",
        "product_barcodes_pkey" => "Un de ces codes-barres est déjà attribué à un autre produit.",
        _ => "Valeur déjà utilisée.",
    };

    /// <summary>
    /// Returns null when the category is acceptable, which includes no category at all. Otherwise
    /// it returns a ready BadRequest outcome that the caller can hand straight back.
    /// </summary>
    private static async Task<Outcome<AdminProduct>?> CheckCategoryAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, Guid? categoryId)
    {
        if (categoryId is null) return null;
        var exists = await db.ExecuteScalarAsync<bool>(
            "select exists(select 1 from categories where id = @categoryId and tenant_id = @TenantId)", new { categoryId, user.TenantId }, tx);
        return exists ? null : Outcome<AdminProduct>.BadRequest("Catégorie inconnue.");
    }

    /// <summary>
    /// Locks the existing price row first, so concurrent edits of the same price run one after the
    /// other. A null price deletes the establishment price and writes no history. Otherwise the row
    /// is upserted and its version raised. The stored threshold is replaced only when setThreshold
    /// is true.
    /// </summary>
    private static async Task SetPriceAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, Guid productId,
        decimal? price, decimal? threshold, bool setThreshold)
    {
        var old = await db.QuerySingleOrDefaultAsync<decimal?>(
            "select price from establishment_prices where establishment_id = @EstablishmentId and product_id = @productId for update",
            new { user.EstablishmentId, productId }, tx);
        if (price is null)
        {
            if (old is not null)
                await db.ExecuteAsync("delete from establishment_prices where establishment_id = @EstablishmentId and product_id = @productId",
                    new { user.EstablishmentId, productId }, tx);
            return;
        }
        await db.ExecuteAsync("""
            insert into establishment_prices(establishment_id, product_id, price, alert_threshold)
            values (@EstablishmentId, @productId, @price, @threshold)
            on conflict (establishment_id, product_id) do update set
              price = excluded.price,
              alert_threshold = case when @setThreshold then excluded.alert_threshold else establishment_prices.alert_threshold end,
              version = establishment_prices.version + 1, updated_at = now()
            """, new { user.EstablishmentId, productId, price, threshold, setThreshold }, tx);
        // History is written only when the value actually changes. A first price has a null old
        // value, so it is recorded, for example null to 4.50. Saving 4.50 over 4.50 adds nothing.
        if (old != price)
            await db.ExecuteAsync("""
                insert into price_history(id, establishment_id, product_id, old_price, new_price, changed_by)
                values (@id, @EstablishmentId, @productId, @old, @price, @UserId)
                """, new { id = Guid.NewGuid(), user.EstablishmentId, productId, old, price, user.UserId }, tx);
    }

    /// <summary>
    /// Replaces the whole barcode set: delete, then insert each code. The input is already
    /// deduplicated, so only a code held by another product can break product_barcodes_pkey, which
    /// UniqueMessage reports.
    /// </summary>
    private static async Task SetBarcodesAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, Guid productId, List<string> barcodes)
    {
        await db.ExecuteAsync(
            "delete from product_barcodes where product_id = @productId and tenant_id = @TenantId",
            new { productId, user.TenantId }, tx);
        foreach (var barcode in barcodes)
            await db.ExecuteAsync(
                "insert into product_barcodes(tenant_id, barcode, product_id) values (@TenantId, @barcode, @productId)",
                new { user.TenantId, barcode, productId }, tx);
    }

    /// <summary>
    /// The existence check comes first, so an unknown product returns NotFound instead of an empty
    /// recipe.
    /// </summary>
    public async Task<Outcome<List<RecipeLineDto>>> RecipeAsync(CurrentUser user, Guid productId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        if (!await db.ExecuteScalarAsync<bool>(
                "select exists(select 1 from products where id = @productId and tenant_id = @TenantId)",
                new { productId, user.TenantId }))
            return Outcome<List<RecipeLineDto>>.NotFound("Produit introuvable.");
        var lines = await RecipeLinesAsync(db, null, user, productId);
        return Outcome<List<RecipeLineDto>>.Ok(lines);
    }

    /// Lignes de recette d'un produit (ingrédient, qté) avec coût unitaire dernier achat et coût estimé.
    private static async Task<List<RecipeLineDto>> RecipeLinesAsync(NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user, Guid productId)
    {
        // Cost is quantity times the ingredient's last cost, rounded to cents. An unknown cost
        // counts as 0. For example, 0.25 × 3.99 = 0.9975, which gives 1.00.
        return (await db.QueryAsync<RecipeLineDto>("""
            select rl.ingredient_id as IngredientId, i.name as Name, i.base_unit as Unit, rl.quantity as Quantity,
                   i.last_cost as LastCost, round(rl.quantity * coalesce(i.last_cost, 0), 2) as Cost
            from recipe_lines rl join products i on i.id = rl.ingredient_id
            where rl.product_id = @productId and rl.tenant_id = @TenantId
            order by i.name
            """, new { productId, user.TenantId }, transaction: tx)).ToList();
    }

    /// <summary>
    /// Replaces a product's recipe as a whole. Null or empty Lines clears it, and clearing is
    /// allowed even for services and ingredients. Quantities must lie in (0, 100000] with at most
    /// four decimals, so 0.12345 is refused. An ingredient may appear once.
    /// </summary>
    public async Task<Outcome<List<RecipeLineDto>>> SaveRecipeAsync(CurrentUser user, Guid productId, RecipeInput r)
    {
        var lines = r.Lines ?? [];
        if (lines.Count > 50) return Outcome<List<RecipeLineDto>>.BadRequest("Recette : 50 ingrédients maximum.");
        if (lines.Any(l => l.Quantity <= 0 || l.Quantity > 100000 || decimal.Round(l.Quantity, 4) != l.Quantity))
            return Outcome<List<RecipeLineDto>>.BadRequest("Quantité d'ingrédient invalide.");
        if (lines.Select(l => l.IngredientId).Distinct().Count() != lines.Count)
            return Outcome<List<RecipeLineDto>>.BadRequest("Un ingrédient apparaît deux fois dans la recette.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // for update locks the product row until commit, so concurrent recipe saves on the same
        // product run one after the other.
        var productType = await db.QuerySingleOrDefaultAsync<string>(
            "select product_type from products where id = @productId and tenant_id = @TenantId for update",
            new { productId, user.TenantId }, tx);
        if (productType is null) return Outcome<List<RecipeLineDto>>.NotFound("Produit introuvable.");
        if (productType is "ingredient" or "service" && lines.Count > 0)
            return Outcome<List<RecipeLineDto>>.BadRequest("Seul un produit vendu peut avoir une recette.");
        if (lines.Count > 0)
        {
            var ids = lines.Select(l => l.IngredientId).ToArray();
            // The ids are distinct, as checked above. The count therefore equals their number only
            // when every one is a stock-tracked ingredient of this tenant.
            if (await db.ExecuteScalarAsync<int>(
                    "select count(*) from products where id = any(@ids) and tenant_id = @TenantId and product_type = 'ingredient' and track_stock",
                    new { ids, user.TenantId }, tx) != ids.Length)
                return Outcome<List<RecipeLineDto>>.BadRequest("Chaque ligne doit être un ingrédient du catalogue.");
        }
        await db.ExecuteAsync("delete from recipe_lines where product_id = @productId and tenant_id = @TenantId",
            new { productId, user.TenantId }, tx);
        foreach (var line in lines)
            await db.ExecuteAsync("""
                insert into recipe_lines(id, tenant_id, product_id, ingredient_id, quantity) values (@id, @TenantId, @productId, @IngredientId, @Quantity)
                """, new { id = Guid.NewGuid(), user.TenantId, productId, line.IngredientId, line.Quantity }, tx);
        // The version bump comes before WriteEventAsync, so the outbox row carries the new
        // version.
        await db.ExecuteAsync("update products set version = version + 1, updated_at = now() where id = @productId",
            new { productId }, tx);
        await WriteEventAsync(db, tx, user, "product.recipe_updated", productId, new { lines });
        var saved = await RecipeLinesAsync(db, tx, user, productId);
        await tx.CommitAsync();
        return Outcome<List<RecipeLineDto>>.Ok(saved);
    }

    // ---------- catégories

    public async Task<IReadOnlyList<CategoryDto>> CategoriesAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // ProductCount counts only active products. The list is ordered by sort order, then name.
        return (await db.QueryAsync<CategoryDto>("""
            select c.id as Id, c.name as Name, c.sort_order as SortOrder, c.is_active as IsActive,
                   (select count(*) from products p where p.category_id = c.id and p.is_active)::int as ProductCount
            from categories c where c.tenant_id = @TenantId order by c.sort_order, c.name
            """, new { user.TenantId })).ToList();
    }

    /// <summary>
    /// A null id creates a category with 201; otherwise the category is updated with 200. An update
    /// that touches no row, whether unknown or from another tenant, gives NotFound. There is no
    /// transaction: the result is read back from the full category list, and First throws if the
    /// row is not there.
    /// </summary>
    public async Task<Outcome<CategoryDto>> SaveCategoryAsync(CurrentUser user, Guid? id, CategoryInput r)
    {
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Trim().Length > 150)
            return Outcome<CategoryDto>.BadRequest("Nom de catégorie obligatoire.");
        await using var db = await dataSource.OpenConnectionAsync();
        var categoryId = id ?? Guid.NewGuid();
        if (id is null)
        {
            await db.ExecuteAsync(
                "insert into categories(id, tenant_id, name, sort_order, is_active) values (@categoryId, @TenantId, @name, @SortOrder, @IsActive)",
                new { categoryId, user.TenantId, name = r.Name.Trim(), r.SortOrder, r.IsActive });
        }
        else
        {
            var n = await db.ExecuteAsync("""
                update categories set name = @name, sort_order = @SortOrder, is_active = @IsActive, version = version + 1, updated_at = now()
                where id = @categoryId and tenant_id = @TenantId
                """, new { categoryId, user.TenantId, name = r.Name.Trim(), r.SortOrder, r.IsActive });
            if (n == 0) return Outcome<CategoryDto>.NotFound("Catégorie introuvable.");
        }
        var dto = (await CategoriesAsync(user)).First(c => c.Id == categoryId);
        return Outcome<CategoryDto>.Ok(dto, id is null ? StatusCodes.Status201Created : StatusCodes.Status200OK);
    }

    // ---------- image

    public async Task<Outcome<AdminProduct>> SaveImageAsync(CurrentUser user, Guid productId, IFormFile? file)
    {
        // The declared size is checked before anything is read into memory. The message rounds the
        // limit down to whole megabytes, so for example 2_500_000 bytes is shown as 2.
        if (file is null || file.Length == 0) return Outcome<AdminProduct>.BadRequest("Aucune image reçue.");
        if (file.Length > media.Value.MaxImageBytes)
            return Outcome<AdminProduct>.BadRequest($"Image trop lourde ({media.Value.MaxImageBytes / 1_000_000} Mo maximum).");
        byte[] bytes;
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms);
            bytes = ms.ToArray();
        }
        // The format comes from the file's own leading bytes, and the stored extension follows it.
        var extension = DetectImage(bytes);
        if (extension is null) return Outcome<AdminProduct>.BadRequest("Format accepté : PNG, JPEG ou WEBP.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        if (!await db.ExecuteScalarAsync<bool>(
                "select exists(select 1 from products where id = @productId and tenant_id = @TenantId)",
                new { productId, user.TenantId }, tx))
            return Outcome<AdminProduct>.NotFound("Produit introuvable.");

        // Images go under one folder per tenant, named with the 32-digit "N" form of the Guid, as
        // <root>/<tenant>/<product>.<ext>.
        var directory = Path.Combine(media.Value.Path, user.TenantId.ToString("N"));
        Directory.CreateDirectory(directory);
        // Une seule image par produit : on retire d'éventuelles autres extensions.
        foreach (var old in Directory.EnumerateFiles(directory, productId.ToString("N") + ".*")) File.Delete(old);
        var relative = Path.Combine(user.TenantId.ToString("N"), productId.ToString("N") + extension);
        await File.WriteAllBytesAsync(Path.Combine(media.Value.Path, relative), bytes);

        // Stores the relative path and raises the version. This changes the ?v= value in ImageUrl.
        await db.ExecuteAsync("update products set image_path = @relative, version = version + 1, updated_at = now() where id = @productId",
            new { relative, productId }, tx);
        await AuditWriter.WriteAsync(db, tx, "product.image", user.TenantId, user.EstablishmentId, user.UserId,
            "product", productId, new { size = bytes.Length, extension });
        var product = (await ListAsync(db, tx, user, productId)).Single();
        await tx.CommitAsync();
        return Outcome<AdminProduct>.Ok(product);
    }

    /// <summary>
    /// Resolves the stored relative path against the media root. It returns NotFound when the
    /// product has no image, when the resolved path falls outside the root, or when the file is
    /// missing. The content type follows the extension, and .jpg falls through to image/jpeg. The
    /// last-write time is passed on as the response's last-modified value.
    /// </summary>
    public async Task<IResult> GetImageAsync(Guid productId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var relative = await db.QuerySingleOrDefaultAsync<string?>(
            "select image_path from products where id = @productId", new { productId });
        if (relative is null) return Results.NotFound();
        var path = Path.GetFullPath(Path.Combine(media.Value.Path, relative));
        if (!path.StartsWith(Path.GetFullPath(media.Value.Path), StringComparison.Ordinal) || !File.Exists(path))
            return Results.NotFound();
        var type = Path.GetExtension(path) switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
        return Results.File(path, type, lastModified: File.GetLastWriteTimeUtc(path));
    }

    /// Format détecté sur les octets du fichier (on ne fait pas confiance au nom ou au type déclarés).
    internal static string? DetectImage(byte[] b)
    {
        // The minimum lengths keep every index in range. WEBP needs more than 12 bytes because it
        // reads bytes 8 to 11.
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ".png";
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ".jpg";
        if (b.Length > 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WEBP") return ".webp";
        return null;
    }

    // ---------- import

    private static readonly string[] Stations = ["none", "kitchen", "bar"];
    /// <summary>
    /// Allowed values for ProductInput.Station and ProductType, in lowercase. Validate compares
    /// them exactly.
    /// </summary>
    private static readonly string[] Types = ["simple", "service", "ingredient"];

    /// <summary>
    /// Imports products from CSV text. A row whose SKU is already known updates that product, and
    /// an empty or missing cell keeps its current value; any other row creates a product, and an
    /// unknown category name creates the category. Each row is checked with the product rules;
    /// with preview nothing is written, otherwise the good rows go through CreateAsync or
    /// UpdateAsync (price history included) and the bad ones are reported.
    /// </summary>
    public async Task<Outcome<ImportResult>> ImportAsync(CurrentUser user, ImportRequest request, bool preview)
    {
        // Strips a leading byte-order mark and normalizes line endings, then splits on newlines.
        // Split always returns at least one element, so lines[0] exists even for empty input.
        var lines = (request.Csv ?? "").TrimStart('\uFEFF').ReplaceLineEndings("\n").Split('\n');
        if (string.IsNullOrWhiteSpace(lines[0])) return Outcome<ImportResult>.BadRequest("Fichier CSV vide.");
        // The header line picks the separator: ';' first, then tab, then ','. For example,
        // "nom;prix" gives ';' even if a header also contains a comma.
        var separator = lines[0].Contains(';') ? ';' : lines[0].Contains('\t') ? '\t' : ',';
        // Headers are folded by Normalize and then mapped by ImportColumn, so "Catégorie" becomes
        // "categorie" and then "category".
        var columns = SplitCsv(lines[0], separator).Select(h => ImportColumn(Normalize(h))).ToList();
        if (!columns.Contains("name") && !columns.Contains("sku"))
            return Outcome<ImportResult>.BadRequest("Colonne « nom » ou « sku » obligatoire.");

        // Existing products, inactive ones included, indexed by SKU. A row whose SKU is found here
        // becomes an update of that product.
        var bySku = (await ListAsync(user)).Where(p => p.Sku is not null).ToDictionary(p => p.Sku!);
        var categories = (await CategoriesAsync(user)).ToList();
        var seen = new HashSet<string>();
        var report = new List<ImportLine>();
        for (var i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var cells = SplitCsv(lines[i], separator);
            // Gives null when the column is absent, the row is shorter, or the cell is blank once
            // trimmed. A null lets the existing product's value apply.
            string? Cell(string column) => columns.IndexOf(column) is var k and >= 0 && k < cells.Count ? Blank(cells[k]) : null;
            string? error = null;
            decimal? Number(string column, string label)
            {
                if (Cell(column) is not { } text) return null;
                if (TryDecimal(text, out var value)) return value;
                // ??= keeps the first parse error of the row. Returning null then falls back to
                // the current value, but the error still marks the row as rejected.
                error ??= label + " illisible : " + text;
                return null;
            }

            var sku = Cell("sku");
            var current = sku is null ? null : bySku.GetValueOrDefault(sku);
            var type = Cell("type")?.ToLowerInvariant() ?? current?.ProductType ?? "simple";
            var categoryName = Cell("category");
            // Every field falls back to the existing product, then to a default. A category name
            // that matches no known category, ignoring case, leaves CategoryId null for now.
            // ExpectedVersion is the version read at the start, so a product changed elsewhere
            // during the import fails in UpdateAsync with Conflict.
            var input = new ProductInput(
                Name: Cell("name") ?? current?.Name ?? "",
                Price: Number("price", "Prix") ?? current?.Price,
                Sku: sku,
                CategoryId: categoryName is null ? current?.CategoryId
                    : categories.FirstOrDefault(c => string.Equals(c.Name, categoryName, StringComparison.OrdinalIgnoreCase))?.Id,
                ProductType: type,
                BaseUnit: Cell("unit") ?? current?.BaseUnit ?? "unit",
                TrackStock: Cell("type") is null && current is not null ? current.TrackStock : type != "service",
                Station: Cell("station")?.ToLowerInvariant() ?? current?.Station ?? "none",
                Description: Cell("description") ?? current?.Description,
                Barcodes: [.. (Cell("barcodes") ?? current?.Barcodes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)],
                AlertThreshold: Number("threshold", "Seuil") ?? current?.AlertThreshold,
                IsActive: current?.IsActive ?? true,
                ExpectedVersion: current?.Version);
            // A SKU met earlier in the same file makes this row an error, and Validate is not run
            // for it.
            if (sku is not null && !seen.Add(sku)) error ??= "SKU en double dans le fichier.";
            error ??= Validate(input);
            if (error is null && !preview)
            {
                // A new category is created only for a row that will be written, so preview never
                // creates categories. Adding it to the list lets later rows with the same name
                // reuse it.
                if (categoryName is not null && input.CategoryId is null)
                {
                    var category = await SaveCategoryAsync(user, null, new CategoryInput(categoryName));
                    if (category.Value is { } created) categories.Add(created);
                    input = input with { CategoryId = category.Value?.Id };
                    error = category.Error;
                }
                if (error is null)
                    error = (current is null ? await CreateAsync(user, input) : await UpdateAsync(user, current.Id, input)).Error;
            }
            // Each row is reported as error, create or update. In preview, a valid row shows the
            // action it would take.
            report.Add(new ImportLine(i + 1, input.Name, error is not null ? "error" : current is null ? "create" : "update", error));
        }
        return Outcome<ImportResult>.Ok(new ImportResult(preview, report.Count(l => l.Action == "create"),
            report.Count(l => l.Action == "update"), report.Count(l => l.Action == "error"), report));
    }

    /// <summary>Maps a folded CSV header to its import column; other headers are ignored.</summary>
    private static string ImportColumn(string header) => header switch
    {
        "nom" => "name",
        "prix" => "price",
        "categorie" => "category",
        "poste" => "station",
        "unite" => "unit",
        "codes_barres" => "barcodes",
        "seuil" => "threshold",
        _ => header,
    };

    /// Découpage CSV minimal avec guillemets (séparateur simple caractère).
    private static List<string> SplitCsv(string line, char separator)
    {
        // Quotes switch quoting on and off wherever they appear and are not kept. A doubled quote
        // inside quotes gives one quote character. Example with ';': a;"b;c";"d""e" gives [a, b;c,
        // d"e]. Works on a single line, because ImportAsync splits on newlines first.
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else current.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { result.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        // The last field is added after the loop, so an empty line gives one empty field and a
        // trailing separator gives a trailing empty field.
        result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Folds a header for matching: it trims, lowercases, and drops accents by decomposing and
    /// removing non-spacing marks, then turns spaces and hyphens into underscores. For example,
    /// "Codes-barres" becomes "codes_barres" and "Unité" becomes "unite".
    /// </summary>
    private static string Normalize(string s) => new string(s.Trim().ToLowerInvariant()
        .Normalize(NormalizationForm.FormD)
        .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray())
        .Replace(' ', '_').Replace('-', '_');

    /// <summary>
    /// Removes ordinary, no-break and narrow no-break spaces, then turns a comma into a dot before
    /// parsing with the invariant culture. For example, "1 234,50" gives 1234.50, while "1,234.50"
    /// becomes "1.234.50" and fails.
    /// </summary>
    private static bool TryDecimal(string s, out decimal value) =>
        decimal.TryParse((s ?? "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace(',', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Whitespace-only or null gives null; any other value is trimmed.
    /// </summary>
    private static string? Blank(string? s) => String.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Runs inside the caller's transaction, so the outbox and audit rows commit or roll back
    /// together with the product change. aggregate_version is read from products at this point, so
    /// callers raise the version first. The details object is serialized to JSON for the outbox
    /// payload and also given to AuditWriter.
    /// </summary>
    private static async Task WriteEventAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user,
        string type, Guid productId, object details)
    {
        await db.ExecuteAsync("""
            insert into sync_outbox(event_id, tenant_id, establishment_id, event_type, aggregate_type, aggregate_id, aggregate_version, payload)
            values (@eventId, @TenantId, @EstablishmentId, @type, 'product', @productId,
                    (select version from products where id = @productId), cast(@payload as jsonb))
            """, new { eventId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, type, productId,
                payload = JsonSerializer.Serialize(details) }, tx);
        await AuditWriter.WriteAsync(db, tx, type, user.TenantId, user.EstablishmentId, user.UserId, "product", productId, details);
    }
}
