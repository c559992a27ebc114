/*
 * Runs after-sale operations on one sale within the caller's tenant and establishment: listing
 * today's sales, loading a sale's detail, confirming or failing a pending payment, refunding, and
 * voiding. Each write opens one connection and one transaction and locks the affected rows with
 * FOR UPDATE. It then validates status and amounts and writes payments, refunds, stock movements
 * and cash movements. It records an outbox event and an audit entry through WriteEventAsync and
 * reloads the detail inside the transaction before committing. An early return before CommitAsync
 * disposes the transaction uncommitted, so any writes already made in it are discarded.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Cash;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Customers;

namespace Melvavel.LocalApi.Sales;

/// <summary>Après-vente : liste du jour, confirmation de paiement, remboursement, annulation.</summary>
public sealed class AfterSaleService(NpgsqlDataSource dataSource)
{
    /// <summary>
    /// Refund modes a caller may request in RefundAsync; anything else is rejected before any
    /// database work. VoidAsync does not use this list and refunds under whatever method names the
    /// confirmed payments carry.
    /// </summary>
    private static readonly string[] RefundMethods = ["cash", "mobile_money", "card", "other"];

    /// <summary>Ventes du jour (date locale de l'établissement) ; un vendeur ne voit que les siennes.</summary>
    public async Task<IReadOnlyList<SaleListItem>> ListTodayAsync(CurrentUser user, bool ownOnly = false)
    {
        // "Today" is the establishment's local calendar day: the local time is truncated to
        // midnight and converted back to an absolute timestamp. For a zone at UTC+1 at 23:30 UTC,
        // local time is 00:30 on the next day, so the window starts at 23:00 UTC. PendingTotal
        // sums still-pending payments and defaults to 0. The limit is null, meaning unlimited, for
        // the caller's own sales, and otherwise the 200 most recent.
        await using var db = await dataSource.OpenConnectionAsync();
        const string sql = """
            select s.id as Id, s.document_number as DocumentNumber, s.created_at as CreatedAt,
                   s.grand_total as GrandTotal, s.amount_paid as AmountPaid, s.refunded_total as RefundedTotal,
                   coalesce((select sum(p.amount) from payments p where p.sale_id = s.id and p.status = 'pending'), 0) as PendingTotal,
                   s.status as Status, s.payment_status as PaymentStatus, u.display_name as CreatedByName,
                   s.customer_id as CustomerId, c.name as CustomerName
            from sales s
            join establishments e on e.id = s.establishment_id
            left join users u on u.id = s.created_by
            left join customers c on c.id = s.customer_id
            where s.tenant_id = @TenantId and s.establishment_id = @EstablishmentId
              and (@ownOnly = false or s.created_by = @UserId)
              and s.created_at >= (date_trunc('day', now() at time zone e.timezone) at time zone e.timezone)
              and s.created_at < ((date_trunc('day', now() at time zone e.timezone) + interval '1 day') at time zone e.timezone)
            order by s.created_at desc
            limit case when @ownOnly then null else 200 end
            """;
        // UserId is always bound but only filters rows when ownOnly is true.
        return (await db.QueryAsync<SaleListItem>(sql, new { user.TenantId, user.EstablishmentId, user.UserId, ownOnly })).ToList();
    }

    /// <summary>
    /// Read-only lookup without a transaction; returns null when the sale is not in the caller's
    /// tenant and establishment.
    /// </summary>
    public async Task<SaleDetail?> GetAsync(CurrentUser user, Guid saleId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return await LoadDetailAsync(db, null, user, saleId);
    }

    // ------------------------------------------------------------- Paiements

    public Task<Outcome<SaleDetail>> ConfirmPaymentAsync(CurrentUser user, Guid paymentId, PaymentDecisionRequest r) =>
        DecidePaymentAsync(user, paymentId, confirm: true, r);

    /// <summary>
    /// Rejecting a payment needs a non-blank reason, which DecidePaymentAsync enforces.
    /// </summary>
    public Task<Outcome<SaleDetail>> FailPaymentAsync(CurrentUser user, Guid paymentId, PaymentDecisionRequest r) =>
        DecidePaymentAsync(user, paymentId, confirm: false, r);

    /// <summary>
    /// Input is validated before a connection is opened, so malformed requests cost no database
    /// round trip.
    /// </summary>
    private async Task<Outcome<SaleDetail>> DecidePaymentAsync(CurrentUser user, Guid paymentId, bool confirm, PaymentDecisionRequest r)
    {
        if (r.ProviderReference is { Length: > 150 }) return Outcome<SaleDetail>.BadRequest("Référence trop longue.");
        // Only a rejection must carry a reason; on confirmation the reason is optional and is only
        // copied into the event.
        if (!confirm && string.IsNullOrWhiteSpace(r.Reason)) return Outcome<SaleDetail>.BadRequest("Motif du rejet obligatoire.");
        if (r.Reason is { Length: > 250 }) return Outcome<SaleDetail>.BadRequest("Motif : 250 caractères maximum.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // Locks both the payment row and its sale row. Two concurrent confirmations on the same
        // sale therefore serialize, and amount_paid cannot lose an update.
        var p = await db.QuerySingleOrDefaultAsync<PaymentLockRow>("""
            select p.id as Id, p.sale_id as SaleId, p.status as Status, p.amount as Amount, p.method as Method,
                   s.status as SaleStatus
            from payments p join sales s on s.id = p.sale_id
            where p.id = @paymentId and p.tenant_id = @TenantId and p.establishment_id = @EstablishmentId
            for update of p, s
            """, new { paymentId, user.TenantId, user.EstablishmentId }, tx);
        if (p is null) return Outcome<SaleDetail>.NotFound("Paiement introuvable.");
        // Only pending payments can change. Repeating a confirm returns Conflict instead of adding
        // the amount to the sale a second time.
        if (p.Status != "pending") return Outcome<SaleDetail>.Conflict($"Ce paiement est déjà « {p.Status} ».");
        // Voided or fully refunded sales no longer accept settlement, even for a payment that was
        // already pending.
        if (p.SaleStatus is not ("confirmed" or "partially_refunded"))
            return Outcome<SaleDetail>.Conflict("La vente n'accepte plus de paiement.");

        if (confirm)
        {
            // coalesce keeps any stored provider reference when the request sends none.
            await db.ExecuteAsync("""
                update payments set status = 'confirmed', confirmed_at = now(),
                  provider_reference = coalesce(@ProviderReference, provider_reference)
                where id = @paymentId
                """, new { r.ProviderReference, paymentId }, tx);
            // The SET expressions read the row's old amount_paid, so payment_status is based on
            // the new total. With grand_total 10000 and amount_paid 6000, confirming 4000 gives
            // 10000 ≥ 10000, so 'paid'; confirming 3000 gives 'partial'.
            await db.ExecuteAsync("""
                update sales set amount_paid = amount_paid + @Amount,
                  payment_status = case when amount_paid + @Amount >= grand_total then 'paid' else 'partial' end,
                  version = version + 1
                where id = @SaleId
                """, new { p.Amount, p.SaleId }, tx);
        }
        else
        {
            // Reason is known to be non-blank here because of the earlier check. A failed payment
            // leaves the sale totals unchanged.
            await db.ExecuteAsync("update payments set status = 'failed', failure_reason = @reason where id = @paymentId",
                new { reason = r.Reason.Trim(), paymentId }, tx);
        }
        // The event carries the reason as sent, untrimmed, while the payment row stores the
        // trimmed text.
        await WriteEventAsync(db, tx, user, confirm ? "payment.confirmed" : "payment.failed", "payment", paymentId,
            new { saleId = p.SaleId, method = p.Method, amount = p.Amount, providerReference = r.ProviderReference, reason = r.Reason });
        // Loaded within the transaction so it reflects the uncommitted changes. It is non-null
        // because the sale row was found and locked above.
        var detail = await LoadDetailAsync(db, tx, user, p.SaleId);
        await tx.CommitAsync();
        return Outcome<SaleDetail>.Ok(detail!, 200);
    }

    // ------------------------------------------------------------ Remboursement

    public async Task<Outcome<SaleDetail>> RefundAsync(CurrentUser user, Guid saleId, RefundRequest r)
    {
        // Amount must be positive with at most two decimals: 100.50 passes and 100.505 is rejected
        // because rounding changes it.
        if (r.Amount <= 0 || decimal.Round(r.Amount, 2) != r.Amount) return Outcome<SaleDetail>.BadRequest("Montant invalide.");
        if (!RefundMethods.Contains(r.Method)) return Outcome<SaleDetail>.BadRequest("Mode de remboursement invalide.");
        if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Length > 250) return Outcome<SaleDetail>.BadRequest("Motif obligatoire (250 caractères maximum).");
        // The key makes retries of the same refund return the earlier result instead of creating a
        // second refund.
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 150) return Outcome<SaleDetail>.BadRequest("IdempotencyKey obligatoire (150 caractères maximum).");
        // Items are optional, so a refund may be money only. When present there are at most 500
        // entries, and each quantity is positive with at most four decimals.
        if (r.Items is { Count: > 500 } || r.Items?.Any(i => i.Quantity <= 0 || decimal.Round(i.Quantity, 4) != i.Quantity) == true)
            return Outcome<SaleDetail>.BadRequest("Quantités retournées invalides.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // Locking the sale serializes concurrent refunds and voids of the same sale. The
        // idempotency check and the totals below then see committed state.
        var sale = await LockSaleAsync(db, tx, user, saleId);
        if (sale is null) return Outcome<SaleDetail>.NotFound("Vente introuvable.");

        // Relecture idempotente : retourne le résultat initial sans dupliquer.
        var already = await db.ExecuteScalarAsync<bool>(
            "select exists(select 1 from refunds where sale_id = @saleId and idempotency_key = @IdempotencyKey)",
            new { saleId, r.IdempotencyKey }, tx);
        // The idempotency check runs before the status check. A retry after the sale has since
        // become fully refunded still returns the current detail with 200, where a new refund
        // returns 201.
        if (already)
        {
            var existing = await LoadDetailAsync(db, tx, user, saleId);
            await tx.CommitAsync();
            return Outcome<SaleDetail>.Ok(existing!, 200);
        }

        if (sale.Status is not ("confirmed" or "partially_refunded"))
            return Outcome<SaleDetail>.Conflict("Cette vente est annulée ou déjà entièrement remboursée.");

        // Money still held for the sale. For example, paid 15000 and already refunded 5000 leaves
        // 10000.
        var refundable = sale.AmountPaid - sale.RefundedTotal;
        if (r.Amount > refundable)
            return Outcome<SaleDetail>.BadRequest(Fmt($"Remboursement supérieur au montant encaissé restant ({refundable:0.##} FCFA)."));

        // Each mode is also capped by its own confirmed payments minus its refunds. With 10000
        // paid in cash and 5000 by mobile money, a 12000 cash refund passes the overall 15000
        // limit but fails the 10000 cash limit. A mode with no payments yields 0.
        var byMethod = await RefundableByMethodAsync(db, tx, saleId);
        var methodRefundable = byMethod.GetValueOrDefault(r.Method);
        if (r.Amount > methodRefundable)
            return Outcome<SaleDetail>.BadRequest(Fmt($"Paiements « {r.Method} » confirmés restants : {methodRefundable:0.##} FCFA."));

        // Articles retournés : quantité livrée restante par ligne.
        var returned = new List<(SaleItemRow Item, decimal Quantity)>();
        // Each referenced line is locked. A line belonging to another sale is reported as unknown.
        foreach (var input in r.Items ?? [])
        {
            var item = await db.QuerySingleOrDefaultAsync<SaleItemRow>("""
                select si.id as Id, si.product_id as ProductId, si.quantity as Quantity,
                       si.refunded_quantity as RefundedQuantity, p.track_stock as TrackStock
                from sale_items si join products p on p.id = si.product_id
                where si.id = @SaleItemId and si.sale_id = @saleId
                for update of si
                """, new { input.SaleItemId, saleId }, tx);
            if (item is null) return Outcome<SaleDetail>.BadRequest("Article retourné inconnu pour cette vente.");
            // Earlier entries for the same line in this request count toward its limit. For a line
            // of 5 with 2 already returned, entries of 2 and 2 give 2 + 2 = 4 > 3, so the second
            // is rejected.
            var alreadyReturned = returned.Where(x => x.Item.Id == item.Id).Sum(x => x.Quantity);
            if (input.Quantity + alreadyReturned > item.Quantity - item.RefundedQuantity)
                return Outcome<SaleDetail>.BadRequest("Quantité retournée supérieure à la quantité restante.");
            returned.Add((item, input.Quantity));
        }

        // Runs after all other validation and before any write, so a cash failure leaves nothing
        // to undo.
        var cashCheck = await CheckCashOutAsync(db, tx, user, r.Method, r.CashSessionId, r.Amount);
        if (cashCheck is not null) return cashCheck;

        // The id is generated here so the refund items, stock movements and event can reference
        // it.
        var refundId = Guid.NewGuid();
        await InsertRefundAsync(db, tx, user, saleId, refundId, r.Method, r.Amount, r.Reason.Trim(), r.CashSessionId, r.IdempotencyKey);

        foreach (var (item, quantity) in returned)
        {
            // A line listed twice produces two refund_items rows and two separate stock returns.
            await db.ExecuteAsync("insert into refund_items(id, refund_id, sale_item_id, quantity) values (@id, @refundId, @itemId, @quantity)",
                new { id = Guid.NewGuid(), refundId, itemId = item.Id, quantity }, tx);
            await ReturnToStockAsync(db, tx, user, item, quantity, "refund", refundId);
        }
        // Status compares refunded_total with grand_total, not amount_paid. With grand_total 10000
        // and 4000 refunded, refunding 6000 reaches 10000 and the sale becomes 'refunded'.
        await db.ExecuteAsync("""
            update sales set refunded_total = refunded_total + @Amount,
              status = case when refunded_total + @Amount >= grand_total then 'refunded' else 'partially_refunded' end,
              version = version + 1
            where id = @saleId
            """, new { r.Amount, saleId }, tx);
        await WriteEventAsync(db, tx, user, "sale.refunded", "sale", saleId,
            new { refundId, method = r.Method, amount = r.Amount, reason = r.Reason, items = returned.Select(x => new { x.Item.Id, x.Quantity }) });
        var detail = await LoadDetailAsync(db, tx, user, saleId);
        await tx.CommitAsync();
        // 201 marks a newly created refund, unlike the 200 of an idempotent replay.
        return Outcome<SaleDetail>.Ok(detail!, 201);
    }

    // ------------------------------------------------------------ Annulation

    public async Task<Outcome<SaleDetail>> VoidAsync(CurrentUser user, Guid saleId, VoidSaleRequest r)
    {
        // Only the reason is validated before locking; amounts come from the database.
        if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Length > 250)
            return Outcome<SaleDetail>.BadRequest("Motif d'annulation obligatoire (250 caractères maximum).");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // The lock keeps a concurrent refund from changing the totals this void relies on.
        var sale = await LockSaleAsync(db, tx, user, saleId);
        if (sale is null) return Outcome<SaleDetail>.NotFound("Vente introuvable.");
        // Already voided or fully refunded sales cannot be voided again.
        if (sale.Status is not ("confirmed" or "partially_refunded"))
            return Outcome<SaleDetail>.Conflict("Cette vente est déjà annulée ou entièrement remboursée.");

        // Les paiements en attente sont annulés.
        await db.ExecuteAsync("""
            update payments set status = 'cancelled', failure_reason = 'Vente annulée'
            where sale_id = @saleId and status = 'pending'
            """, new { saleId }, tx);

        // Only modes with a positive remaining balance are refunded. Payments cancelled just above
        // were never confirmed and so add nothing.
        var byMethod = (await RefundableByMethodAsync(db, tx, saleId)).Where(kv => kv.Value > 0).ToList();
        var cashTotal = byMethod.Where(kv => kv.Key == "cash").Sum(kv => kv.Value);
        // Le solde en espèces repart de la caisse.
        if (cashTotal > 0)
        {
            // Only the cash share touches the drawer. If this check fails, the rollback also
            // undoes the pending-payment cancellation done earlier.
            var cashCheck = await CheckCashOutAsync(db, tx, user, "cash", r.CashSessionId, cashTotal);
            if (cashCheck is not null) return cashCheck;
        }

        // The prefix can push the text past 250 characters, so it is cut to 250 when inserted.
        var reason = $"Annulation : {r.Reason.Trim()}";
        foreach (var (method, amount) in byMethod)
        {
            // One refund per remaining mode, with no idempotency key. Only the cash refund is tied
            // to the cash session.
            await InsertRefundAsync(db, tx, user, saleId, Guid.NewGuid(), method, amount,
                reason.Length > 250 ? reason[..250] : reason, method == "cash" ? r.CashSessionId : null);
        }
        // Retour en stock des quantités encore livrées.
        var items = await db.QueryAsync<SaleItemRow>("""
            select si.id as Id, si.product_id as ProductId, si.quantity as Quantity,
                   si.refunded_quantity as RefundedQuantity, p.track_stock as TrackStock
            from sale_items si join products p on p.id = si.product_id
            where si.sale_id = @saleId and si.refunded_quantity < si.quantity
            for update of si
            """, new { saleId }, tx);
        // Every line still partly delivered returns its whole remaining quantity to stock.
        foreach (var item in items)
            await ReturnToStockAsync(db, tx, user, item, item.Quantity - item.RefundedQuantity, "sale_void", saleId);

        // refunded_total grows by exactly what was refunded per mode above.
        var refunded = byMethod.Sum(kv => kv.Value);
        await db.ExecuteAsync("""
            update sales set status = 'voided', refunded_total = refunded_total + @refunded,
              voided_at = now(), voided_by = @UserId, void_reason = @reason, version = version + 1
            where id = @saleId
            """, new { refunded, user.UserId, reason = r.Reason.Trim(), saleId }, tx);
        // Called inside the same transaction, so whatever it writes commits or rolls back with the
        // void.
        await LoyaltyService.ReverseSaleAsync(db, tx, saleId, user.UserId);
        // The event lists the refunded amount per mode.
        await WriteEventAsync(db, tx, user, "sale.voided", "sale", saleId,
            new { reason = r.Reason, refunded, methods = byMethod.ToDictionary(kv => kv.Key, kv => kv.Value) });
        var detail = await LoadDetailAsync(db, tx, user, saleId);
        await tx.CommitAsync();
        return Outcome<SaleDetail>.Ok(detail!, 200);
    }

    // ---------------------------------------------------------------- Utils

    private sealed class SaleLockRow
    {
        /// <summary>
        /// Columns of the locked sale. Status decides which operations are allowed, and AmountPaid
        /// minus RefundedTotal is the refundable amount.
        /// </summary>
        public Guid Id { get; set; }
        public string Status { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal RefundedTotal { get; set; }
    }

    private sealed class SaleItemRow
    {
        /// <summary>
        /// Quantity minus RefundedQuantity is what the customer still holds. TrackStock decides the
        /// stock fallback when a line has no recorded sale movements.
        /// </summary>
        public Guid Id { get; set; }
        public Guid ProductId { get; set; }
        public decimal Quantity { get; set; }
        public decimal RefundedQuantity { get; set; }
        public bool TrackStock { get; set; }
    }

    private sealed class PaymentLockRow
    {
        /// <summary>
        /// Carries the sale status from the join, so one locked query checks both the payment and
        /// its sale.
        /// </summary>
        public Guid Id { get; set; }
        public Guid SaleId { get; set; }
        public string Status { get; set; } = "";
        public decimal Amount { get; set; }
        public string Method { get; set; } = "";
        public string SaleStatus { get; set; } = "";
    }

    private sealed class MethodAmountRow
    {
        /// <summary>
        /// Net per-mode amount: confirmed payments minus refunds.
        /// </summary>
        public string Method { get; set; } = "";
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the server culture: 1234.5
    /// with "0.##" prints "1234.5".
    /// </summary>
    private static string Fmt(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// FOR UPDATE holds the row until commit or rollback. The call returns null when the sale is
    /// outside the caller's tenant or establishment.
    /// </summary>
    private static Task<SaleLockRow?> LockSaleAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, Guid saleId) =>
        db.QuerySingleOrDefaultAsync<SaleLockRow>("""
            select id as Id, status as Status, grand_total as GrandTotal, amount_paid as AmountPaid,
                   refunded_total as RefundedTotal
            from sales
            where id = @saleId and tenant_id = @TenantId and establishment_id = @EstablishmentId
            for update
            """, new { saleId, user.TenantId, user.EstablishmentId }, tx);

    /// <summary>Montant restant remboursable ventilé par mode : paiements confirmés moins remboursements déjà faits.</summary>
    private static async Task<Dictionary<string, decimal>> RefundableByMethodAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid saleId) =>
        (await db.QueryAsync<MethodAmountRow>("""
            select method as Method, sum(amount) as Amount from (
              select method, amount from payments where sale_id = @saleId and status = 'confirmed'
              union all
              select method, -amount from refunds where sale_id = @saleId
            ) t group by method
            """, new { saleId }, tx)).ToDictionary(x => x.Method, x => x.Amount);

    /// <summary>Refund rendu en espèces : exige une session de caisse ouverte du même établissement et
    /// des espèces disponibles.</summary>
    private static async Task<Outcome<SaleDetail>?> CheckCashOutAsync(NpgsqlConnection db, NpgsqlTransaction tx,
        CurrentUser user, string method, Guid? cashSessionId, decimal amount)
    {
        // Non-cash modes need no drawer check and pass with null.
        if (method != "cash") return null;
        if (cashSessionId is null) return Outcome<SaleDetail>.BadRequest("Un remboursement en espèces exige votre session de caisse ouverte.");
        // A non-null result is an error message, which is returned as BadRequest.
        var sessionError = await PaymentRecorder.EnsureOpenSessionAsync(db, tx, cashSessionId.Value, user.EstablishmentId, user.UserId);
        if (sessionError is not null) return Outcome<SaleDetail>.BadRequest(sessionError);
        // The drawer must hold at least the refund: with 8000 expected in the session, a 10000
        // refund is rejected.
        var cash = await CashSessionService.ExpectedCashAsync(db, tx, cashSessionId.Value);
        if (amount > cash) return Outcome<SaleDetail>.BadRequest(Fmt($"Espèces insuffisantes en caisse ({cash:0.##} FCFA)."));
        return null;
    }

    /// <summary>
    /// Refunds are inserted directly as 'completed'. The idempotency key is set only by
    /// RefundAsync.
    /// </summary>
    private static async Task InsertRefundAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user,
        Guid saleId, Guid refundId, string method, decimal amount, string reason, Guid? cashSessionId, string? idempotencyKey = null)
    {
        await db.ExecuteAsync("""
            insert into refunds(id, sale_id, tenant_id, establishment_id, amount, method, status, reason,
                                cash_session_id, idempotency_key, created_by)
            values (@refundId, @saleId, @TenantId, @EstablishmentId, @amount, @method, 'completed', @reason,
                    @cashSessionId, @idempotencyKey, @UserId)
            """, new { refundId, saleId, user.TenantId, user.EstablishmentId, amount, method, reason, cashSessionId, idempotencyKey, user.UserId }, tx);
        // A cash refund also writes a refund_cash movement in the session, linked to the refund
        // through source_id.
        if (method == "cash")
        {
            await db.ExecuteAsync("""
                insert into cash_movements(id, cash_session_id, movement_type, amount, reason, source_id, created_by)
                values (@id, @cashSessionId, 'refund_cash', @amount, @reason, @refundId, @UserId)
                """, new { id = Guid.NewGuid(), cashSessionId, amount, reason, refundId, user.UserId }, tx);
        }
    }

    /// <summary>Retour en stock : compteur de retours puis mouvements inverses (refund/sale_void),
    /// proportionnels aux quantités déduites lors de la vente.</summary>
    private static async Task ReturnToStockAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user,
        SaleItemRow item, decimal quantity, string sourceType, Guid sourceId)
    {
        // The counter is updated even for untracked products, so later remaining-quantity checks
        // stay correct.
        await db.ExecuteAsync("update sale_items set refunded_quantity = refunded_quantity + @quantity where id = @Id",
            new { quantity, item.Id }, tx);
        // Stops here on a zero quantity, which also keeps the division below from hitting zero.
        if (quantity <= 0 || item.Quantity <= 0) return;

        // Sale movements for this line are summed per product and negated into positive
        // quantities. One line may have deducted several products.
        var deductions = (await db.QueryAsync<(Guid ProductId, decimal Delta)>(
            "select product_id, -sum(quantity_delta) from stock_movements\n" +
            "where source_line_id = @Id and movement_type = 'sale' group by product_id",
            new { item.Id }, tx)).ToList();
        // When no sale movement was recorded, a tracked product falls back to the line quantity
        // itself.
        if (deductions.Count == 0 && item.TrackStock)
            deductions.Add((item.ProductId, item.Quantity)); // ventes sans mouvement de stock enregistré
        foreach (var (productId, delta) in deductions)
        {
            // The return is proportional to the original deduction. A line of 4 that deducted 8
            // units, returning 1, gives 8 × 1 / 4 = 2. It is rounded to four decimals, and a
            // result of 0 is skipped.
            var back = decimal.Round(delta * quantity / item.Quantity, 4);
            if (back == 0) continue;
            await db.ExecuteAsync("""
                insert into stock_movements(id, establishment_id, product_id, quantity_delta, movement_type,
                                            source_type, source_id, source_line_id, created_by)
                values (@id, @EstablishmentId, @productId, @back, 'refund', @sourceType, @sourceId, @lineId, @UserId)
                """, new { id = Guid.NewGuid(), user.EstablishmentId, productId, back, sourceType, sourceId, lineId = item.Id, user.UserId }, tx);
        }
    }

    /// <summary>
    /// Writes the outbox row and the audit entry from the same details inside the caller's
    /// transaction, so both commit or roll back with the change. aggregate_version is always 1
    /// here.
    /// </summary>
    private static async Task WriteEventAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user,
        string eventType, string aggregateType, Guid aggregateId, object details)
    {
        await db.ExecuteAsync("""
            insert into sync_outbox(event_id, tenant_id, establishment_id, event_type,
                                    aggregate_type, aggregate_id, aggregate_version, payload)
            values (@eventId, @TenantId, @EstablishmentId, @eventType, @aggregateType, @aggregateId, 1, cast(@payload as jsonb))
            """, new { eventId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, eventType, aggregateType, aggregateId, payload = JsonSerializer.Serialize(details) }, tx);
        await AuditWriter.WriteAsync(db, tx, eventType, user.TenantId, user.EstablishmentId, user.UserId, aggregateType, aggregateId, details);
    }

    /// <summary>
    /// tx is null for plain reads from GetAsync; writers pass their transaction so uncommitted
    /// changes are visible.
    /// </summary>
    private static async Task<SaleDetail?> LoadDetailAsync(NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user, Guid saleId)
    {
        const string saleSql = """
            select s.id as Id, s.document_number as DocumentNumber, s.created_at as CreatedAt, s.status as Status,
                   s.payment_status as PaymentStatus, s.subtotal as Subtotal, s.discount_total as DiscountTotal,
                   s.tax_total as TaxTotal, s.grand_total as GrandTotal, s.amount_paid as AmountPaid,
                   s.refunded_total as RefundedTotal, u.display_name as CreatedByName,
                   s.cash_session_id as CashSessionId, s.void_reason as VoidReason,
                   s.customer_id as CustomerId, c.name as CustomerName
            from sales s left join users u on u.id = s.created_by left join customers c on c.id = s.customer_id
            where s.id = @saleId and s.tenant_id = @TenantId and s.establishment_id = @EstablishmentId
            """;
        var sale = await db.QuerySingleOrDefaultAsync<SaleDetail>(saleSql, new { saleId, user.TenantId, user.EstablishmentId }, tx);
        // Scoped by tenant and establishment, so a sale from elsewhere gives null rather than
        // partial data.
        if (sale is null) return null;
        // Lines are ordered by product name; payments and refunds are in creation order, with
        // refunds carrying the creator's display name.
        sale.Items = (await db.QueryAsync<SaleItemDetail>("""
            select id as Id, product_id as ProductId, product_name as ProductName, quantity as Quantity,
                   refunded_quantity as RefundedQuantity, unit_price as UnitPrice, line_total as LineTotal
            from sale_items where sale_id = @saleId order by product_name
            """, new { saleId }, tx)).ToList();
        sale.Payments = (await db.QueryAsync<PaymentDetail>("""
            select id as Id, method as Method, amount as Amount, status as Status, provider_reference as ProviderReference,
                   amount_tendered as AmountTendered, change_given as ChangeGiven, failure_reason as FailureReason,
                   created_at as CreatedAt, confirmed_at as ConfirmedAt
            from payments where sale_id = @saleId order by created_at
            """, new { saleId }, tx)).ToList();
        sale.Refunds = (await db.QueryAsync<RefundDetail>("""
            select r.id as Id, r.method as Method, r.amount as Amount, r.status as Status, r.reason as Reason,
                   r.created_at as CreatedAt, u.display_name as CreatedByName
            from refunds r left join users u on u.id = r.created_by
            where r.sale_id = @saleId order by r.created_at
            """, new { saleId }, tx)).ToList();
        return sale;
    }
}
