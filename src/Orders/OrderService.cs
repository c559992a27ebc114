/*
 * Runs a restaurant's dining room on PostgreSQL through Dapper. It covers the floor plan with live
 * order totals and upcoming bookings, opening orders, adding draft items, sending drafts to
 * preparation stations, per-item kitchen progress, cancelling, splitting, moving or merging
 * orders, bill requests, and area and table setup. Each public method opens its own connection
 * from the shared data source. Most order changes run in one transaction that locks the order
 * through LockOrderAsync, writes, calls BumpAsync, and reloads the result with LoadAsync before
 * committing. Returning before commit rolls back every write already made in that transaction.
 */
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Printing;

namespace Melvavel.LocalApi.Orders;

/// <summary>Commandes restaurant : salle, tickets, envoi cuisine, addition. Le paiement s'appuie sur <see cref="OrderDetail"/>.</summary>
public sealed class OrderService
{
    /// <summary>
    /// Shared pool that every public method opens its own connection from; the internal static
    /// helpers never open connections and always work on the connection and transaction their
    /// caller passes in.
    /// </summary>
    private readonly NpgsqlDataSource dataSource;

    /// <summary>
    /// Shared column list for order lines, which callers finish with their own where clause.
    /// LineTotal is rounded to two decimals on each line, so a quantity of 1.5 at 3.35 gives 5.03,
    /// and LoadAsync sums these rounded values.
    /// </summary>
    private const string ItemSelect = """
        select i.id as Id, i.order_id as OrderId, i.product_id as ProductId, i.product_name as ProductName, i.quantity as Quantity,
               i.unit_price as UnitPrice, round(i.quantity * i.unit_price, 2) as LineTotal, i.notes as Notes, i.station as Station,
               i.status as Status, i.cancel_reason as CancelReason, i.created_at as CreatedAt, i.sent_at as SentAt, i.ready_at as ReadyAt,
               a.display_name as AddedBy, i.sale_id as SaleId
        from order_items i left join users a on a.id = i.created_by
        """;

    public OrderService(NpgsqlDataSource dataSource) => this.dataSource = dataSource;

    // ---------------------------------------------------------- salle

    public async Task<IReadOnlyList<TableDto>> ListTablesAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Each table row carries at most the open order found by the left join. The filtered
        // aggregates leave out cancelled lines, and PaidTotal counts only lines already tied to a
        // sale. A table with no open order gets zero totals and counts through coalesce and count.
        var tables = (await db.QueryAsync<TableDto>("""
            select t.id as Id, t.area_id as AreaId, a.name as AreaName, t.name as Name, t.capacity as Capacity,
                   t.status as Status, t.version as Version,
                   o.id as OrderId, o.order_number as OrderNumber, o.version as OrderVersion, o.guests as Guests,
                   o.created_at as OpenedAt, u.display_name as WaiterName,
                   coalesce(sum(i.quantity * i.unit_price) filter (where i.status <> 'cancelled'), 0) as OrderTotal,
                   count(i.id) filter (where i.status <> 'cancelled')::int as ItemCount,
                   count(i.id) filter (where i.status = 'draft')::int as DraftCount,
                   count(i.id) filter (where i.status = 'ready')::int as ReadyCount,
                   coalesce(sum(i.quantity * i.unit_price) filter (where i.status <> 'cancelled' and i.sale_id is not null), 0) as PaidTotal
            from dining_tables t
            join dining_areas a on a.id = t.area_id
            left join orders o on o.table_id = t.id and o.status = 'open'
            left join users u on u.id = o.waiter_id
            left join order_items i on i.order_id = o.id
            where t.establishment_id = @EstablishmentId and t.tenant_id = @TenantId and t.is_active and a.is_active
            group by t.id, a.id, o.id, u.id
            order by a.sort_order, a.name, t.sort_order, t.name
            """, new { user.EstablishmentId, user.TenantId })).ToList();
        // Bookings are fetched on the same connection for a three-hour window, keyed by table id,
        // and merged in memory instead of joined in SQL.
        var reservations = await ReservationService.UpcomingByTableAsync(db, user.EstablishmentId, TimeSpan.FromHours(3));
        foreach (var table in tables)
        {
            // Tables without an upcoming booking keep their reservation fields unset.
            if (reservations.TryGetValue(table.Id, out var booking))
            {
                table.ReservationId = booking.Id;
                table.ReservationName = booking.Name;
                table.ReservationAt = booking.StartsAt;
                table.ReservationSize = booking.PartySize;
            }
        }
        return tables;
    }

    /// <summary>
    /// Read-only lookup with no transaction; returns null when the order does not exist in the
    /// caller's establishment and tenant.
    /// </summary>
    public async Task<OrderDetail?> GetAsync(CurrentUser user, Guid orderId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return await LoadAsync(db, null, user, orderId);
    }

    public async Task<IReadOnlyList<OrderDetail>> ListOpenAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Only the ids are selected here; each order is then loaded in full, one by one, in
        // opening order.
        var ids = await db.QueryAsync<Guid>("""
            select id from orders where establishment_id = @EstablishmentId and tenant_id = @TenantId and status = 'open'
            order by created_at
            """, new { user.EstablishmentId, user.TenantId });
        var result = new List<OrderDetail>();
        foreach (var id in ids)
        {
            // LoadAsync applies the same establishment and tenant filter, and a null result, for
            // example an order that vanished between the two queries, is skipped rather than
            // added.
            var detail = await LoadAsync(db, null, user, id);
            if (detail is not null) result.Add(detail);
        }
        return result;
    }

    /// <summary>File de préparation d'un poste : les articles envoyés, groupés FIFO.</summary>
    public async Task<IReadOnlyList<KitchenItemDto>> KitchenAsync(CurrentUser user, string station)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Lists lines of open orders at one station that are still new, in preparation or ready,
        // oldest send first. When a line has no recorded creator, AddedBy and AddedById fall back
        // to the order's waiter.
        var rows = await db.QueryAsync<KitchenItemDto>("""
            select i.id as Id, o.id as OrderId, o.order_number as OrderNumber, t.name as TableName,
                   u.display_name as WaiterName, i.product_name as ProductName, i.quantity as Quantity,
                   i.notes as Notes, i.status as Status, i.sent_at as SentAt,
                   coalesce(a.display_name, u.display_name) as AddedBy, coalesce(i.created_by, o.waiter_id) as AddedById
            from order_items i
            join orders o on o.id = i.order_id
            left join dining_tables t on t.id = o.table_id
            left join users u on u.id = o.waiter_id
            left join users a on a.id = i.created_by
            where o.establishment_id = @EstablishmentId and o.tenant_id = @TenantId and o.status = 'open'
              and i.station = @station and i.status in ('new','in_preparation','ready')
            order by i.sent_at, o.order_number, i.product_name
            """, new { user.EstablishmentId, user.TenantId, station });
        return rows.ToList();
    }

    // ---------------------------------------------------------- commandes

    public async Task<Outcome<OrderDetail>> OpenAsync(CurrentUser user, OpenOrderRequest r)
    {
        // Every check here runs before a connection is opened, so invalid requests cost no
        // database work.
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 150)
            return Outcome<OrderDetail>.BadRequest("IdempotencyKey obligatoire (150 caractères maximum).");
        if (r.OrderType is not ("dine_in" or "takeaway" or "delivery"))
            return Outcome<OrderDetail>.BadRequest("Type de commande : dine_in, takeaway ou delivery.");
        // Only dine-in orders require a table, but takeaway and delivery orders may still name
        // one, and it is then checked and occupied below.
        if (r.OrderType == "dine_in" && r.TableId is null)
            return Outcome<OrderDetail>.BadRequest("Choisissez une table.");
        // The pattern is checked only when Guests has a value, so a null guest count passes.
        if (r.Guests is < 1 or > 200) return Outcome<OrderDetail>.BadRequest("Nombre de couverts invalide.");
        if (r.Note?.Length > 500) return Outcome<OrderDetail>.BadRequest("Note : 500 caractères maximum.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // An existing order is found by the key within the establishment, not the tenant, which
        // lets a retried request return the first result instead of opening a second order.
        var existingId = await db.QuerySingleOrDefaultAsync<Guid?>(
            "select id from orders where establishment_id = @EstablishmentId and idempotency_key = @IdempotencyKey",
            new { user.EstablishmentId, r.IdempotencyKey }, tx);
        if (existingId is { } found)
        {
            var replay = await LoadAsync(db, tx, user, found);
            await tx.CommitAsync();
            // A replay answers 200, while a new order answers 201, so callers can tell the two
            // apart.
            return Outcome<OrderDetail>.Ok(replay!, 200);
        }

        if (r.TableId is { } tableId)
        {
            // The row lock makes concurrent openings on the same table queue here. The second
            // request then sees the table already occupied and gets a conflict instead of opening
            // a duplicate order.
            var status = await db.QuerySingleOrDefaultAsync<string>("""
                select status from dining_tables
                where id = @tableId and establishment_id = @EstablishmentId and tenant_id = @TenantId and is_active
                for update
                """, new { tableId, user.EstablishmentId, user.TenantId }, tx);
            if (status is null) return Outcome<OrderDetail>.NotFound("Table introuvable.");
            // Only free or reserved tables can take a new order; occupied, bill_requested and
            // to_clean tables all end in a conflict.
            if (status is not ("free" or "reserved"))
                return Outcome<OrderDetail>.Conflict("Table occupée ou à nettoyer : ouvrez sa commande en cours.");
        }

        // The order number is taken from the per-establishment sequence inside this transaction,
        // so a rollback also undoes the increment.
        var (orderId, orderNumber) = await InsertOrderAsync(db, tx, user, r);
        if (r.TableId is { } t) await SetTableStatusAsync(db, tx, t, "occupied");
        await AuditWriter.WriteAsync(db, tx, "order.open", user.TenantId, user.EstablishmentId, user.UserId,
            "order", orderId, new { orderNumber, r.TableId, r.OrderType });
        // Loading inside the transaction lets the response include the uncommitted order row.
        var detail = await LoadAsync(db, tx, user, orderId);
        await tx.CommitAsync();
        return Outcome<OrderDetail>.Ok(detail!, 201);
    }

    /// <summary>Ajoute des articles en brouillon ; idempotent via la clé de lot.</summary>
    public async Task<Outcome<OrderDetail>> AddItemsAsync(CurrentUser user, Guid orderId, AddItemsRequest r)
    {
        // The batch is limited to 100 lines, and each line below costs one product query and one
        // insert.
        if (r.Items is null || r.Items.Count == 0 || r.Items.Count > 100)
            return Outcome<OrderDetail>.BadRequest("Ajoutez entre 1 et 100 articles.");
        // Quantities must be above zero, at most 10000, and carry no more than four decimals. For
        // example, 1.25 passes, but 0.12345 rounds to 0.1234, differs from the input, and is
        // refused.
        if (r.Items.Any(i => i.Quantity <= 0m || i.Quantity > 10000m || decimal.Round(i.Quantity, 4) != i.Quantity))
            return Outcome<OrderDetail>.BadRequest("Quantité invalide.");
        if (r.Items.Any(i => i.Notes?.Length > 250)) return Outcome<OrderDetail>.BadRequest("Note d'article : 250 caractères maximum.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // This length check runs after the connection and transaction are opened; returning here
        // just disposes them.
        if (r.IdempotencyKey?.Length > 150) return Outcome<OrderDetail>.BadRequest("IdempotencyKey : 150 caractères maximum.");
        if (!string.IsNullOrWhiteSpace(r.IdempotencyKey))
        {
            // This first pass checks for a known batch key before any lock. A replay returns the
            // current order without checking its version or whether it is still open.
            var seen = await db.ExecuteScalarAsync<bool>(
                "select exists(select 1 from order_item_batches where order_id = @orderId and idempotency_key = @IdempotencyKey)",
                new { orderId, r.IdempotencyKey }, tx);
            if (seen)
            {
                var existing = await LoadAsync(db, tx, user, orderId);
                await tx.CommitAsync();
                return existing is null ? Outcome<OrderDetail>.NotFound("Commande introuvable.") : Outcome<OrderDetail>.Ok(existing, 200);
            }
        }

        // From here on the order row is locked, and a stale ExpectedVersion or a closed order ends
        // the request with nothing written.
        var (order, locked) = await LockOrderAsync(db, tx, user, orderId, r.ExpectedVersion);
        if (locked is not null) return locked;

        if (!string.IsNullOrWhiteSpace(r.IdempotencyKey))
        {
            // Recording the key under the order lock catches a concurrent request with the same
            // key that got past the first check. Zero affected rows means the other request
            // already owns the key.
            var fresh = await db.ExecuteAsync("""
                insert into order_item_batches(order_id, idempotency_key, created_by) values (@orderId, @IdempotencyKey, @UserId)
                on conflict do nothing
                """, new { orderId, r.IdempotencyKey, user.UserId }, tx);
            if (fresh == 0)
            {
                var existing = await LoadAsync(db, tx, user, orderId);
                await tx.CommitAsync();
                return Outcome<OrderDetail>.Ok(existing!, 200);
            }
        }

        // Active promotions are loaded once for the whole batch and applied to each line in
        // memory.
        var promotions = await PromotionService.ActiveAsync(db, tx, user.EstablishmentId);
        foreach (var input in r.Items)
        {
            // The price comes from the establishment's own price list, so a product with no price
            // there is treated as unknown.
            var article = await db.QuerySingleOrDefaultAsync<ProductRow>("""
                select p.name as Name, ep.price as Price, p.preparation_station as Station, p.category_id as CategoryId
                from products p join establishment_prices ep on ep.product_id = p.id and ep.establishment_id = @EstablishmentId
                where p.id = @ProductId and p.tenant_id = @TenantId and p.is_active
                """, new { productId = input.ProductId, user.EstablishmentId, user.TenantId }, tx);
            // Returning here leaves the transaction uncommitted, so the lines inserted so far and
            // the batch key are rolled back together.
            if (article is null)
                return Outcome<OrderDetail>.BadRequest($"Produit inconnu ou sans prix : {input.ProductId}.");
            // Apply yields the unit price to charge and the promotion used, if any. When a
            // promotion applies, the catalog price is kept as list_price so the discount can be
            // traced.
            var (unitPrice, promotion) = PromotionService.Apply(promotions, input.ProductId, article.CategoryId, article.Price);
            // The status column is not set, so new lines take the column default. SendAsync later
            // picks up lines whose status is draft.
            await db.ExecuteAsync("""
                insert into order_items(id, order_id, product_id, product_name, quantity, unit_price, notes, station, created_by,
                                        list_price, promotion_id, promotion_name)
                values (@id, @orderId, @ProductId, @Name, @Quantity, @price, @notes, @Station, @UserId, @listPrice, @promotionId, @promotionName)
                """, new
            {
                id = Guid.NewGuid(), orderId, productId = input.ProductId, name = article.Name, quantity = input.Quantity,
                price = unitPrice, notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim(),
                station = article.Station, user.UserId,
                listPrice = promotion is null ? (decimal?)null : article.Price,
                promotionId = promotion?.Id, promotionName = promotion?.Name,
            }, tx);
        }
        // The version is bumped once for the whole batch, not once per line.
        await BumpAsync(db, tx, orderId);
        var detail = await LoadAsync(db, tx, user, orderId);
        await tx.CommitAsync();
        return Outcome<OrderDetail>.Ok(detail!, 200);
    }

    /// <summary>Envoie les brouillons en cuisine : impression par poste de préparation.</summary>
    public async Task<Outcome<OrderDetail>> SendAsync(CurrentUser user, Guid orderId, OrderVersionRequest r)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        var (order, locked) = await LockOrderAsync(db, tx, user, orderId, r.ExpectedVersion);
        if (locked is not null) return locked;

        // The draft rows are locked and read before the update, because after it their status is
        // no longer draft. This snapshot feeds the tickets.
        var drafts = (await db.QueryAsync<DraftRow>("""
            select id as Id, product_name as Name, quantity as Quantity, station as Station, notes as Notes
            from order_items where order_id = @orderId and status = 'draft' for update
            """, new { orderId }, tx)).ToList();
        // Rejecting an empty send also avoids bumping the version and writing an audit entry when
        // there is nothing to send.
        if (drafts.Count == 0) return Outcome<OrderDetail>.BadRequest("Aucun nouvel article à envoyer.");

        // Article sans poste (station « none ») : il part « servi » sans ticket cuisine.
        await db.ExecuteAsync("""
            update order_items set
              status = case when station = 'none' then 'served' else 'new' end,
              sent_at = now(),
              served_at = case when station = 'none' then now() else served_at end,
              version = version + 1
            where order_id = @orderId and status = 'draft'
            """, new { orderId }, tx);

        // The ticket label is the table name and the order number, such as "T4 · C-00012", or just
        // the number for an order without a table.
        var tableLabel = order.TableName is null ? order.OrderNumber : $"{order.TableName} · {order.OrderNumber}";
        // The print lines come from the draft snapshot, with any note added in parentheses, such
        // as "Burger (no onion)". The job is queued inside the same transaction, so a rollback
        // also drops it.
        await PrintService.EnqueuePreparationAsync(db, tx, user.TenantId, user.EstablishmentId, user.UserId,
            orderId, tableLabel,
            drafts.Select(d => new PrintService.PreparationLine(
                string.IsNullOrWhiteSpace(d.Notes) ? d.Name : $"{d.Name} ({d.Notes})", d.Quantity, d.Station)).ToList(),
            copy: true, route: "order");

        // The version is bumped after the prints are queued, so a client still holding the old
        // version cannot send the same drafts twice.
        await BumpAsync(db, tx, orderId);
        await AuditWriter.WriteAsync(db, tx, "order.send", user.TenantId, user.EstablishmentId, user.UserId,
            "order", orderId, new { sent = drafts.Count });
        var detail = await LoadAsync(db, tx, user, orderId);
        await tx.CommitAsync();
        return Outcome<OrderDetail>.Ok(detail!, 200);
    }

    /// <summary>Avancement cuisine d'un article ; le passage à « prêt » ou « servi » est horodaté.</summary>
    public async Task<Outcome<OrderItemDto>> SetItemStatusAsync(CurrentUser user, Guid itemId, ItemStatusRequest r)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // Both the line and its order are locked, so the order cannot be closed or changed while
        // the line status moves.
        var item = await db.QuerySingleOrDefaultAsync<ItemLockRow>("""
            select i.id as Id, i.order_id as OrderId, i.status as Status, o.status as OrderStatus
            from order_items i join orders o on o.id = i.order_id
            where i.id = @itemId and o.establishment_id = @EstablishmentId and o.tenant_id = @TenantId
            for update of i, o
            """, new { itemId, user.EstablishmentId, user.TenantId }, tx);
        if (item is null) return Outcome<OrderItemDto>.NotFound("Article introuvable.");
        if (item.OrderStatus != "open") return Outcome<OrderItemDto>.Conflict("Commande clôturée.");
        // Allowed moves are new to in_preparation or ready, in_preparation to ready or back to
        // new, and ready to served or back to in_preparation. Draft, served, cancelled and unknown
        // values have no way out.
        var allowed = (item.Status, r.Status) switch
        {
            ("new", "in_preparation" or "ready") => true,
            ("in_preparation", "ready" or "new") => true,
            ("ready", "served" or "in_preparation") => true,
            _ => false,
        };
        if (!allowed) return Outcome<OrderItemDto>.Conflict($"Passage « {item.Status} » → « {r.Status} » impossible.");

        // ready_at and served_at are stamped only when the new status is ready or served. A step
        // back keeps the earlier stamp.
        await db.ExecuteAsync("""
            update order_items set status = @Status, version = version + 1,
              ready_at = case when @Status = 'ready' then now() else ready_at end,
              served_at = case when @Status = 'served' then now() else served_at end
            where id = @itemId
            """, new { r.Status, itemId }, tx);
        await BumpAsync(db, tx, item.OrderId);
        // Only the changed line is returned, read through ItemSelect inside the transaction.
        var dto = await db.QuerySingleAsync<OrderItemDto>($"{ItemSelect} where i.id = @itemId", new { itemId }, tx);
        await tx.CommitAsync();
        return Outcome<OrderItemDto>.Ok(dto, 200);
    }

    /// <summary>Annulation d'un article ; motif obligatoire. Annuler un article déjà envoyé exige la permission
    /// supplémentaire sale.void.</summary>
    public async Task<Outcome<OrderDetail>> CancelItemAsync(CurrentUser user, IReadOnlyCollection<string> permissions,
        Guid orderId, Guid itemId, CancelRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Length > 250)
            return Outcome<OrderDetail>.BadRequest("Motif obligatoire (250 caractères maximum).");
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // The order is locked first and the line second, the same order other methods use, so two
        // requests take the locks in the same sequence.
        var (_, locked) = await LockOrderAsync(db, tx, user, orderId, r.ExpectedVersion);
        if (locked is not null) return locked;
        // Any line already tied to a sale reads as paid whatever its own status, so a paid line is
        // never treated as cancelled or draft here.
        var status = await db.QuerySingleOrDefaultAsync<string?>(
            "select case when sale_id is not null then 'paid' else status end from order_items where id = @itemId and order_id = @orderId for update",
            new { itemId, orderId }, tx);
        if (status is null) return Outcome<OrderDetail>.NotFound("Article introuvable.");
        if (status == "cancelled") return Outcome<OrderDetail>.Conflict("Article déjà annulé.");
        if (status == "paid") return Outcome<OrderDetail>.Conflict("Article déjà payé : annulez ou remboursez la vente correspondante.");
        // Draft lines can be cancelled freely; lines in SentStates also need the sale.void
        // permission.
        if (SentStates.Contains(status) && !permissions.Contains("sale.void"))
            return Outcome<OrderDetail>.Forbidden("Article déjà envoyé : l'annulation exige un responsable.");

        // The trimmed reason is stored on the line, and the audit entry keeps the previous status
        // under "was".
        await db.ExecuteAsync("""
            update order_items set status = 'cancelled', cancel_reason = @reason, version = version + 1 where id = @itemId
            """, new { reason = r.Reason.Trim(), itemId }, tx);
        await BumpAsync(db, tx, orderId);
        await AuditWriter.WriteAsync(db, tx, "order.item_cancel", user.TenantId, user.EstablishmentId, user.UserId,
            "order_item", itemId, new { orderId, was = status, r.Reason });
        var detail = await LoadAsync(db, tx, user, orderId);
        await tx.CommitAsync();
        return Outcome<OrderDetail>.Ok(detail!, 200);
    }

    // États considérés comme « envoyés » à la cuisine : retirer leur montant exige un responsable.
    private static readonly string[] SentStates = ["new", "in_preparation", "ready", "served"];

    /// <summary>Détache une part d'une ligne (répartition d'addition) : la part restante reste due tandis que la
    /// part détachée peut être encaissée séparément. Les deux lignes gardent prix et avancement cuisine.</summary>
    public async Task<Outcome<OrderDetail>> SplitItemAsync(CurrentUser user, Guid orderId, Guid itemId, SplitItemRequest r)
    {
        // Only the lower bound and four-decimal precision are checked here; the upper bound is
        // checked against the line's quantity once it is locked.
        if (r.Quantity <= 0m || decimal.Round(r.Quantity, 4) != r.Quantity) return Outcome<OrderDetail>.BadRequest("Quantité invalide.");
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        var (_, locked) = await LockOrderAsync(db, tx, user, orderId, r.ExpectedVersion);
        if (locked is not null) return locked;
        var item = await db.QuerySingleOrDefaultAsync<SplitRow>(
            "select quantity as Quantity, status as Status, sale_id as SaleId from order_items where id = @itemId and order_id = @orderId for update",
            new { itemId, orderId }, tx);
        if (item is null) return Outcome<OrderDetail>.NotFound("Article introuvable.");
        // Cancelled or paid lines cannot be split, so the split always works on an amount still
        // owed.
        if (item.Status == "cancelled" || item.SaleId is not null) return Outcome<OrderDetail>.Conflict("Article annulé ou déjà payé.");
        // The part to detach must be strictly less than the line's quantity, so both resulting
        // lines stay positive.
        if (r.Quantity >= item.Quantity) return Outcome<OrderDetail>.BadRequest("La part détachée doit être inférieure à la quantité de l'article.");

        var newId = Guid.NewGuid();
        // The copy keeps the unit price, status, station, creator and timestamps, including
        // created_at, so LoadAsync lists it next to its source. For example, a line of 3 split by
        // 1 becomes a line of 2 and a new line of 1.
        await db.ExecuteAsync("""
            insert into order_items(id, order_id, product_id, product_name, quantity, unit_price, notes, station, status, created_by, created_at,
                                    sent_at, ready_at, served_at, list_price, promotion_id, promotion_name)
            select @newId, order_id, product_id, product_name, @Quantity, unit_price, notes, station, status, created_by, created_at,
                   sent_at, ready_at, served_at, list_price, promotion_id, promotion_name
            from order_items where id = @itemId;
            update order_items set quantity = quantity - @Quantity, version = version + 1 where id = @itemId;
            """, new { newId, r.Quantity, itemId }, tx);
        // Both statements run in one command inside the transaction, so the copy and the reduction
        // always happen together.
        await BumpAsync(db, tx, orderId);
        await AuditWriter.WriteAsync(db, tx, "order.item_split", user.TenantId, user.EstablishmentId, user.UserId,
            "order_item", itemId, new { orderId, r.Quantity, newId });
        var detail = await LoadAsync(db, tx, user, orderId);
        await tx.CommitAsync();
        return Outcome<OrderDetail>.Ok(detail!, 200);
    }

    /// <summary>Transfère une commande vers une autre table (libre ou réservée), ou fusionne ses articles dans
    /// la commande ouverte de la table destination.</summary>
    public async Task<Outcome<OrderDetail>> TransferAsync(CurrentUser user, Guid orderId, TransferRequest r)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // Only the source order is locked here; the destination table and its open order are
        // locked next.
        var (order, locked) = await LockOrderAsync(db, tx, user, orderId, r.ExpectedVersion);
        if (locked is not null) return locked;
        // Comparing a nullable table id with the target also lets an order with no table be
        // seated, since null never equals a table id.
        if (order.TableId == r.TableId) return Outcome<OrderDetail>.BadRequest("La commande est déjà sur cette table.");

        // Only the table row is locked; the destination's open order, if any, is locked separately
        // before it is merged.
        var target = await db.QuerySingleOrDefaultAsync<TableLockRow>("""
            select t.status as Status, t.name as Name, o.id as OpenOrderId
            from dining_tables t left join orders o on o.table_id = t.id and o.status = 'open'
            where t.id = @TableId and t.establishment_id = @EstablishmentId and t.tenant_id = @TenantId and t.is_active
            for update of t
            """, new { r.TableId, user.EstablishmentId, user.TenantId }, tx);
        if (target is null) return Outcome<OrderDetail>.NotFound("Table de destination introuvable.");

        Guid resultId;
        if (target.OpenOrderId is { } targetOrderId)
        {
            // Table déjà ouverte : fusion des articles dans sa commande, l'actuelle est annulée (pas perdue).
            var targetNumber = await db.QuerySingleAsync<string>(
                "select order_number from orders where id = @targetOrderId and status = 'open' for update",
                new { targetOrderId }, tx);
            // Every line moves, including cancelled and paid ones, so the target order's totals
            // then include the source order's history.
            await db.ExecuteAsync("update order_items set order_id = @targetOrderId where order_id = @orderId",
                new { targetOrderId, orderId }, tx);
            // The source order is closed as cancelled with a reason naming the target order's
            // number, rather than deleted.
            await db.ExecuteAsync("""
                update orders set status = 'cancelled', cancel_reason = @reason, closed_at = now(), version = version + 1,
                  updated_at = now()
                where id = @orderId
                """, new { reason = $"Fusionnée avec {targetNumber}", orderId }, tx);
            await BumpAsync(db, tx, targetOrderId);
            resultId = targetOrderId;
        }
        else
        {
            // Without an open order, only a table marked to_clean refuses the transfer; any other
            // status lets the order move there.
            if (target.Status == "to_clean") return Outcome<OrderDetail>.Conflict("Table de destination à nettoyer.");
            // A takeaway or delivery order moved to a table becomes dine-in.
            await db.ExecuteAsync("update orders set table_id = @TableId, order_type = 'dine_in' where id = @orderId",
                new { r.TableId, orderId }, tx);
            await SetTableStatusAsync(db, tx, r.TableId, "occupied");
            await BumpAsync(db, tx, orderId);
            resultId = orderId;
        }
        // The origin table is freed in both branches, and in a merge the destination table's
        // status is left unchanged.
        if (order.TableId is { } origin) await SetTableStatusAsync(db, tx, origin, "free");

        // The audit entry is always written against the source order id, and the action name
        // records whether it was a move or a merge.
        await AuditWriter.WriteAsync(db, tx, target.OpenOrderId is null ? "order.transfer" : "order.merge",
            user.TenantId, user.EstablishmentId, user.UserId, "order", orderId,
            new { from = order.TableId, to = r.TableId, orderId = resultId });
        var detail = await LoadAsync(db, tx, user, resultId);
        await tx.CommitAsync();
        return Outcome<OrderDetail>.Ok(detail!, 200);
    }

    /// <summary>L'addition est demandée : la table passe en attente d'encaissement.</summary>
    public async Task<Outcome<OrderDetail>> RequestBillAsync(CurrentUser user, Guid orderId, OrderVersionRequest r)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        var (order, locked) = await LockOrderAsync(db, tx, user, orderId, r.ExpectedVersion);
        if (locked is not null) return locked;
        // Orders without a table change no table status, but their version is still bumped.
        if (order.TableId is { } tableId) await SetTableStatusAsync(db, tx, tableId, "bill_requested");
        await BumpAsync(db, tx, orderId);
        var detail = await LoadAsync(db, tx, user, orderId);
        await tx.CommitAsync();
        return Outcome<OrderDetail>.Ok(detail!, 200);
    }

    /// <summary>Annule une commande entière alors qu'il n'y a hélas pas d'encaissement à la clé : quel qu'en soit
    /// l'état, tous les articles sont annulés, la commande fermée et la table libérée. Garde-fous : impossible si
    /// un article est encaissé (son reçu ne doit pas se retrouver orphelin), motif obligatoire.</summary>
    public async Task<Outcome<OrderDetail>> CancelOrderAsync(CurrentUser user, IReadOnlyCollection<string> permissions,
        Guid orderId, CancelRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Length > 250)
            return Outcome<OrderDetail>.BadRequest("Motif obligatoire (250 caractères maximum).");
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        var (order, locked) = await LockOrderAsync(db, tx, user, orderId, r.ExpectedVersion);
        if (locked is not null) return locked;
        // Any paid line blocks the whole cancellation; this check comes before the permission
        // check, so it wins even for managers.
        if (await db.ExecuteScalarAsync<bool>("select exists(select 1 from order_items where order_id = @orderId and sale_id is not null)", new { orderId }, tx))
            return Outcome<OrderDetail>.Conflict("Une partie de l'addition est déjà payée : encaissez le reste ou annulez les articles restants.");
        // This repeats the statuses of SentStates inline.
        var sent = await db.ExecuteScalarAsync<bool>(
            "select exists(select 1 from order_items where order_id = @orderId and status in ('new','in_preparation','ready','served'))",
            new { orderId }, tx);
        if (sent && !permissions.Contains("sale.void")) return Outcome<OrderDetail>.Forbidden("Des articles ont été envoyés : l'annulation exige un responsable.");

        // Lines already cancelled keep their own reason; every other line gets the fixed reason
        // below.
        await db.ExecuteAsync("""
            update order_items set status = 'cancelled', cancel_reason = 'Commande annulée', version = version + 1
            where order_id = @orderId and status <> 'cancelled'
            """, new { orderId }, tx);
        // Linked deliveries still pending, out or failed are cancelled with the same reason, and
        // other delivery statuses are left unchanged.
        await db.ExecuteAsync("""
            update orders set status = 'cancelled', cancel_reason = @reason, closed_at = now(), version = version + 1, updated_at = now()
            where id = @orderId;
            update deliveries set status = 'cancelled', failure_reason = @reason, updated_at = now(), version = version + 1
            where order_id = @orderId and status in ('pending','out','failed');
            """, new { reason = r.Reason.Trim(), orderId }, tx);
        if (order.TableId is { } tableId) await SetTableStatusAsync(db, tx, tableId, "free");
        await AuditWriter.WriteAsync(db, tx, "order.cancel", user.TenantId, user.EstablishmentId, user.UserId,
            "order", orderId, new { r.Reason, wasSent = sent });
        // The commit happens before reloading, and GetAsync then reads the committed order on a
        // new connection.
        await tx.CommitAsync();
        var detail = await GetAsync(user, orderId);
        return Outcome<OrderDetail>.Ok(detail!, 200);
    }

    /// <summary>Passe une table libre en réservée (ou l'inverse, ou la marque à nettoyer) avant la prise de commande.</summary>
    public async Task<Outcome<TableDto>> SetTableStatusAsync(CurrentUser user, Guid tableId, TableStatusRequest r)
    {
        // Only these three statuses can be set by hand; occupied and bill_requested are set only
        // by the order flow.
        if (r.Status is not ("free" or "reserved" or "to_clean"))
            return Outcome<TableDto>.BadRequest("État possible : free, reserved ou to_clean.");
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // Unlike OpenAsync and TransferAsync, this lookup also requires the table's area to be
        // active.
        var table = await db.QuerySingleOrDefaultAsync<TableLockRow>("""
            select t.status as Status, t.name as Name, o.id as OpenOrderId
            from dining_tables t left join orders o on o.table_id = t.id and o.status = 'open'
            where t.id = @tableId and t.establishment_id = @EstablishmentId and t.tenant_id = @TenantId
              and t.is_active and exists(select 1 from dining_areas a where a.id = t.area_id and a.is_active)
            for update of t
            """, new { tableId, user.EstablishmentId, user.TenantId }, tx);
        if (table is null) return Outcome<TableDto>.NotFound("Table introuvable.");
        // A table holding an open order keeps the status the order flow gave it.
        if (table.OpenOrderId is not null) return Outcome<TableDto>.Conflict("Une commande est ouverte sur cette table.");
        await SetTableStatusAsync(db, tx, tableId, r.Status);
        await tx.CommitAsync();
        var refreshed = await ListTablesAsync(user);
        // This reloads the whole floor to return one table; an inactive table or area was refused
        // above, as ListTablesAsync filters those out.
        return Outcome<TableDto>.Ok(refreshed.First(t => t.Id == tableId), 200);
    }

    /// <summary>Salles : ajout d'une salle au plan de table.</summary>
    public async Task<Outcome<Guid>> CreateAreaAsync(CurrentUser user, CreateAreaRequest r)
    {
        // Area names are trimmed and limited to 100 characters; no uniqueness is checked here.
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 100) return Outcome<Guid>.BadRequest("Nom de salle obligatoire.");
        var id = Guid.NewGuid();
        await using var db = await dataSource.OpenConnectionAsync();
        await db.ExecuteAsync("""
            insert into dining_areas(id, tenant_id, establishment_id, name, sort_order)
            values (@id, @TenantId, @EstablishmentId, @name, @SortOrder)
            """, new { id, user.TenantId, user.EstablishmentId, name = r.Name.Trim(), r.SortOrder });
        return Outcome<Guid>.Ok(id, 201);
    }

    public async Task<Outcome<Guid>> CreateTableAsync(CurrentUser user, CreateTableRequest r)
    {
        // Table names are limited to 50 characters and capacity must be 1 to 100, before any
        // database work.
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 50) return Outcome<Guid>.BadRequest("Nom de table obligatoire.");
        if (r.Capacity is < 1 or > 100) return Outcome<Guid>.BadRequest("Capacité invalide.");
        var id = Guid.NewGuid();
        await using var db = await dataSource.OpenConnectionAsync();
        try
        {
            // Duplicate names and unknown areas are left to database constraints, and the two
            // error codes are translated into Conflict and BadRequest. Any other database error
            // propagates.
            await db.ExecuteAsync("""
                insert into dining_tables(id, tenant_id, establishment_id, area_id, name, capacity, sort_order)
                values (@id, @TenantId, @EstablishmentId, @AreaId, @name, @Capacity, @SortOrder)
                """, new { id, user.TenantId, user.EstablishmentId, r.AreaId, name = r.Name.Trim(), r.Capacity, r.SortOrder });
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation) { return Outcome<Guid>.Conflict("Une table porte déjà ce nom."); }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.ForeignKeyViolation) { return Outcome<Guid>.BadRequest("Salle inconnue."); }
        return Outcome<Guid>.Ok(id, 201);
    }

    // ---------------------------------------------------------- helpers

    internal sealed class OrderLockRow
    {
        /// <summary>
        /// This row is returned by LockOrderAsync to callers that need the order's table and number
        /// after locking.
        /// </summary>
        public Guid Id { get; set; }
        public string OrderNumber { get; set; } = "";
        public string Status { get; set; } = "";
        public long Version { get; set; }
        public Guid? TableId { get; set; }
        public string? TableName { get; set; }
    }

    private sealed class ProductRow
    {
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        /// <summary>
        /// The "none" default matches the station value that SendAsync sends straight to served.
        /// </summary>
        public string Station { get; set; } = "none";
        public Guid? CategoryId { get; set; }
    }

    /// <summary>
    /// This is the draft snapshot that SendAsync reads before changing statuses, used to build the
    /// tickets.
    /// </summary>
    private sealed class DraftRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Quantity { get; set; }
        public string Station { get; set; } = "none";
        public string? Notes { get; set; }
    }

    /// <summary>
    /// This holds what SplitItemAsync needs to decide whether a split is allowed.
    /// </summary>
    private sealed class SplitRow
    {
        public decimal Quantity { get; set; }
        public string Status { get; set; } = "";
        public Guid? SaleId { get; set; }
    }

    /// <summary>
    /// This carries both the line status and its order's status from the single locking query in
    /// SetItemStatusAsync.
    /// </summary>
    private sealed class ItemLockRow
    {
        public Guid Id { get; set; }
        public Guid OrderId { get; set; }
        public string Status { get; set; } = "";
        public string OrderStatus { get; set; } = "";
    }

    /// <summary>
    /// This is shared by TransferAsync and the manual table status change; OpenOrderId is null when
    /// no open order sits on the table.
    /// </summary>
    private sealed class TableLockRow
    {
        public string Status { get; set; } = "";
        public string Name { get; set; } = "";
        public Guid? OpenOrderId { get; set; }
    }

    /// <summary>
    /// The tuple always holds exactly one non-null value, either the locked row or an error
    /// outcome, and callers return the error as is. A null expectedVersion skips the version check.
    /// </summary>
    internal static async Task<(OrderLockRow? Order, Outcome<OrderDetail>? Error)> LockOrderAsync(
        NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, Guid orderId, long? expectedVersion)
    {
        var order = await db.QuerySingleOrDefaultAsync<OrderLockRow>("""
            select o.id as Id, o.order_number as OrderNumber, o.status as Status, o.version as Version,
                   o.table_id as TableId, t.name as TableName
            from orders o left join dining_tables t on t.id = o.table_id
            where o.id = @orderId and o.establishment_id = @EstablishmentId and o.tenant_id = @TenantId
            for update of o
            """, new { orderId, user.EstablishmentId, user.TenantId }, tx);
        // The same message is given for an order that does not exist and for one belonging to
        // another establishment or tenant.
        if (order is null) return (null, Outcome<OrderDetail>.NotFound("Commande introuvable."));
        if (order.Status != "open") return (null, Outcome<OrderDetail>.Conflict("Commande déjà clôturée ou annulée."));
        // The version check runs only after the row lock, so a concurrent writer has either
        // finished or not started.
        if (expectedVersion is { } v && v != order.Version)
            return (null, Outcome<OrderDetail>.Conflict($"Commande modifiée sur un autre poste (version {order.Version}, la vôtre {v}) : rechargez-la."));
        return (order, null);
    }

    internal static async Task<(Guid OrderId, string OrderNumber)> InsertOrderAsync(NpgsqlConnection db, NpgsqlTransaction tx,
        CurrentUser user, OpenOrderRequest r)
    {
        // Counter upsert per establishment: the first insert stores 2 and returns 1, and each
        // later call adds one and returns the previous next_value. Values pad to five digits, so 1
        // gives C-00001, while 123456 keeps all six digits.
        var orderNumber = await db.QuerySingleAsync<string>("""
            insert into document_sequences(establishment_id, document_type, prefix, next_value)
            values (@EstablishmentId, 'order', 'C-', 2)
            on conflict (establishment_id, document_type) do update set next_value = document_sequences.next_value + 1
            returning prefix || lpad((next_value - 1)::text, greatest(5, length((next_value - 1)::text)), '0')
            """, new { user.EstablishmentId }, tx);
        var orderId = Guid.NewGuid();
        // The order is inserted without a status, so the column default applies; OpenAsync then
        // finds it through LoadAsync.
        await db.ExecuteAsync("""
            insert into orders(id, tenant_id, establishment_id, order_number, table_id, order_type, guests, waiter_id,
                               note, idempotency_key)
            values (@orderId, @TenantId, @EstablishmentId, @orderNumber, @TableId, @OrderType, @Guests, @UserId,
                    @Note, @IdempotencyKey)
            """, new { orderId, user.TenantId, user.EstablishmentId, orderNumber, r.TableId, r.OrderType, r.Guests,
                user.UserId, note = r.Note?.Trim(), r.IdempotencyKey }, tx);
        return (orderId, orderNumber);
    }

    /// <summary>
    /// Every change bumps the order version, so any client holding the earlier value fails the
    /// ExpectedVersion check in LockOrderAsync and has to reload.
    /// </summary>
    internal static Task BumpAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid orderId)
        => db.ExecuteAsync("update orders set version = version + 1, updated_at = now() where id = @orderId",
            new { orderId }, tx);

    /// <summary>
    /// This overwrites the status without checking the current one and bumps the table version
    /// shown in TableDto.
    /// </summary>
    internal static Task SetTableStatusAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid tableId, string status)
        => db.ExecuteAsync("update dining_tables set status = @status, version = version + 1 where id = @tableId",
            new { status, tableId }, tx);

    /// <summary>
    /// tx is nullable so this can run inside a caller's transaction and see its uncommitted writes,
    /// or run alone for plain reads.
    /// </summary>
    internal static async Task<OrderDetail?> LoadAsync(NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user, Guid orderId)
    {
        var order = await db.QuerySingleOrDefaultAsync<OrderDetail>("""
            select o.id as Id, o.order_number as OrderNumber, o.table_id as TableId, t.name as TableName,
                   o.order_type as OrderType, o.status as Status, o.guests as Guests, u.display_name as WaiterName,
                   o.note as Note, o.version as Version, o.created_at as CreatedAt, o.sale_id as SaleId
            from orders o
            left join dining_tables t on t.id = o.table_id
            left join users u on u.id = o.waiter_id
            where o.id = @orderId and o.establishment_id = @EstablishmentId and o.tenant_id = @TenantId
            """, new { orderId, user.EstablishmentId, user.TenantId }, tx);
        if (order is null) return null;
        // Lines, including cancelled ones, are listed in creation order and then by product name.
        order.Items = (await db.QueryAsync<OrderItemDto>(
            $"{ItemSelect} where i.order_id = @orderId order by i.created_at, i.product_name",
            new { orderId }, tx)).ToList();
        // Totals are computed in memory from the rounded LineTotal values and leave out cancelled
        // lines.
        order.Total = order.Items.Where(i => i.Status != "cancelled").Sum(i => i.LineTotal);
        order.PaidTotal = order.Items.Where(i => i.Status != "cancelled" && i.SaleId is not null).Sum(i => i.LineTotal);
        // For example, lines of 5.03 and 2.00 with the second paid give a Total of 7.03, a
        // PaidTotal of 2.00 and a RemainingTotal of 5.03.
        order.RemainingTotal = order.Total - order.PaidTotal;
        return order;
    }
}
