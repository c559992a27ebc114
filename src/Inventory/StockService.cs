/*
 * Reads and writes per-site stock for the current user's tenant, where a product's quantity is the
 * sum of its signed rows in stock_movements at that establishment. Single movements and inter-site
 * transfers first validate input, then open a transaction, take advisory locks per site and
 * product, and look up their idempotency key. Only on a first delivery do they write movements, a
 * sync_outbox event and an audit entry before committing. The committed result is then read again
 * on a new connection. The static helpers take a caller's connection and transaction, so their
 * reads run under locks that caller already holds; in this file only the transfer path calls
 * CheckSaleAsync.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Inventory;

// Un mouvement de stock par tenant/site : idempotencyKey obligatoire,
// quantité signée dans un ledger append-only, le solde est toujours recalculé
// — jamais de cache à maintenir.
public sealed class StockService
{
    /// <summary>
    /// Each public method opens its own pooled connection from this source and disposes it on
    /// return; nothing else is kept between calls.
    /// </summary>
    private readonly NpgsqlDataSource dataSource;
    public StockService(NpgsqlDataSource dataSource) => this.dataSource = dataSource;

    /// <summary>
    /// With productId null it lists every matching product; with an id it returns at most one row,
    /// which RecordAsync uses to reread a single balance after committing.
    /// </summary>
    public async Task<IReadOnlyList<StockBalance>> BalancesAsync(CurrentUser user, Guid? productId = null)
    {
        // The balance here is recomputed by the grouped subquery over all movements of the site,
        // so a product with no movement gets quantity 0 and a null LastMovementAt.
        await using var db = await dataSource.OpenConnectionAsync();

        // Le stock couvre les produits stockés et les ingrédients ; chaque ligne porte son propre seuil
        // et son dernier coût, pour l'établissement courant
        return (await db.QueryAsync<StockBalance>(
            """
            with s as (
              select p.id, p.name, p.sku, c.name as category, p.base_unit, p.product_type, p.last_cost,
                     coalesce(b.qty, 0) as qty, coalesce(ep.alert_threshold, p.alert_threshold) as threshold, b.last_at
              from products p
              left join establishment_prices ep on ep.product_id = p.id and ep.establishment_id = @EstablishmentId
              left join categories c on c.id = p.category_id
              left join (select product_id, sum(quantity_delta) as qty, max(created_at) as last_at from stock_movements
                         where establishment_id = @EstablishmentId group by product_id) b on b.product_id = p.id
              where p.tenant_id = @TenantId and p.track_stock and p.is_active
                and (ep.product_id is not null or p.product_type = 'ingredient' or b.product_id is not null)
                and (@productId::uuid is null or p.id = @productId))
            select id as ProductId, name as Name, sku as Sku, category as Category, base_unit as Unit, product_type as ProductType,
                   qty as Quantity, threshold as AlertThreshold, last_cost as LastCost,
                   round(greatest(qty, 0) * coalesce(last_cost, 0), 2) as Value,
                   case when qty <= 0 then 'out' when threshold is not null and qty <= threshold then 'low' else 'ok' end as Level,
                   last_at as LastMovementAt
            from s
            order by case when qty <= 0 then 0 when threshold is not null and qty <= threshold then 1 else 2 end, name
            """, new { user.EstablishmentId, user.TenantId, productId })).ToList();
    }

    /// <summary>
    /// Only the 100 most recent movements are returned, newest first; the join on products with the
    /// tenant filter yields nothing for a product id from another tenant.
    /// </summary>
    public async Task<IReadOnlyList<StockMovementDto>> MovementsAsync(CurrentUser user, Guid productId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return (await db.QueryAsync<StockMovementDto>(
            """
            select m.id as Id, m.movement_type as Type, m.quantity_delta as Quantity, m.reason as Reason,
                   m.source_type as SourceType, m.unit_cost as UnitCost, m.created_at as CreatedAt, u.display_name as CreatedBy
            from stock_movements m
            join products p on p.id = m.product_id and p.tenant_id = @TenantId
            left join users u on u.id = m.created_by
            where m.establishment_id = @EstablishmentId and m.product_id = @productId
            order by m.created_at desc limit 100
            """, new { user.EstablishmentId, user.TenantId, productId })).ToList();
    }

    /// <summary>
    /// Accepted values of StockMovementRequest.Type; the delta mapping further down relies on
    /// exactly these four.
    /// </summary>
    private static readonly string[] Types = ["receipt", "count", "waste", "adjustment"];

    /// <summary>
    /// Returns 201 with the new balance when a movement is written, and 200 with the current
    /// balance when the idempotency key was already used at this establishment.
    /// </summary>
    public async Task<Outcome<StockBalance>> RecordAsync(CurrentUser user, StockMovementRequest r)
    {
        // Each check below returns before any connection is opened, so a rejected request costs no
        // database work.
        if (!Types.Contains(r.Type))
            return Outcome<StockBalance>.BadRequest("Type : receipt, count, waste ou adjustment.");
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 150)
            return Outcome<StockBalance>.BadRequest("IdempotencyKey obligatoire (150 caractères maximum).");
        // Quantities allow at most 4 decimals and an absolute value up to 10,000,000; for example
        // 1.23456 rounds to 1.2346, differs from itself, and is rejected.
        if (decimal.Round(r.Quantity, 4) != r.Quantity || Math.Abs(r.Quantity) > 10_000_000)
            return Outcome<StockBalance>.BadRequest("Quantité invalide.");
        // Sign rules per type: receipt and waste take a positive amount (the sign is applied
        // later), count takes the absolute counted level so 0 is allowed, and adjustment is
        // already signed but cannot be 0.
        var invalid = r.Type switch
        {
            "receipt" or "waste" when r.Quantity <= 0 => "La quantité doit être positive.",
            "count" when r.Quantity < 0 => "La quantité comptée ne peut pas être négative.",
            "adjustment" when r.Quantity == 0 => "Un ajustement ne peut pas être nul.",
            _ => null
        };
        if (invalid is not null) return Outcome<StockBalance>.BadRequest(invalid);
        // Waste and adjustment need a non-blank reason; for count, a blank reason is replaced with
        // a generated before/after text.
        if (r.Type is "waste" or "adjustment" && string.IsNullOrWhiteSpace(r.Reason))
            return Outcome<StockBalance>.BadRequest("Motif obligatoire pour une perte ou un ajustement.");
        if (r.Reason is { Length: > 250 })
            return Outcome<StockBalance>.BadRequest("Motif : 250 caractères maximum.");
        // A unit cost is only accepted on a receipt, must lie between 0 and 1,000,000,000, and
        // have at most 2 decimals.
        if (r.UnitCost is { } uc && (r.Type != "receipt" || uc < 0 || uc > 1_000_000_000m || decimal.Round(uc, 2) != uc))
            return Outcome<StockBalance>.BadRequest("Coût unitaire invalide (réception uniquement).");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // The null/false/true result tells apart a product missing from this tenant (404) from one
        // that exists but has no stock tracking (400).
        var isStockTracked = await db.QuerySingleOrDefaultAsync<bool?>(
            "select track_stock from products where id = @ProductId and tenant_id = @TenantId",
            new { r.ProductId, user.TenantId }, tx);
        if (isStockTracked is null) return Outcome<StockBalance>.NotFound("Produit introuvable.");
        if (isStockTracked == false) return Outcome<StockBalance>.BadRequest("Ce produit n'a pas de suivi de stock.");

        // The lock is taken before the replay check and the balance read. Two requests for the
        // same site and product, even with the same key, therefore run one after the other, and
        // the second sees the first's committed row. A count delta is also computed against a
        // balance that no other writer taking this lock can change in between.
        await LockProductAsync(db, tx, user.EstablishmentId, r.ProductId);

        // Déjà ingéré : la réponse redevient le solde actuel (la réception peut avoir rejoué depuis le device).
        var replay = await db.ExecuteScalarAsync<bool>(
            "select exists(select 1 from stock_movements where establishment_id = @EstablishmentId and idempotency_key = @IdempotencyKey)",
            new { user.EstablishmentId, r.IdempotencyKey }, tx);

        // On a replay nothing is written; the transaction is still committed below, which releases
        // the advisory lock.
        if (!replay)
        {
            var current = await BalanceAsync(db, tx, user.EstablishmentId, r.ProductId);
            // For example, current 12: receipt 5 gives +5, waste 2 gives −2, count 9 gives 9 − 12
            // = −3, and adjustment −1.5 is stored as given.
            var delta = r.Type switch { "receipt" => r.Quantity, "waste" => -r.Quantity, "count" => r.Quantity - current, _ => r.Quantity };
            // A count with no reason gets a generated text, e.g. "Inventaire : 12 → 9"; other
            // types keep a null reason, and a supplied reason is trimmed.
            var reason = string.IsNullOrWhiteSpace(r.Reason)
                ? (r.Type == "count" ? $"Inventaire : {Fmt(current)} → {Fmt(r.Quantity)}" : null)
                : r.Reason.Trim();
            var id = Guid.NewGuid();
            await db.ExecuteAsync(
                """
                insert into stock_movements(id, establishment_id, product_id, quantity_delta, movement_type, source_type, source_id,
                            reason, idempotency_key, created_by, unit_cost)
                values (@id, @EstablishmentId, @ProductId, @delta, @Type, 'inventory', @id, @reason, @IdempotencyKey, @UserId, @UnitCost)
                """, new { id, user.EstablishmentId, r.ProductId, delta, r.Type, reason, r.IdempotencyKey, user.UserId, r.UnitCost }, tx);
            // Chaque réception avec coût met à jour le dernier coût du produit.
            if (r.UnitCost is not null)
                await db.ExecuteAsync("update products set last_cost = @UnitCost where id = @ProductId", new { r.UnitCost, r.ProductId }, tx);
            // The same details object feeds both the outbox payload and the audit entry, so both
            // record the balance before and after, e.g. before 12, after 9.
            var details = new { productId = r.ProductId, type = r.Type, delta, before = current, after = current + delta, reason };
            await db.ExecuteAsync(
                """
                insert into sync_outbox(event_id, tenant_id, establishment_id, event_type, aggregate_type, aggregate_id, aggregate_version, payload)
                values (@eventId, @TenantId, @EstablishmentId, 'stock.movement', 'stock_movement', @id, 1, cast(@payload as jsonb))
                """, new { eventId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, id, payload = JsonSerializer.Serialize(details) }, tx);
            // The audit action is built from the type, such as stock.receipt or stock.count, and
            // is written in the same transaction as the movement.
            await AuditWriter.WriteAsync(db, tx, $"stock.{r.Type}", user.TenantId, user.EstablishmentId, user.UserId, "product", r.ProductId, details);
        }
        // The commit comes before the reread because BalancesAsync opens a separate connection
        // that only sees committed rows.
        await tx.CommitAsync();

        // BalancesAsync drops inactive products, so this can return 404 even though the movement
        // was committed.
        var balance = (await BalancesAsync(user, r.ProductId)).FirstOrDefault();
        return balance is null
            ? Outcome<StockBalance>.NotFound("Produit inactif : solde non affiché.")
            : Outcome<StockBalance>.Ok(balance, replay ? 200 : 201);
    }

    // ---------------------------------------------------------------------
    // Politique de stock négatif (réglages établissement).
    // ---------------------------------------------------------------------

    public static readonly string[] Policies = ["allow", "warn", "block"];

    /// <summary>
    /// With no stored setting, or an unrecognized one, the result is "warn" (see PolicyAsync).
    /// </summary>
    public async Task<string> GetPolicyAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // No transaction is passed; this is a single read outside any lock.
        return await PolicyAsync(db, null, user.EstablishmentId);
    }

    /// <summary>
    /// Only values from Policies are stored, so PolicyAsync never has to fall back on a value
    /// written here.
    /// </summary>
    public async Task<Outcome<string>> SetPolicyAsync(CurrentUser user, StockPolicyRequest r)
    {
        if (!Policies.Contains(r.NegativePolicy))
            return Outcome<string>.BadRequest("Politique : allow, warn ou block.");

        await using var db = await dataSource.OpenConnectionAsync();
        // The insert creates an empty settings row if none exists, so the update always has a row
        // to change. jsonb_set then merges negativePolicy into the existing stock object, keeping
        // its other keys, and bumps the version.
        await db.ExecuteAsync(
            """
            insert into establishment_settings(establishment_id, settings) values (@EstablishmentId, '{}'::jsonb)
            on conflict (establishment_id) do nothing;
            update establishment_settings
              set settings = jsonb_set(settings, '{stock}', coalesce(settings -> 'stock', '{}'::jsonb) || jsonb_build_object('negativePolicy', @NegativePolicy::text), true),
                  version = version + 1, updated_at = now()
            where establishment_id = @EstablishmentId;
            """, new { user.EstablishmentId, r.NegativePolicy });
        // No transaction is open here, so the audit entry is written separately from the settings
        // update.
        await AuditWriter.WriteAsync(db, null, "settings.stock_policy", user.TenantId, user.EstablishmentId, user.UserId,
            details: new { policy = r.NegativePolicy });
        return Outcome<string>.Ok(r.NegativePolicy);
    }

    /// <summary>
    /// Lists the active sites of the same tenant other than the current one, sorted by name, which
    /// are the targets TransferAsync accepts.
    /// </summary>
    public async Task<IReadOnlyList<EstablishmentRef>> OtherEstablishmentsAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return (await db.QueryAsync<EstablishmentRef>(
            """
            select id as Id, name as Name from establishments
            where tenant_id = @TenantId and id <> @EstablishmentId and status = 'active' order by name
            """, new { user.TenantId, user.EstablishmentId })).ToList();
    }

    // ---------------------------------------------------------------------
    // Transferts internes — deux mouvements de signes opposés par article,
    // écrits dans une seule transaction avec une trace d'audit.
    // ---------------------------------------------------------------------

    public async Task<IReadOnlyList<TransferDto>> TransfersAsync(CurrentUser user, Guid? id = null)
    {
        // Shows transfers where the current site is either the source (Direction "out") or the
        // destination ("in"). Lines are rebuilt from the transfer_out movements, with the negated
        // quantity stripped of trailing zeros and then of a trailing dot, e.g. 2.5000 becomes 2.5.
        await using var db = await dataSource.OpenConnectionAsync();
        return (await db.QueryAsync<TransferDto>(
            """
            select t.id as Id, t.created_at as CreatedAt, ef.name as FromName, et.name as ToName,
                   case when t.from_establishment_id = @EstablishmentId then 'out' else 'in' end as Direction,
                   t.reason as Reason, u.display_name as CreatedBy,
                   (select string_agg(p.name || ' × ' || trim(trailing '.' from trim(trailing '0' from (-m.quantity_delta)::text)), ', ' order by p.name)
                    from stock_movements m join products p on p.id = m.product_id
                    where m.source_type = 'transfer' and m.source_id = t.id and m.movement_type = 'transfer_out') as Lines
            from stock_transfers t
            join establishments ef on ef.id = t.from_establishment_id
            join establishments et on et.id = t.to_establishment_id
            left join users u on u.id = t.created_by
            where t.tenant_id = @TenantId and (t.from_establishment_id = @EstablishmentId or t.to_establishment_id = @EstablishmentId)
              and (@id::uuid is null or t.id = @id)
            order by t.created_at desc limit 100
            """, new { user.TenantId, user.EstablishmentId, id })).ToList();
    }

    /// <summary>
    /// Returns 201 with the new transfer, or 200 with the existing one when the source site already
    /// used this idempotency key.
    /// </summary>
    public async Task<Outcome<TransferDto>> TransferAsync(CurrentUser user, StockTransferRequest r)
    {
        // A null Lines list is treated as empty and is then rejected by the 1–100 count check.
        var lines = r.Lines ?? [];
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 150)
            return Outcome<TransferDto>.BadRequest("IdempotencyKey obligatoire (150 caractères maximum).");
        // Transferring to the current establishment is refused before the database is touched.
        if (r.ToEstablishmentId == user.EstablishmentId)
            return Outcome<TransferDto>.BadRequest("Choisissez un autre établissement.");
        if (lines.Count == 0 || lines.Count > 100) return Outcome<TransferDto>.BadRequest("Ajoutez entre 1 et 100 articles.");
        // Each line must be positive, at most 10,000,000, and have at most 4 decimals, like single
        // movements.
        if (lines.Any(l => l.Quantity <= 0 || l.Quantity > 10_000_000 || decimal.Round(l.Quantity, 4) != l.Quantity))
            return Outcome<TransferDto>.BadRequest("Quantité invalide.");
        // Duplicate products are refused, so each product gets exactly one debit and one credit,
        // and the count comparison on the products lookup below holds.
        if (lines.Select(l => l.ProductId).Distinct().Count() != lines.Count)
            return Outcome<TransferDto>.BadRequest("Un article apparaît deux fois.");
        if (r.Reason is { Length: > 250 })
            return Outcome<TransferDto>.BadRequest("Motif : 250 caractères maximum.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // L'établissement cible doit exister, être actif et appartenir au MÊME tenant.
        if (!await db.ExecuteScalarAsync<bool>(
                "select exists(select 1 from establishments where id = @ToEstablishmentId and tenant_id = @TenantId and status = 'active')",
                new { r.ToEstablishmentId, user.TenantId }, tx))
            return Outcome<TransferDto>.BadRequest("Établissement destinataire inconnu.");

        // Both sites' locks are taken before the key is looked up, in ascending site then product id
        // order: a retry of this transfer waits here and then replays it, and a transfer the other
        // way takes the same locks in the same order, so neither deadlocks. The credit cannot
        // interleave with a count at the destination; the check below takes the source locks again.
        foreach (var site in new[] { user.EstablishmentId, r.ToEstablishmentId }.Order())
            foreach (var id in lines.Select(l => l.ProductId).Order()) await LockProductAsync(db, tx, site, id);

        // Idempotence : un envoi (même perdu) rejoue sans double débit ni double crédit.
        var replayId = await db.QuerySingleOrDefaultAsync<Guid?>(
            "select id from stock_transfers where from_establishment_id = @EstablishmentId and idempotency_key = @IdempotencyKey",
            new { user.EstablishmentId, r.IdempotencyKey }, tx);
        // The transfer row is looked up by source site and key, so a retry replays the existing
        // transfer with status 200 and never debits or credits twice.
        if (replayId is not null)
        {
            // Committing an empty transaction here releases the advisory locks before the reread
            // on another connection.
            await tx.CommitAsync();
            // The reread filters on the current site as source or destination; the found transfer
            // has this site as source, so First finds it.
            var replay = await TransfersAsync(user, replayId);
            return Outcome<TransferDto>.Ok(replay.First(t => t.Id == replayId.Value), 200);
        }

        // The product lookup below is checked against this array's length, so a missing, foreign
        // or untracked product makes the counts differ.
        var ids = lines.Select(l => l.ProductId).ToArray();
        // Produit hors tenant ou sans suivi de stock : le transfert est refusé.
        var products = (await db.QueryAsync<(Guid Id, string Name)>(
            "select id, name from products where id = any(@ids) and tenant_id = @TenantId and track_stock",
            new { ids, user.TenantId }, tx)).ToDictionary(p => p.Id, p => p.Name);
        // For example, 3 ids with one untracked product return 2 rows, 2 ≠ 3, and the transfer is
        // rejected.
        if (products.Count != ids.Length) return Outcome<TransferDto>.BadRequest("Article inconnu ou sans suivi de stock.");

        // Contrôle du stock source AVANT d'écrire, avec les mêmes règles que pour une vente.
        var check = await CheckSaleAsync(db, tx, user.EstablishmentId,
            lines.Select(l => (l.ProductId, products[l.ProductId], l.Quantity)).ToList());
        // Only a "block" policy stops the transfer; "warn" warnings go on into the audit entry.
        if (check.Error is not null) return Outcome<TransferDto>.BadRequest(check.Error);

        // This id links the transfer row to each movement through source_id, which is how
        // TransfersAsync rebuilds its lines.
        var transferId = Guid.NewGuid();
        var reason = string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason.Trim();
        await db.ExecuteAsync(
            """
            insert into stock_transfers(id, tenant_id, from_establishment_id, to_establishment_id, reason, idempotency_key, created_by)
            values (@transferId, @TenantId, @EstablishmentId, @ToEstablishmentId, @reason, @IdempotencyKey, @UserId)
            """, new { transferId, user.TenantId, user.EstablishmentId, r.ToEstablishmentId, reason, r.IdempotencyKey, user.UserId }, tx);
        // Per product, one negative row at the source and one positive row at the destination are
        // written with the same quantity, reason and cost. The two sites' totals therefore move by
        // equal and opposite amounts.
        foreach (var line in lines)
        {
            // Valeur au dernier coût connu du produit (NULL s'il n'y en a pas), portée par les deux mouvements.
            var lineCost = await db.ExecuteScalarAsync<decimal?>(
                "select last_cost from products where id = @ProductId", new { line.ProductId }, tx);
            await db.ExecuteAsync(
                """
                insert into stock_movements(id, establishment_id, product_id, quantity_delta, movement_type, source_type, source_id,
                            reason, created_by, unit_cost)
                values (@outId, @EstablishmentId, @ProductId, -@Quantity, 'transfer_out', 'transfer', @transferId, @reason, @UserId, @cost),
                       (@inId, @ToEstablishmentId, @ProductId, @Quantity, 'transfer_in', 'transfer', @transferId, @reason, @UserId, @cost)
                """,
                new { outId = Guid.NewGuid(), inId = Guid.NewGuid(), user.EstablishmentId, r.ToEstablishmentId, line.ProductId, line.Quantity, transferId, reason, user.UserId, cost = lineCost }, tx);
        }
        // A single outbox event covers the whole transfer and is attributed to the source
        // establishment, with the destination and lines in its payload.
        await db.ExecuteAsync(
            """
            insert into sync_outbox(event_id, tenant_id, establishment_id, event_type, aggregate_type, aggregate_id, aggregate_version, payload)
            values (@eventId, @TenantId, @EstablishmentId, 'stock.transfer', 'stock_transfer', @transferId, 1, cast(@payload as jsonb))
            """, new { eventId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, transferId, payload = JsonSerializer.Serialize(new { toEstablishmentId = r.ToEstablishmentId, lines }) }, tx);
        await AuditWriter.WriteAsync(db, tx, "stock.transfer", user.TenantId, user.EstablishmentId, user.UserId, "stock_transfer", transferId,
            new { to = r.ToEstablishmentId, lines, reason, warnings = check.Warnings });
        await tx.CommitAsync();

        // The new transfer is committed and has the latest created_at, so it is found in the list
        // read here.
        var created = await TransfersAsync(user);
        return Outcome<TransferDto>.Ok(created.First(t => t.Id == transferId), 201);
    }

    // ---------------------------------------------------------------------
    // Contrôle avant vente / transfert sortant (politique négatif + seuil d'alerte).
    // "block" refuse la sortie, "warn" la laisse passer avec un avertissement.
    // ---------------------------------------------------------------------

    internal static async Task<StockCheck> CheckSaleAsync(
        NpgsqlConnection db,
        NpgsqlTransaction? tx,
        Guid establishmentId,
        IReadOnlyList<(Guid ProductId, string Name, decimal Quantity)> lines)
    {
        // The result has either an error (block) or a list of warnings, which may be empty.
        var warnings = new List<string>();
        // An empty list skips reading the policy and taking any lock.
        if (lines.Count == 0) return new StockCheck(null, warnings);

        // The policy is read once per check and applied to every line.
        var policy = await PolicyAsync(db, tx, establishmentId);
        // Lines are handled in ascending product id, the same order TransferAsync uses, so callers
        // locking in this order do not deadlock. A lock this transaction already holds is simply
        // taken again, as PostgreSQL allows.
        foreach (var line in lines.OrderBy(l => l.ProductId))
        {
            await LockProductAsync(db, tx, establishmentId, line.ProductId);
            var current = await BalanceAsync(db, tx, establishmentId, line.ProductId);
            var after = current - line.Quantity;
            // For example, with current 5 and 7 requested, after is −2.
            if (after < 0)
            {
                // Under block, the first short line ends the check with "disponible 5, demandé 7";
                // under warn it adds "Stock négatif : … (-2)"; under allow nothing is recorded. In
                // every case the low-threshold test is skipped.
                if (policy == "block")
                    return new StockCheck(
                        $"Stock insuffisant : {line.Name} (disponible {Fmt(current)}, demandé {Fmt(line.Quantity)}).",
                        warnings);
                if (policy == "warn") warnings.Add($"Stock négatif : {line.Name} ({Fmt(after)})");
                continue;
            }
            // The threshold is the site's override if present, otherwise the product's default, as
            // in BalancesAsync.
            var threshold = await db.ExecuteScalarAsync<decimal?>(
                """
                select coalesce(ep.alert_threshold, p.alert_threshold) from products p
                left join establishment_prices ep on ep.product_id = p.id and ep.establishment_id = @establishmentId
                where p.id = @ProductId
                """, new { establishmentId, line.ProductId }, tx);
            // For example, current 10, quantity 7, threshold 3: after is 3, which is ≤ 3, so a
            // "Stock faible" warning is added.
            if (threshold is not null && after <= threshold) warnings.Add($"Stock faible : {line.Name} (reste {Fmt(after)})");
        }
        return new StockCheck(null, warnings);
    }

    // Recettes d'une vente, en une seule lecture pour toute la commande : mappe chaque plat
    // sur ses ingrédients stockés (plat sans recette : aucune ligne).
    internal static async Task<ILookup<Guid, RecipeIngredient>> RecipesAsync(
        NpgsqlConnection db, NpgsqlTransaction? tx, IEnumerable<Guid> productIds)
    {
        // Duplicates are removed so each dish appears once in the any(@ids) filter.
        var ids = productIds.Distinct().ToArray();
        // With no ids, an empty lookup is returned without a query; looking up any key in it
        // yields an empty sequence.
        if (ids.Length == 0) return Array.Empty<RecipeIngredient>().ToLookup(r => r.ProductId);
        return (await db.QueryAsync<RecipeIngredient>(
            """
            select rl.product_id as ProductId, rl.ingredient_id as IngredientId, i.name as Name, rl.quantity as Quantity
            from recipe_lines rl join products i on i.id = rl.ingredient_id
            where rl.product_id = any(@ids) and i.track_stock
            """, new { ids }, tx)).ToLookup(r => r.ProductId);
    }

    // Verrou advisory transactionnel sur une clé texte stable par établissement et produit.
    internal static Task LockProductAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid establishmentId, Guid productId) =>
        db.ExecuteAsync("select pg_advisory_xact_lock(hashtextextended(@key, 0))", new { key = $"stock:{establishmentId:N}:{productId:N}" }, tx);

    /// <summary>
    /// Returns 0 when the product has no movements at the site, thanks to coalesce.
    /// </summary>
    internal static Task<decimal> BalanceAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid establishmentId, Guid productId) =>
        db.ExecuteScalarAsync<decimal>(
            "select coalesce(sum(quantity_delta), 0) from stock_movements where establishment_id = @establishmentId and product_id = @productId",
            new { establishmentId, productId }, tx);

    /// <summary>
    /// Reads the negative-stock policy from the establishment settings JSON, within the caller's
    /// transaction when one is given.
    /// </summary>
    private static async Task<string> PolicyAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid establishmentId)
    {
        var policy = await db.ExecuteScalarAsync<string?>(
            "select settings -> 'stock' ->> 'negativePolicy' from establishment_settings where establishment_id = @establishmentId",
            new { establishmentId }, tx);
        // A missing settings row, a missing key or an unknown value all give "warn".
        return policy is not null && Policies.Contains(policy) ? policy : "warn";
    }

    /// <summary>
    /// Prints up to 4 decimals without trailing zeros, with a dot whatever the server culture:
    /// 2.5000 gives "2.5", 3 gives "3", −2 gives "-2".
    /// </summary>
    private static string Fmt(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    // Quantité d'un ingrédient stocké pour une unité du plat vendu.
    internal sealed class RecipeIngredient
    {
        /// <summary>
        /// The sold dish that the recipe line belongs to; it is the lookup key in RecipesAsync.
        /// </summary>
        public Guid ProductId { get; set; }
        /// <summary>
        /// The stocked ingredient to be consumed; RecipesAsync only returns ingredients with stock
        /// tracking.
        /// </summary>
        public Guid IngredientId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Amount of the ingredient per unit of dish; Needs multiplies it by the quantity sold,
        /// e.g. 0.125 × 3 = 0.375.
        /// </summary>
        public decimal Quantity { get; set; }
    }

    // Besoins agrégés d'une vente. Sans recette, la ligne ne sort le stock que si elle est elle-même un
    // produit stocké. Besoins issus d'une recette arrondis à 4 décimales.
    internal static List<(Guid ProductId, string Name, decimal Quantity)> Needs(
        IEnumerable<(Guid ProductId, string Name, decimal Quantity, bool TrackStock)> lines,
        ILookup<Guid, RecipeIngredient> recipes) =>
        lines
            .SelectMany(l => recipes[l.ProductId].Any()
                ? recipes[l.ProductId].Select(r => (r.IngredientId, r.Name, Quantity: decimal.Round(r.Quantity * l.Quantity, 4)))
                : l.TrackStock ? new[] { (l.ProductId, l.Name, l.Quantity) } : Enumerable.Empty<(Guid, string, decimal)>())
            .GroupBy(n => n.Item1)
            .Select(g => (g.Key, g.First().Item2, Quantity: g.Sum(n => n.Item3)))
            .ToList();
}
