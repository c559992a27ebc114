/*
 * Manages suppliers and purchase orders in PostgreSQL through Dapper, always scoped to the calling
 * user's tenant and, for orders, to their establishment. Each write opens its own connection and
 * transaction. Updates to an existing row first lock it with select ... for update and compare an
 * optional expected version. The write is followed by an AuditWriter entry, a reload of the result
 * inside the same transaction, and a commit. Orders go from draft to sent or cancelled through
 * ChangeStatusAsync. ReceiveAsync books received quantities as stock movements, moves the order to
 * partially_received or received, and queues a sync_outbox event. Order reads share OrderSelect
 * and LoadAsync.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Inventory;

public sealed class PurchaseService
{
    /// <summary>
    /// Invariant culture is used to parse the expected date and format quantities, so results do
    /// not depend on the server locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Each method opens and disposes its own connection from this source through await using.
    /// </summary>
    private readonly NpgsqlDataSource dataSource;

    public PurchaseService(NpgsqlDataSource dataSource)
    {
        this.dataSource = dataSource;
    }

    // ─── Suppliers ────────────────────────────────────────────────

    public async Task<IReadOnlyList<SupplierDto>> SuppliersAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Lists all of the tenant's suppliers, active ones first and then by name. OpenOrders
        // counts only this establishment's orders in draft, sent or partially_received, so the
        // same supplier can show different counts in different establishments.
        var rows = await db.QueryAsync<SupplierDto>(
            """
            select s.id as Id, s.name as Name, s.contact_name as ContactName, s.phone as Phone, s.email as Email, s.notes as Notes,
                   s.is_active as IsActive, s.version as Version,
                   (select count(*)::int from purchase_orders po where po.supplier_id = s.id and po.establishment_id = @EstablishmentId
                      and po.status in ('draft','sent','partially_received')) as OpenOrders
            from suppliers s where s.tenant_id = @TenantId
            order by s.is_active desc, s.name
            """,
            new { user.TenantId, user.EstablishmentId });
        return rows.ToList();
    }

    /// <summary>
    /// Creates a supplier when id is null and updates it otherwise. All validation runs before a
    /// connection is opened. The reply uses 201 for a create and 200 for an update.
    /// </summary>
    public async Task<Outcome<SupplierDto>> SaveSupplierAsync(CurrentUser user, Guid? id, SupplierInput r)
    {
        // The length is measured after trimming, so a 152-character name whose outer spaces trim
        // it to 150 passes.
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Trim().Length > 150)
        {
            return Outcome<SupplierDto>.BadRequest("Nom obligatoire (150 caractères maximum).");
        }

        // The other fields are measured untrimmed, and a null field compares as false, so absent
        // fields pass.
        if (r.ContactName?.Length > 150 || r.Email?.Length > 150 || r.Phone?.Length > 30 || r.Notes?.Length > 500)
        {
            return Outcome<SupplierDto>.BadRequest("Un des champs est trop long.");
        }

        // Only a minimal test: any non-blank value containing an '@' is accepted.
        if (!string.IsNullOrWhiteSpace(r.Email) && !r.Email.Contains('@'))
        {
            return Outcome<SupplierDto>.BadRequest("E-mail invalide.");
        }

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // One argument object feeds the insert, the update and the audit. On a create, args.id
        // holds the freshly generated Guid, so the audit and the reload after commit both use it.
        var args = new
        {
            id = id ?? Guid.NewGuid(),
            user.TenantId,
            name = r.Name.Trim(),
            contact = Blank(r.ContactName),
            phone = Blank(r.Phone),
            email = Blank(r.Email),
            notes = Blank(r.Notes),
            r.IsActive,
        };
        // A unique violation from either the insert or the update becomes a duplicate-name
        // conflict. Filtering on SqlState lets any other database error propagate.
        try
        {
            if (id is null)
            {
                await db.ExecuteAsync(
                    """
                    insert into suppliers(id, tenant_id, name, contact_name, phone, email, notes, is_active)
                    values (@id, @TenantId, @name, @contact, @phone, @email, @notes, @IsActive)
                    """, args, tx);
            }
            else
            {
                // The row lock holds until commit, so a concurrent save of the same supplier waits
                // here and then reads the already incremented version.
                var lockedVersion = await db.QuerySingleOrDefaultAsync<long?>(
                    "select version from suppliers where id = @id and tenant_id = @TenantId for update",
                    new { id, user.TenantId }, tx);
                if (lockedVersion is null)
                {
                    // Returning before commit leaves the transaction uncommitted, and disposing it
                    // rolls it back.
                    return Outcome<SupplierDto>.NotFound("Fournisseur introuvable.");
                }

                // ExpectedVersion is optional and is compared only when present. For example, the
                // caller loaded version 3, another station then saved version 4, so 3 != 4 returns
                // Conflict.
                if (r.ExpectedVersion is { } expected && expected != lockedVersion)
                {
                    return Outcome<SupplierDto>.Conflict("Fournisseur modifié sur un autre poste : rechargez-le.");
                }

                await db.ExecuteAsync(
                    """
                    update suppliers set name = @name, contact_name = @contact, phone = @phone, email = @email, notes = @notes,
                      is_active = @IsActive, version = version + 1, updated_at = now()
                    where id = @id
                    """, args, tx);
            }
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return Outcome<SupplierDto>.Conflict("Un fournisseur porte déjà ce nom.");
        }

        // The audit row is written inside the transaction, so it is committed only together with
        // the supplier change.
        await AuditWriter.WriteAsync(db, tx, id is null ? "supplier.create" : "supplier.update", user.TenantId,
            user.EstablishmentId, user.UserId, "supplier", args.id, new { args.name, r.IsActive });
        await tx.CommitAsync();

        // The supplier is re-read through the full list so the reply has the same shape, including
        // OpenOrders. First throws if the saved id is not in that list.
        var saved = (await SuppliersAsync(user)).First(s => s.Id == args.id);
        return Outcome<SupplierDto>.Ok(saved, id is null ? 201 : 200);
    }

    // ─── Purchase orders ──────────────────────────────────────────

    private const string OrderSelect = """
        select po.id as Id, po.number as Number, po.supplier_id as SupplierId, s.name as SupplierName, po.status as Status,
               po.expected_on::timestamp as ExpectedOn, po.notes as Notes, po.total as Total,
               (select count(*)::int from purchase_order_lines l where l.purchase_order_id = po.id) as LineCount,
               po.created_at as CreatedAt, u.display_name as CreatedBy, po.version as Version
        from purchase_orders po
        join suppliers s on s.id = po.supplier_id
        left join users u on u.id = po.created_by
        where po.establishment_id = @EstablishmentId and po.tenant_id = @TenantId
        """;

    /// <summary>
    /// Returns at most 200 orders of the establishment. Draft comes first, then sent, then
    /// partially_received, then every other status, with the newest first inside each group. Lines
    /// stays unfilled here; only LineCount is set.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseOrderDto>> OrdersAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // The concatenation is constant at compile time. The newline keeps the order by clause
        // apart from the where clause that ends OrderSelect.
        const string sql = OrderSelect + "\n" + """
            order by case po.status when 'draft' then 0 when 'sent' then 1 when 'partially_received' then 2 else 3 end, po.created_at desc
            limit 200
            """;
        var rows = await db.QueryAsync<PurchaseOrderDto>(sql, new { user.EstablishmentId, user.TenantId });
        return rows.ToList();
    }

    /// <summary>
    /// Returns NotFound both for a missing id and for an order of another establishment or tenant,
    /// because LoadAsync filters on both.
    /// </summary>
    public async Task<Outcome<PurchaseOrderDto>> OrderAsync(CurrentUser user, Guid id)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var order = await LoadAsync(db, null, user, id);
        return order is null ? Outcome<PurchaseOrderDto>.NotFound("Bon de commande introuvable.")
            : Outcome<PurchaseOrderDto>.Ok(order);
    }

    /// <summary>
    /// tx is null for plain reads. Writers pass their open transaction so the reload sees their
    /// uncommitted changes.
    /// </summary>
    private static async Task<PurchaseOrderDto?> LoadAsync(NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user, Guid id)
    {
        // The id condition is appended to OrderSelect's where clause, so the tenant and
        // establishment filters still apply.
        const string head = OrderSelect + " and po.id = @id";
        var order = await db.QuerySingleOrDefaultAsync<PurchaseOrderDto>(head,
            new { user.EstablishmentId, user.TenantId, id }, tx);
        if (order is null)
        {
            return null;
        }

        // Lines are sorted by product name. LineTotal is rounded to cents by the database,
        // independently of the order total stored on the order.
        const string linesSql = """
            select l.product_id as ProductId, p.name as Name, p.base_unit as Unit, l.quantity as Quantity, l.unit_cost as UnitCost,
                   l.received_quantity as ReceivedQuantity, round(l.quantity * l.unit_cost, 2) as LineTotal
            from purchase_order_lines l join products p on p.id = l.product_id
            where l.purchase_order_id = @id order by p.name
            """;
        var lines = await db.QueryAsync<PurchaseLineDto>(linesSql, new { id }, tx);
        order.Lines = lines.ToList();
        return order;
    }

    /// <summary>
    /// Returns the first error message found, or null when every line passes. Checks run in this
    /// order: count, quantities, costs, duplicates.
    /// </summary>
    private static string? ValidateLines(List<PurchaseLineInput> lines)
    {
        if (lines.Count == 0 || lines.Count > 200)
        {
            return "Ajoutez entre 1 et 200 articles.";
        }

        // Comparing a value with its 4-decimal rounding rejects extra precision. For example,
        // 1.23456 rounds to 1.2346 and fails, while 1.2345 passes.
        if (lines.Any(l => l.Quantity <= 0 || l.Quantity > 10000000 || decimal.Round(l.Quantity, 4) != l.Quantity))
        {
            return "Quantité invalide.";
        }

        // Zero cost is allowed, with at most two decimals. For example, 2.50 passes and 2.505
        // fails.
        if (lines.Any(l => l.UnitCost < 0 || l.UnitCost > 1000000000 || decimal.Round(l.UnitCost, 2) != l.UnitCost))
        {
            return "Coût unitaire invalide.";
        }

        // Duplicate products fail. For example, three lines with two distinct ids give 2 != 3.
        return lines.Select(l => l.ProductId).Distinct().Count() == lines.Count ? null : "Un article apparaît deux fois.";
    }

    public async Task<Outcome<PurchaseOrderDto>> SaveOrderAsync(CurrentUser user, Guid? id, PurchaseOrderInput r)
    {
        // A null Lines becomes an empty list, so ValidateLines reports the count error instead of
        // throwing.
        var lines = r.Lines ?? [];
        var error = ValidateLines(lines);
        if (error is not null)
        {
            return Outcome<PurchaseOrderDto>.BadRequest(error);
        }

        if (r.Notes?.Length > 500)
        {
            return Outcome<PurchaseOrderDto>.BadRequest("Notes : 500 caractères maximum.");
        }

        string? expectedOn = null;
        if (!string.IsNullOrWhiteSpace(r.ExpectedOn))
        {
            // Only the first ten characters are parsed, so a value with a time part after the date
            // is accepted and the time is dropped. The date is re-emitted as canonical text and
            // cast to date in SQL.
            if (!DateOnly.TryParseExact(r.ExpectedOn[..Math.Min(10, r.ExpectedOn.Length)], "yyyy-MM-dd",
                    Inv, DateTimeStyles.None, out var date))
            {
                return Outcome<PurchaseOrderDto>.BadRequest("Date de livraison au format AAAA-MM-JJ.");
            }

            expectedOn = date.ToString("yyyy-MM-dd", Inv);
        }

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // The supplier only has to exist in the tenant; no establishment condition applies.
        var supplierOk = await db.ExecuteScalarAsync<bool>(
            "select exists(select 1 from suppliers where id = @SupplierId and tenant_id = @TenantId)",
            new { r.SupplierId, user.TenantId }, tx);
        if (!supplierOk)
        {
            return Outcome<PurchaseOrderDto>.BadRequest("Fournisseur inconnu.");
        }

        var ids = lines.Select(l => l.ProductId).ToArray();
        // ValidateLines already made the ids distinct, so the count equals the line count only if
        // every product belongs to the tenant and tracks stock. For example, 3 ids with one
        // untracked product give 2, and the save is rejected.
        var knownProducts = await db.ExecuteScalarAsync<int>(
            "select count(*) from products where id = any(@ids) and tenant_id = @TenantId and track_stock",
            new { ids, user.TenantId }, tx);
        if (knownProducts != ids.Length)
        {
            return Outcome<PurchaseOrderDto>.BadRequest("Article inconnu ou sans suivi de stock.");
        }

        // Each line is rounded to cents half away from zero before summing. For example, 3 × 0.335
        // = 1.005 becomes 1.01.
        var total = lines.Sum(l => decimal.Round(l.Quantity * l.UnitCost, 2, MidpointRounding.AwayFromZero));
        var orderId = id ?? Guid.NewGuid();
        var notes = Blank(r.Notes);

        if (id is null)
        {
            // Allocates the establishment's next order number in one statement. The first call
            // inserts next_value 2 and returns 1 as BC-00001; later calls increment and return
            // next_value - 1. Numbers pad to at least five digits, and longer ones are left as is,
            // e.g. 123456 gives BC-123456. The conflict update locks the sequence row, so
            // concurrent creations get distinct numbers.
            var number = await db.QuerySingleAsync<string>(
                """
                insert into document_sequences(establishment_id, document_type, prefix, next_value)
                values (@EstablishmentId, 'purchase_order', 'BC-', 2)
                on conflict (establishment_id, document_type) do update set next_value = document_sequences.next_value + 1
                returning prefix || lpad((next_value - 1)::text, greatest(5, length((next_value - 1)::text)), '0')
                """, new { user.EstablishmentId }, tx);
            await db.ExecuteAsync(
                """
                insert into purchase_orders(id, tenant_id, establishment_id, supplier_id, number, expected_on, notes, total, created_by)
                values (@orderId, @TenantId, @EstablishmentId, @SupplierId, @number, cast(@expectedOn as date), @notes, @total, @UserId)
                """,
                new { orderId, user.TenantId, user.EstablishmentId, r.SupplierId, number, expectedOn, notes, total, user.UserId }, tx);
        }
        else
        {
            var current = await LockAsync(db, tx, user, orderId);
            if (current is null)
            {
                return Outcome<PurchaseOrderDto>.NotFound("Bon de commande introuvable.");
            }

            if (r.ExpectedVersion is { } expected && expected != current.Version)
            {
                return Outcome<PurchaseOrderDto>.Conflict("Bon de commande modifié sur un autre poste : rechargez-le.");
            }

            // Only draft and sent orders can be edited, because the lines below are deleted and
            // reinserted.
            if (current.Status is not ("draft" or "sent"))
            {
                return Outcome<PurchaseOrderDto>.Conflict("Un bon déjà réceptionné ou annulé ne se modifie plus.");
            }

            await db.ExecuteAsync(
                """
                update purchase_orders set supplier_id = @SupplierId, expected_on = cast(@expectedOn as date), notes = @notes, total = @total,
                  version = version + 1, updated_at = now()
                where id = @orderId
                """, new { orderId, r.SupplierId, expectedOn, notes, total }, tx);
            // Lines are replaced wholesale: all rows are deleted here and reinserted below with
            // new ids.
            await db.ExecuteAsync("delete from purchase_order_lines where purchase_order_id = @orderId", new { orderId }, tx);
        }

        foreach (var line in lines)
        {
            await db.ExecuteAsync(
                """
                insert into purchase_order_lines(id, purchase_order_id, product_id, quantity, unit_cost)
                values (@id, @orderId, @ProductId, @Quantity, @UnitCost)
                """,
                new { id = Guid.NewGuid(), orderId, line.ProductId, line.Quantity, line.UnitCost }, tx);
        }

        await AuditWriter.WriteAsync(db, tx, id is null ? "purchase_order.create" : "purchase_order.update", user.TenantId,
            user.EstablishmentId, user.UserId, "purchase_order", orderId, new { r.SupplierId, total, lineCount = lines.Count });
        // The reload happens before commit, within tx, so it reflects this save. saved! holds
        // because the row was just inserted or locked.
        var saved = await LoadAsync(db, tx, user, orderId);
        await tx.CommitAsync();
        return Outcome<PurchaseOrderDto>.Ok(saved!, id is null ? 201 : 200);
    }

    /// <summary>
    /// Minimal projection of the locked order row, read only for the status and version checks.
    /// </summary>
    private sealed class OrderLock
    {
        public string Status { get; set; } = "";
        public long Version { get; set; }
    }

    /// <summary>
    /// Locks the order row until commit, scoped to the user's establishment and tenant, and yields
    /// null when there is no match. Every order write calls it first, so edits, status changes and
    /// receipts on one order run one after another.
    /// </summary>
    private static Task<OrderLock?> LockAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, Guid id) =>
        db.QuerySingleOrDefaultAsync<OrderLock>(
            "select status as Status, version as Version from purchase_orders where id = @id and establishment_id = @EstablishmentId and tenant_id = @TenantId for update",
            new { id, user.EstablishmentId, user.TenantId }, tx);

    /// <summary>
    /// "send" moves draft to sent, and "cancel" moves draft or sent to cancelled. Any other action
    /// string is refused with a Conflict.
    /// </summary>
    public async Task<Outcome<PurchaseOrderDto>> ChangeStatusAsync(CurrentUser user, Guid id, string action, PurchaseActionInput r)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        var current = await LockAsync(db, tx, user, id);
        if (current is null)
        {
            return Outcome<PurchaseOrderDto>.NotFound("Bon de commande introuvable.");
        }

        if (r.ExpectedVersion is { } expected && expected != current.Version)
        {
            return Outcome<PurchaseOrderDto>.Conflict("Bon de commande modifié sur un autre poste : rechargez-le.");
        }

        var (allowed, target) = action switch
        {
            "send" => (current.Status == "draft", "sent"),
            "cancel" => (current.Status is "draft" or "sent", "cancelled"),
            _ => (false, ""),
        };
        if (!allowed)
        {
            // Every action other than "cancel", including unknown ones, gets the draft message.
            // For "cancel", the message depends on whether the order is already cancelled or
            // already has receipts.
            var reason = action != "cancel" ? "Seul un brouillon peut être envoyé."
                : current.Status == "cancelled" ? "Ce bon de commande est déjà annulé."
                : "Une marchandise a déjà été reçue : ce bon ne peut plus être annulé.";
            return Outcome<PurchaseOrderDto>.Conflict(reason);
        }

        await db.ExecuteAsync(
            "update purchase_orders set status = @target, version = version + 1, updated_at = now() where id = @id",
            new { target, id }, tx);
        // The audit action is built from the action string, e.g. purchase_order.send.
        await AuditWriter.WriteAsync(db, tx, $"purchase_order.{action}", user.TenantId, user.EstablishmentId, user.UserId,
            "purchase_order", id, new { from = current.Status, to = target });
        var order = await LoadAsync(db, tx, user, id);
        await tx.CommitAsync();
        return Outcome<PurchaseOrderDto>.Ok(order!);
    }

    // Réception marchandise : la réception crée le mouvement
    // 'receipt' (un bon de commande seul ne pèse pas sur le stock).
    public async Task<Outcome<PurchaseOrderDto>> ReceiveAsync(CurrentUser user, Guid id, ReceiveInput r)
    {
        // Zero quantities are dropped first, so a form that sends 0 for every untouched line is
        // accepted when at least one line is non-zero.
        var lines = (r.Lines ?? []).Where(l => l.Quantity != 0).ToList();

        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 150)
        {
            return Outcome<PurchaseOrderDto>.BadRequest("IdempotencyKey obligatoire (150 caractères maximum).");
        }

        if (lines.Count == 0)
        {
            return Outcome<PurchaseOrderDto>.BadRequest("Indiquez au moins une quantité reçue.");
        }

        if (lines.Any(l => l.Quantity < 0 || decimal.Round(l.Quantity, 4) != l.Quantity))
        {
            return Outcome<PurchaseOrderDto>.BadRequest("Quantité reçue invalide.");
        }

        // UnitCost is optional per line; when it is null, the ordered cost is used further down.
        if (lines.Any(l => l.UnitCost is { } c && (c < 0 || decimal.Round(c, 2) != c)))
        {
            return Outcome<PurchaseOrderDto>.BadRequest("Coût unitaire invalide.");
        }

        if (lines.Select(l => l.ProductId).Distinct().Count() != lines.Count)
        {
            return Outcome<PurchaseOrderDto>.BadRequest("Un article apparaît deux fois.");
        }

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        var current = await LockAsync(db, tx, user, id);
        if (current is null)
        {
            return Outcome<PurchaseOrderDto>.NotFound("Bon de commande introuvable.");
        }

        // Rejeu idempotent : la même clé ne décompte jamais deux fois.
        var replay = await db.ExecuteScalarAsync<bool>(
            "select exists(select 1 from purchase_receipts where purchase_order_id = @id and idempotency_key = @IdempotencyKey)",
            new { id, r.IdempotencyKey }, tx);
        // The order lock is taken before this check, so a retry with the same key waits for the
        // first request to commit and then finds its receipt. A replay returns the current order
        // without re-validating, so it is Ok even if that receipt completed the order.
        if (replay)
        {
            var again = await LoadAsync(db, tx, user, id);
            await tx.CommitAsync();
            return Outcome<PurchaseOrderDto>.Ok(again!);
        }

        if (current.Status is "received" or "cancelled")
        {
            return Outcome<PurchaseOrderDto>.Conflict(current.Status == "received"
                ? "Ce bon est déjà entièrement réceptionné." : "Ce bon est annulé.");
        }

        const string planSql = """
            select l.product_id, p.name, l.quantity, l.received_quantity, l.unit_cost
            from purchase_order_lines l join products p on p.id = l.product_id where l.purchase_order_id = @id
            """;
        // The tuple is mapped by column position. Product ids are unique within an order, so
        // ToDictionary does not meet duplicates.
        var ordered = (await db.QueryAsync<(Guid ProductId, string Name, decimal Quantity, decimal Received, decimal UnitCost)>(
            planSql, new { id }, tx)).ToDictionary(l => l.ProductId);
        foreach (var line in lines)
        {
            if (!ordered.TryGetValue(line.ProductId, out var planned))
            {
                return Outcome<PurchaseOrderDto>.BadRequest("Article absent du bon de commande.");
            }

            // Every line is checked before anything is written, so one bad line rejects the whole
            // receipt. For example, ordered 10, received 6, now 5 gives 11 > 10 and the message
            // "reçu 11 pour 10".
            if (planned.Received + line.Quantity > planned.Quantity)
            {
                return Outcome<PurchaseOrderDto>.BadRequest(
                    $"{planned.Name} : reçu {Fmt(planned.Received + line.Quantity)} pour {Fmt(planned.Quantity)} commandé(s). Modifiez d'abord le bon.");
            }
        }

        var receiptId = Guid.NewGuid();
        // The receipt row stores the key that makes replays detectable. Its id becomes the
        // source_id of each stock movement.
        await db.ExecuteAsync(
            "insert into purchase_receipts(id, purchase_order_id, idempotency_key, created_by) values (@receiptId, @id, @IdempotencyKey, @UserId)",
            new { receiptId, id, r.IdempotencyKey, user.UserId }, tx);
        var number = await db.ExecuteScalarAsync<string>("select number from purchase_orders where id = @id", new { id }, tx);

        // Sorting by product id means concurrent receipts that touch the same products lock them
        // in the same order.
        foreach (var line in lines.OrderBy(l => l.ProductId))
        {
            // A null cost falls back to the cost on the order line.
            var cost = line.UnitCost ?? ordered[line.ProductId].UnitCost;
            await StockService.LockProductAsync(db, tx, user.EstablishmentId, line.ProductId);
            await db.ExecuteAsync(
                """
                insert into stock_movements(id, establishment_id, product_id, quantity_delta, movement_type, source_type, source_id,
                                            reason, created_by, unit_cost)
                values (@mid, @EstablishmentId, @ProductId, @Quantity, 'receipt', 'purchase', @receiptId, @reason, @UserId, @cost)
                """,
                new { mid = Guid.NewGuid(), user.EstablishmentId, line.ProductId, line.Quantity, receiptId, reason = "Réception " + number, user.UserId, cost }, tx);
            // Two statements run in one command: the line's received quantity grows, and the
            // product's last_cost takes the receipt cost.
            await db.ExecuteAsync(
                """
                update purchase_order_lines set received_quantity = received_quantity + @Quantity where purchase_order_id = @id and product_id = @ProductId;
                update products set last_cost = @cost where id = @ProductId;
                """, new { line.Quantity, id, line.ProductId, cost }, tx);
        }

        // The order becomes received only when no line is still below its ordered quantity. For
        // example, lines at 10/10 and 4/5 give partially_received.
        await db.ExecuteAsync(
            """
            update purchase_orders set
              status = case when not exists(select 1 from purchase_order_lines where purchase_order_id = @id and received_quantity < quantity)
                            then 'received' else 'partially_received' end,
              version = version + 1, updated_at = now()
            where id = @id
            """, new { id }, tx);

        // aggregate_version is read through a subquery in the same transaction, so it is the
        // version just incremented above. The payload carries the receipt id and the non-zero
        // lines.
        await db.ExecuteAsync(
            """
            insert into sync_outbox(event_id, tenant_id, establishment_id, event_type, aggregate_type, aggregate_id, aggregate_version, payload)
            values (@eventId, @TenantId, @EstablishmentId, 'purchase.received', 'purchase_order', @id,
                    (select version from purchase_orders where id = @id), cast(@payload as jsonb))
            """,
            new { eventId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, id, payload = JsonSerializer.Serialize(new { receiptId, lines }) }, tx);
        await AuditWriter.WriteAsync(db, tx, "purchase_order.receive", user.TenantId, user.EstablishmentId, user.UserId,
            "purchase_order", id, new { receiptId, lines });
        var saved = await LoadAsync(db, tx, user, id);
        await tx.CommitAsync();
        return Outcome<PurchaseOrderDto>.Ok(saved!, 201);
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null and trims everything else.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Shows up to four decimals without trailing zeros. For example, 2.5000 gives "2.5" and 3
    /// gives "3".
    /// </summary>
    private static string Fmt(decimal value) => value.ToString("0.####", Inv);
}
