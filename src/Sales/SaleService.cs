/*
 * Records a sale inside one PostgreSQL transaction. CreateAsync validates the request, then calls
 * CreateOnceAsync. It retries that call on serialization failures or deadlocks, and a duplicate
 * idempotency key becomes a replay of the stored sale. Each attempt first reads or locks what it
 * relies on: establishment, cash session, order items, prices, stock, coupon and loyalty balance.
 * Only then does it write the sale header, items, stock movements, coupon and loyalty movements,
 * order updates, payments, an outbox event and audit rows. Any rejection returns before the
 * commit, so disposal rolls the transaction back and nothing persists, even rows already inserted.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Customers;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Inventory;
using Melvavel.LocalApi.Printing;

namespace Melvavel.LocalApi.Sales;

/// <summary>
/// Encaissement atomique : aucune écriture hors transaction.
///
/// Une vente :
///   1. idempotence ;
///   2. session de caisse ouverte pour l'encaissement ;
///   3. prix, promotions et stock résolus côté serveur ;
///   4. remises autorisées, coupon et fidélité ;
///   5. TVA incluse, figée sur la vente ;
///   6. paiements, journal et événement de synchronisation dans la même transaction.
/// </summary>
public sealed class SaleService(NpgsqlDataSource dataSource, ILogger<SaleService> logger)
{
    /// <summary>
    /// One priced line of the sale. LineTotal is quantity times unit price, rounded to 2 places,
    /// before the line Discount is taken off. ListPrice and the promotion fields are set only when
    /// a promotion changed the price.
    /// </summary>
    private sealed record LineData(ProductRow Product, decimal Quantity, decimal LineTotal,
        decimal Discount = 0m, decimal? ListPrice = null, Guid? PromotionId = null, string? PromotionName = null);

    /// <summary>
    /// Product as seen by this sale. Price holds the establishment price or the promoted price, not
    /// necessarily the catalog row value.
    /// </summary>
    private sealed class ProductRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public bool TrackStock { get; set; }
        public string Station { get; set; } = "none";
        public Guid? CategoryId { get; set; }

        /// <summary>
        /// Returns a new instance rather than mutating, so the product cached in the dictionary
        /// keeps its catalog price for later lines of the same product.
        /// </summary>
        public ProductRow WithPrice(decimal price) =>
            new() { Id = Id, Name = Name, Price = price, TrackStock = TrackStock, Station = Station, CategoryId = CategoryId };
    }

    // Article d'une commande verrouillée, avec son prix et son suivi de stock.
    private sealed class OrderLineRow
    {
        public Guid Id { get; set; }
        public Guid ItemId { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public bool TrackStock { get; set; }
        public string Station { get; set; } = "none";
        public decimal Quantity { get; set; }
        public decimal? ListPrice { get; set; }
        public Guid? PromotionId { get; set; }
        public string? PromotionName { get; set; }
    }

    // Vente rejouée depuis l'idempotence : renvoyée telle quelle.
    private sealed class ExistingSaleRow
    {
        public Guid Id { get; set; }
        public string DocumentNumber { get; set; }
        public decimal GrandTotal { get; set; }
        public string CurrencyCode { get; set; } = "XOF";
        public decimal AmountPaid { get; set; }
        public string PaymentStatus { get; set; } = "unpaid";
    }

    /// <summary>
    /// Unique constraint name compared against PostgresException.ConstraintName to tell a
    /// concurrent duplicate idempotency key from any other unique violation.
    /// </summary>
    private const string IdempotencyConstraint = "sales_establishment_id_idempotency_key_key";
    /// <summary>
    /// Total attempts including the first, so at most four retries.
    /// </summary>
    private const int MaxAttempts = 5;
    private const int MaxItems = 500;
    private const int MaxPayments = 10;

    /// <summary>
    /// Returns SaleRejected for validation or business errors, SaleConflict for unresolved
    /// concurrency, SaleReplayed for a known key and SaleCreated on success; other database errors
    /// propagate.
    /// </summary>
    public async Task<SaleResult> CreateAsync(SaleContext context, CreateSaleRequest request, CancellationToken ct = default)
    {
        // Pure checks run once, before any connection is opened; retries reuse this result.
        var validation = Validate(request);
        if (validation is not null)
        {
            return new SaleRejected(validation);
        }

        // Anomalies transitoires relançables (sérialisation / deadlock) : retry borné.
        // Chaque tentative est dans sa propre transaction (appel atomique).
        var attempt = 1;
        // The catch clauses are tested in order. A transient error with attempts left retries. A
        // duplicate idempotency key replays. A transient error on the last attempt becomes a
        // conflict.
        while (true)
        {
            try
            {
                // Each call opens its own connection and transaction, so a failed attempt leaves
                // nothing behind for the next one.
                return await CreateOnceAsync(context, request, ct);
            }
            catch (PostgresException ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                logger.LogDebug("Conflit transitoire {SqlState} (tentative {Attempt}), nouvel essai", ex.SqlState, attempt);
                // Jittered linear backoff: Random.Shared.Next(5, 25) gives 5 to 24 ms, multiplied
                // by the attempt number, so attempt 3 waits between 15 and 72 ms.
                await Task.Delay(Random.Shared.Next(5, 25) * attempt, ct);
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation && ex.ConstraintName == IdempotencyConstraint)
            {
                // Rejeu concurrent : la vente déjà enregistrée sous cette clé est renvoyée.
                await using var db = await dataSource.OpenConnectionAsync(ct);
                // A fresh connection is needed because the failed attempt's transaction is
                // aborted; tx is null, so this reads the committed row.
                var replayed = await FindExistingAsync(db, null, context, request.IdempotencyKey);
                if (replayed is not null) return replayed;
                // Rethrows the unique violation when no row is found under the key, which can
                // happen if the other writer did not commit.
                throw;
            }
            catch (PostgresException ex) when (IsTransient(ex))
            {
                // Reached only when attempt has reached MaxAttempts, because the first clause
                // handled earlier transient failures.
                return new SaleConflict("Opération concurrente : réessayez avec la même clé d'idempotence.");
            }
            // Only reached after the retry clause, since the other paths return or throw.
            attempt++;
        }
    }

    /// <summary>
    /// SQLSTATE 40001 (serialization_failure) and 40P01 (deadlock_detected) are the only codes
    /// treated as retryable.
    /// </summary>
    private static bool IsTransient(PostgresException ex) =>
        ex.SqlState is PostgresErrorCodes.SerializationFailure or PostgresErrorCodes.DeadlockDetected; // sérialisation, deadlock

    // ------------------------------------------------------------------ validation

    private static string? Validate(CreateSaleRequest r)
    {
        // Returns the first error message found, or null when the request passes; checks run in a
        // fixed order so the same bad request always gets the same message.
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey))
        {
            return "IdempotencyKey est obligatoire.";
        }
        if (r.IdempotencyKey.Length > 140)
        {
            return "IdempotencyKey : 140 caractères maximum.";
        }
        // Items may be null or empty only when OrderId is set, since the order's own items then
        // form the sale.
        if (r.OrderId is null && (r.Items is null || r.Items.Count == 0))
        {
            return "Une vente doit contenir au moins un article.";
        }
        // Null Items do not match this pattern, so a null list passes here.
        if (r.Items is { Count: > MaxItems })
        {
            return $"Une vente est limitée à {MaxItems} lignes.";
        }
        // Items are validated even for order sales, although CreateOnceAsync ignores them when
        // OrderId is set.
        foreach (var item in r.Items ?? [])
        {
            // A line discount must be non-negative with at most 2 decimals: 12.50 passes, 12.505
            // fails.
            if (item.Discount is < 0 || (item.Discount is { } d && decimal.Round(d, 2) != d))
            {
                return "Remise de ligne invalide.";
            }
            if (item.Quantity <= 0)
            {
                return "Les quantités doivent être positives.";
            }
            if (item.Quantity > MaxQuantity)
            {
                return "Quantité trop élevée.";
            }
            // Rejects quantities with more than 4 decimals: 1.2345 passes, 1.23456 fails.
            if (decimal.Round(item.Quantity, 4) != item.Quantity)
            {
                // Borne de la grammaire de stock : numeric(14,4).
                return "Quantité : 4 décimales maximum.";
            }
        }
        // A null Kind passes this check, and CreateOnceAsync then computes no basket discount from
        // it, though its Reason can still be used.
        if (r.Discount is { } discount)
        {
            if (discount.Kind is not (null or "percent" or "amount"))
            {
                return "Remise : percent ou amount.";
            }
            // Same 2-decimal rule as line discounts, applied whatever the kind.
            if (discount.Value < 0 || decimal.Round(discount.Value, 2) != discount.Value)
            {
                return "Valeur de remise invalide.";
            }
            if (discount.Kind == "percent" && discount.Value > 100)
            {
                return "Remise : 100 % maximum.";
            }
            if (discount.Reason is { Length: > 250 })
            {
                return "Motif de remise : 250 caractères maximum.";
            }
        }
        // A null RedeemPoints matches neither bound and passes.
        if (r.RedeemPoints is < 0 or > 1_000_000)
        {
            return "Nombre de points invalide.";
        }
        if (r.CouponCode is { Length: > 40 })
        {
            return "Code de coupon invalide.";
        }
        if (r.Payments is { Count: > MaxPayments })
        {
            return $"{MaxPayments} paiements maximum par vente.";
        }
        // Each payment is validated by PaymentRecorder before any database work.
        foreach (var payment in r.Payments ?? [])
        {
            // Stops at the first invalid payment.
            var error = PaymentRecorder.Validate(payment);
            if (error is not null) return error;
        }
        return null;
    }

    // --------------------------------------------------------------- cœur atomique

    private const decimal MaxQuantity = 100_000;

    // Une tentative d'encaissement, dans une seule transaction.
    private async Task<SaleResult> CreateOnceAsync(SaleContext context, CreateSaleRequest request, CancellationToken ct)
    {
        // Read Committed isolation; consistency comes from row locks (FOR UPDATE on order items
        // and customers, the sequence upsert) rather than from the isolation level.
        await using var db = await dataSource.OpenConnectionAsync(ct);
        // Every early return below leaves this transaction uncommitted, so its disposal rolls back
        // any rows already written.
        await using var tx = await db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);

        // 1) Idempotence : une vente déjà enregistrée sous cette clé est rejouée.
        var existing = await FindExistingAsync(db, tx, context, request.IdempotencyKey);
        // Commits only the read; the stored sale is returned instead of creating a new one.
        if (existing is not null)
        {
            await tx.CommitAsync(ct);
            return existing;
        }

        // établissement actif du tenant (fail-closed).
        var currency = await db.QuerySingleOrDefaultAsync<string?>(
            "select currency_code from establishments\nwhere id = @EstablishmentId and tenant_id = @TenantId and status = 'active'",
            new { context.EstablishmentId, context.TenantId }, tx);
        // The establishment must belong to the caller's tenant and have status active; its
        // currency_code becomes the sale currency.
        if (currency is null)
        {
            return new SaleRejected("Tenant ou établissement invalide.");
        }

        // 2) session de caisse ouverte — contrôlée DANS la transaction.
        if (request.CashSessionId is { } openingSessionId)
        {
            // The session check runs only when a CashSessionId is given; without one, no session
            // is checked.
            var sessionError = await PaymentRecorder.EnsureOpenSessionAsync(
                db, tx, openingSessionId, context.EstablishmentId, context.UserId);
            if (sessionError is not null)
            {
                return new SaleRejected(sessionError);
            }
        }

        // 3) éléments de la vente — carte (prix serveur) ou commande verrouillée (FOR UPDATE,
        //    statut re-contrôlé, articles déjà payés exclus : vente partielle).
        var lines = new List<LineData>();
        Melvavel.LocalApi.Orders.OrderService.OrderLockRow? order = null;
        // Ids of the order items settled by this sale, attached to it after the sale row exists.
        Guid[] paidOrderItemIds = [];
        // Order path: lines come from locked order items at the price recorded on the order;
        // request.Items are not used.
        if (request.OrderId is { } orderId)
        {
            var (row, error) = await Melvavel.LocalApi.Orders.OrderService.LockOrderAsync(db, tx,
                new CurrentUser(context.UserId, context.TenantId, context.EstablishmentId, Guid.Empty, ""),
                orderId, request.OrderVersion);
            // A 409 from the order lock maps to SaleConflict and any other status to SaleRejected.
            if (error is not null)
            {
                return error.StatusCode == 409
                    ? new SaleConflict(error.Error)
                    : new SaleRejected(error.Error);
            }
            // row is non-null whenever error is null.
            order = row!;

            // Articles choisis (paiement partiel), sinon tout l'encours.
            var wanted = request.OrderItemIds is { Count: > 0 } ids ? ids.Distinct().ToArray() : null;
            // Selects unpaid, non-cancelled items, optionally narrowed to the wanted ids, and
            // locks them with FOR UPDATE OF i so two sales cannot take the same items.
            var orderLines = (await db.QueryAsync<OrderLineRow>(
                "select p.id as Id, i.id as ItemId, i.product_name as Name, i.unit_price as Price, p.track_stock as TrackStock,\n       i.station as Station, i.quantity as Quantity, i.list_price as ListPrice,\n       i.promotion_id as PromotionId, i.promotion_name as PromotionName\nfrom order_items i join products p on p.id = i.product_id\nwhere i.order_id = @orderId and i.status <> 'cancelled' and i.sale_id is null\n  and (@wanted::uuid[] is null or i.id = any(@wanted))\norder by i.created_at\nfor update of i",
                new { orderId, wanted }, tx)).ToList();
            // Every requested id must match a lockable row. With three ids asked and two found,
            // because one was paid meanwhile, the whole sale is refused.
            if (wanted is not null && orderLines.Count != wanted.Length)
            {
                return new SaleConflict("Un des articles choisis est déjà payé, annulé ou introuvable : actualisez la commande.");
            }
            // Captured before the loop so exactly these locked items are later marked with
            // sale_id.
            paidOrderItemIds = [.. orderLines.Select(l => l.ItemId)];
            foreach (var l in orderLines)
            {
                var p = new ProductRow { Id = l.Id, Name = l.Name, Price = l.Price, TrackStock = l.TrackStock, Station = l.Station };
                // Order lines carry no line discount, and CategoryId stays unset because
                // promotions are not applied to orders.
                lines.Add(new LineData(p, l.Quantity, decimal.Round(l.Quantity * l.Price, 2, MidpointRounding.AwayFromZero),
                    0m, l.ListPrice, l.PromotionId, l.PromotionName));
            }
            // Happens when every item of the order is already paid or cancelled.
            if (lines.Count == 0)
            {
                return new SaleRejected("La commande ne contient aucun article à encaisser.");
            }
        }

        // Promotions automatiques actives : le PRIX DE LIGNE est promu côté serveur.
        // Les lignes de commande gardent le prix fixé à la prise.
        var promotions = order is null
            ? await Melvavel.LocalApi.Catalog.PromotionService.ActiveAsync(db, tx, context.EstablishmentId)
            : new List<Melvavel.LocalApi.Catalog.ActivePromotion>();

        // Résolution du prix serveur pour chaque ligne de carte.
        // Le client ne choisit JAMAIS le prix.
        var products = new Dictionary<Guid, ProductRow>();
        // Counter path: runs only when there is no order, and prices each requested item from the
        // database.
        foreach (var requested in order is null ? request.Items : [])
        {
            // The dictionary caches each product so repeated lines for the same product run one
            // query.
            if (!products.TryGetValue(requested.ProductId, out var product))
            {
                product = await db.QuerySingleOrDefaultAsync<ProductRow>(
                    "select p.id as Id, p.name as Name, ep.price as Price, p.track_stock as TrackStock,\n       p.preparation_station as Station, p.category_id as CategoryId\nfrom products p\njoin establishment_prices ep on ep.product_id = p.id and ep.establishment_id = @EstablishmentId\nwhere p.id = @ProductId and p.tenant_id = @TenantId and p.is_active",
                    new { requested.ProductId, context.TenantId, context.EstablishmentId }, tx);
                if (product is null)
                {
                    return new SaleRejected($"Produit inconnu ou sans prix : {requested.ProductId}.");
                }
                products[requested.ProductId] = product;
            }

            // Prix de liste catalogue (la promotion ne modifie jamais le catalogue source).
            var (effectivePrice, applied) = Melvavel.LocalApi.Catalog.PromotionService.Apply(
                promotions, product.Id, product.CategoryId, product.Price);
            // adjusted carries the promoted price into the line; the cached product keeps the
            // establishment price.
            var adjusted = applied is null ? product : product.WithPrice(effectivePrice);
            // Example: quantity 3 at 1,250 gives 3,750; quantity 0.333 at 1,000 gives 333.00.
            var total = decimal.Round(requested.Quantity * effectivePrice, 2, MidpointRounding.AwayFromZero);
            // The absolute line discount may not exceed the line amount: 2 at 1,500 makes 3,000,
            // so a discount of 3,500 is refused.
            if (requested.Discount is { } discountAbsolute && discountAbsolute > total)
            {
                return new SaleRejected($"Remise supérieure au montant de la ligne « {product.Name} ».");
            }
            var lineDiscount = requested.Discount ?? 0m;
            lines.Add(new LineData(adjusted, requested.Quantity, total, lineDiscount,
                applied is null ? null : product.Price, applied?.Id, applied?.Name));
        }

        // 3) décompose les plats en ingrédients ; le contrôle porte sur CES lignes.
        var recipes = await StockService.RecipesAsync(db, tx, lines.Select(l => l.Product.Id));
        var stock = await StockService.CheckSaleAsync(
            db, tx, context.EstablishmentId,
            StockService.Needs(lines.Select(l => (l.Product.Id, l.Product.Name, l.Quantity, l.Product.TrackStock)), recipes));
        if (stock.Error is not null)
        {
            return new SaleRejected(stock.Error);
        }

        // Gross total of all lines before any discount.
        var subtotal = lines.Sum(l => l.LineTotal);
        var lineDiscountTotal = lines.Sum(l => l.Discount);

        // 4) remise autorisée, bornée par le montant du panier.
        var basket = subtotal - lineDiscountTotal;
        // A percent discount applies to the basket after line discounts and is rounded to whole
        // units. For example, 10% of 12,345 is 1,234.5, which becomes 1,235. An amount discount is
        // taken as given, and no Kind gives 0.
        var discountAmount = request.Discount is { Kind: "percent" } pd
            ? decimal.Round(basket * pd.Value / 100m, 0, MidpointRounding.AwayFromZero) // FCFA : entiers
            : request.Discount is { Kind: "amount" } fd ? fd.Value : 0m;
        // Checked before approval so an oversized discount fails without a PIN lookup.
        if (discountAmount > basket)
        {
            return new SaleRejected("La remise dépasse le montant de la vente.");
        }
        // Covers line discounts and the basket discount only; coupon and loyalty amounts are added
        // later.
        var discountTotal = lineDiscountTotal + discountAmount; // toutes remises, partout
        string? discountReason = null;
        Guid? approvedBy = null;
        // A reason and an approver are required only when manual discounts exist; coupon and
        // points alone need neither.
        if (discountTotal > 0)
        {
            discountReason = request.Discount?.Reason?.Trim();
            if (string.IsNullOrWhiteSpace(discountReason))
            {
                return new SaleRejected("Indiquez le motif de la remise.");
            }
            // A cashier with the discount right approves their own discount; otherwise a manager's
            // username and PIN are checked.
            if (context.CanDiscount)
            {
                approvedBy = context.UserId; // caissier habilité
            }
            else if (string.IsNullOrWhiteSpace(request.Discount?.ApproverUsername)
                  || string.IsNullOrWhiteSpace(request.Discount?.ApproverPin))
            {
                return new SaleRejected("Remise : l'autorisation d'un responsable (identifiant et PIN) est nécessaire.");
            }
            else
            {
                // request.Discount is non-null here because the preceding branch rejected empty
                // approver fields.
                var (approver, error) = await ApproverAsync(
                    db, tx, context, request.Discount.ApproverUsername, request.Discount.ApproverPin);
                if (error is not null)
                {
                    return new SaleRejected(error);
                }
                approvedBy = approver;
            }
        }

        // Coupon et fidélité : remises serveur supplémentaires, liées à la vente.
        var discountReasons = new List<string>();
        // Reasons gathered here are joined into the single stored discount_reason.
        if (discountReason is not null) discountReasons.Add(discountReason);
        LockedCoupon? redeemedCoupon = null;
        decimal couponAmount = 0;
        if (!string.IsNullOrWhiteSpace(request.CouponCode))
        {
            var (coupon, couponError) = await LoyaltyService.LockCouponAsync(
                db, tx, context.TenantId, context.EstablishmentId, request.CouponCode);
            if (couponError is not null)
            {
                return new SaleRejected(couponError);
            }
            // The coupon applies to the amount left after line and basket discounts.
            var couponBase = subtotal - discountTotal;
            // coupon is non-null whenever couponError is null.
            if (couponBase < coupon!.MinAmount)
            {
                return new SaleRejected($"Coupon {coupon.Code} : minimum d'achat {coupon.MinAmount:0.##} FCFA.");
            }
            redeemedCoupon = coupon;
            // The coupon amount is added to discountTotal only after the loyalty check, which
            // subtracts it separately.
            couponAmount = LoyaltyService.CouponDiscount(coupon, couponBase);
            discountReasons.Add($"Coupon {coupon.Code}");
        }
        var pointsToUse = request.RedeemPoints ?? 0;
        decimal loyaltyAmount = 0;
        // Rules are read even without redemption because points earned later depend on them.
        var rules = await LoyaltyService.RulesAsync(db, tx, context.EstablishmentId);
        if (pointsToUse > 0)
        {
            if (!rules.Enabled)
            {
                return new SaleRejected("Le programme de fidélité n'est pas activé.");
            }
            if (request.CustomerId is not { } loyalCustomer)
            {
                return new SaleRejected("Associez un client pour utiliser ses points.");
            }
            if (pointsToUse < rules.MinRedeem)
            {
                return new SaleRejected($"Minimum {rules.MinRedeem} points pour une utilisation.");
            }
            // Verrou client : le solde de points est lu sous verrou.
            await db.ExecuteAsync(
                "select id from customers where id = @loyalCustomer and tenant_id = @TenantId for update",
                new { loyalCustomer, context.TenantId }, tx);
            // The customer row was locked by the preceding statement, so a concurrent sale for the
            // same customer waits and then reads the updated balance.
            var balance = await LoyaltyService.BalanceAsync(db, tx, context.TenantId, loyalCustomer);
            if (pointsToUse > balance)
            {
                return new SaleRejected($"Solde de points insuffisant ({balance} points).");
            }
            // Example: 200 points at a point value of 5 give 1,000.
            loyaltyAmount = pointsToUse * rules.PointValue;
            // Points may not exceed what remains after all discounts and the coupon, so the net
            // never goes negative.
            if (loyaltyAmount > subtotal - discountTotal - couponAmount)
            {
                return new SaleRejected("Trop de points pour le montant de cette vente.");
            }
            discountReasons.Add($"{pointsToUse} points fidélité");
        }

        // From here on, discountTotal holds every reduction: line, basket, coupon and points.
        discountTotal += couponAmount + loyaltyAmount;
        if (discountReasons.Count > 0)
        {
            // Example: "Anniversaire · Coupon ABC · 200 points fidélité".
            var joined = string.Join(" · ", discountReasons);
            // Cut to 250 characters, the same limit Validate puts on a single manual reason.
            discountReason = joined.Length > 250 ? joined[..250] : joined;
        }

        // Net à payer : la taxe est incluse dans le montant.
        var taxBase = subtotal - discountTotal;

        // Taxe applicable : le taux vient de la configuration de l'établissement, JAMAIS
        // du client. La vente porte et fige le taux au moment de l'encaissement.
        var tax = await db.QuerySingleOrDefaultAsync<TaxRow?>(
            "select settings -> 'tax' ->> 'label' as Label, (settings -> 'tax' ->> 'rate')::numeric as Rate\nfrom establishment_settings\nwhere establishment_id = @EstablishmentId and coalesce((settings -> 'tax' ->> 'enabled')::boolean, false)",
            new { context.EstablishmentId }, tx);
        // The tax is contained in the net: amount times rate divided by (100 + rate), rounded to
        // whole units. At 18%, 11,800 contains 1,800. The query returns a row only when tax is
        // enabled, and a zero or null rate gives no tax.
        var taxAmount = tax is { Rate: > 0 } ? decimal.Round(taxBase * tax.Rate!.Value / (100m + tax.Rate.Value), 0, MidpointRounding.AwayFromZero) : 0m;

        // Crédit client : le reste à payer doit tenir dans le plafond du client.
        string? customerName = null;
        if (request.CustomerId is { } billedCustomer)
        {
            // Balance left on credit, counted from the requested payment amounts before they are
            // recorded.
            var remaining = taxBase - (request.Payments ?? []).Sum(p => p.Amount);
            // CheckCreditAsync returns either the customer name or an error message.
            var (name, creditError) = await CustomerService.CheckCreditAsync(
                db, tx, context.TenantId, context.EstablishmentId, billedCustomer, remaining);
            if (creditError is not null)
            {
                return new SaleRejected(creditError);
            }
            customerName = name;
        }

        // 5) numérotation chronologique sûre — une seule ligne, dans cette transaction.
        var documentNumber = await db.QuerySingleAsync<string>(
            "insert into document_sequences(establishment_id, document_type, prefix, next_value)\nvalues (@EstablishmentId, 'sale', 'V-', 2)\non conflict (establishment_id, document_type)\n  do update set next_value = document_sequences.next_value + 1\nreturning prefix || lpad((next_value - 1)::text, greatest(6, length((next_value - 1)::text)), '0')",
            new { context.EstablishmentId }, tx);

        // 6) en-tête de vente porteur de la clé d'idempotence (unicité
        //    portée en plus par une contrainte).
        var saleId = Guid.NewGuid();
        // The number was just produced by the document_sequences upsert. The first sale inserts
        // next_value 2 and returns "V-" followed by 1 padded to six digits, giving V-000001. Later
        // sales increment the row and return next_value - 1. greatest(6, ...) keeps numbers past
        // 999999 from being cut by lpad. The upsert locks the sequence row until commit, so
        // concurrent sales of one establishment get consecutive numbers.
        await db.ExecuteAsync(
            "insert into sales(id, tenant_id, establishment_id, idempotency_key, document_number,\n                  subtotal, discount_total, tax_total, grand_total, currency_code,\n                  status, cash_session_id, completed_at, created_by, order_id, customer_id,\n                  discount_reason, discount_approved_by, tax_label, tax_rate, tax_included,\n                  coupon_amount, loyalty_points_redeemed, loyalty_amount)\nvalues (@saleId, @TenantId, @EstablishmentId, @IdempotencyKey, @documentNumber,\n        @subtotal, @discountTotal, @taxTotal, @grandTotal, @currency,\n        'confirmed', @CashSessionId, now(), @UserId, @OrderId, @CustomerId,\n        @discountReason, @approvedBy, @taxLabel, @taxRate, @taxIncluded,\n        @couponAmount, @redeem, @loyaltyAmount)",
            new
            {
                saleId,
                context.TenantId,
                context.EstablishmentId,
                request.IdempotencyKey,
                documentNumber,
                subtotal,
                discountTotal,
                taxTotal = 0m,
                grandTotal = taxBase,
                currency = currency,
                request.CashSessionId,
                context.UserId,
                request.OrderId,
                request.CustomerId,
                discountReason,
                approvedBy,
                taxLabel = tax is { Rate: > 0 } ? tax.Label ?? "TVA" : null,
                taxRate = tax is { Rate: > 0 } ? tax.Rate : null,
                taxIncluded = taxAmount,
                couponAmount,
                redeem = request.RedeemPoints ?? 0,
                loyaltyAmount,
            }, tx);
        // Coupon consommé dans la même transaction : usage + lien à la vente.
        if (redeemedCoupon is not null)
        {
            // The redemption row links the coupon to this sale with the amount actually granted.
            await db.ExecuteAsync(
                "insert into coupon_redemptions(id, coupon_id, sale_id, amount) values (@id, @couponId, @saleId, @couponAmount)",
                new { id = Guid.NewGuid(), couponId = redeemedCoupon.Id, saleId, couponAmount }, tx);
        }

        // 6b) fidélité : débit et crédit des points, dans la même transaction.
        var loyaltyEarned = 0;
        // Stays null unless a customer is attached and loyalty is enabled.
        int? loyaltyBalance = null;
        // Points are earned on every sale with a customer while loyalty is enabled, whether or not
        // points were redeemed.
        if (request.CustomerId is { } loyaltyCustomer && rules.Enabled)
        {
            if (pointsToUse > 0)
            {
                await LoyaltyService.AddMovementAsync(db, tx, context.TenantId, context.EstablishmentId,
                    loyaltyCustomer, -pointsToUse, "redeem", saleId, documentNumber, context.UserId);
            }
            // Earned points are the net divided by EarnPer, rounded down: a net of 12,500 with
            // EarnPer 1,000 gives 12.
            loyaltyEarned = (int)Math.Floor(taxBase / rules.EarnPer);
            if (loyaltyEarned > 0)
            {
                await LoyaltyService.AddMovementAsync(db, tx, context.TenantId, context.EstablishmentId,
                    loyaltyCustomer, loyaltyEarned, "earn", saleId, documentNumber, context.UserId);
                await db.ExecuteAsync(
                    "update sales set loyalty_points_earned = @loyaltyEarned where id = @saleId",
                    new { loyaltyEarned, saleId }, tx);
            }
            // Read after both movements, so it reflects this sale's redemption and earning.
            loyaltyBalance = await LoyaltyService.BalanceAsync(db, tx, context.TenantId, loyaltyCustomer);
        }

        // La remise est journalisée dans la même transaction.
        if (discountTotal > 0)
        {
            // Logged whenever any reduction exists, coupon and points included.
            await AuditWriter.WriteAsync(db, tx, "sale.discount", context.TenantId, context.EstablishmentId,
                context.UserId, "sale", saleId,
                new { documentNumber, lineDiscountTotal, discountTotal, reason = discountReason, approvedBy });
        }

        // Each sale item gets its own id, which is also stored on its stock movements as
        // source_line_id.
        foreach (var line in lines)
        {
            var lineId = Guid.NewGuid();
            // line_total is stored net of the line discount; unit_price is the promoted price when
            // a promotion applied.
            await db.ExecuteAsync(
                "insert into sale_items(id, sale_id, product_id, product_name, quantity, unit_price,\n                       discount_amount, tax_amount, line_total, list_price, promotion_id, promotion_name)\nvalues (@id, @saleId, @productId, @name, @quantity, @price, @discount, 0, @lineTotal, @listPrice, @promotionId, @promotionName)",
                new { id = lineId, saleId, productId = line.Product.Id, line.Product.Name, line.Quantity,
                    price = line.Product.Price, discount = line.Discount,
                    lineTotal = line.LineTotal - line.Discount, line.ListPrice,
                    line.PromotionId, line.PromotionName }, tx);

            // Recipes were loaded for every line's product before the stock check.
            var recipe = recipes[line.Product.Id];
            // A product with recipe entries deducts its ingredients, each scaled by the line
            // quantity and rounded to 4 places; 0.125 per unit times 3 gives 0.375. Otherwise the
            // product itself is deducted, and only when it tracks stock.
            List<(Guid ProductId, decimal Quantity)> stockLines = recipe.Any()
                ? recipe.Select(r => (ProductId: r.IngredientId, Quantity: decimal.Round(r.Quantity * line.Quantity, 4))).ToList()
                : line.Product.TrackStock ? new List<(Guid ProductId, decimal Quantity)> { (line.Product.Id, line.Quantity) } : [];
            foreach (var (stockProductId, stockQuantity) in stockLines)
            {
                // Stock leaves as a negative quantity_delta.
                await db.ExecuteAsync(
                    "insert into stock_movements(id, establishment_id, product_id, quantity_delta,\n                            movement_type, source_type, source_id, source_line_id, created_by)\nvalues (@id, @EstablishmentId, @stockProductId, @delta, 'sale', 'sale', @saleId, @saleItemId, @UserId)",
                    new { id = Guid.NewGuid(), context.EstablishmentId, stockProductId,
                        delta = -stockQuantity, saleId, saleItemId = lineId, context.UserId }, tx);
            }
        }

        // Only counter sales queue a preparation request here; order sales queue nothing in this
        // method.
        if (order is null)
        {
            // Comptoir : une nouvelle demande en cuisine.
            await PrintService.EnqueuePreparationAsync(db, tx, context.TenantId, context.EstablishmentId,
                context.UserId, saleId, documentNumber,
                [.. lines.Select(l => new PrintService.PreparationLine(l.Product.Name, l.Quantity, l.Product.Station))],
                false, "sale");
        }
        else
        {
            // Commande de salle : seules les lignes PAYÉES sont rattachées à la vente ; la
            // commande n'est clôturée que lorsqu'il ne reste plus rien à encaisser.
            await db.ExecuteAsync(
                "update order_items set sale_id = @saleId where id = any(@paidItemIds)",
                new { saleId, paidItemIds = paidOrderItemIds }, tx);
            // Counts the items still unpaid after this sale's items were attached.
            var remaining = await db.ExecuteScalarAsync<int>(
                "select count(*) from order_items where order_id = @Id and status <> 'cancelled' and sale_id is null",
                new { order.Id }, tx);
            // The order closes only when nothing is left to pay; a partial payment leaves it open.
            if (remaining == 0)
            {
                // Closing links the order to the sale that settled its last items and bumps its
                // version.
                await db.ExecuteAsync(
                    "update orders set status = 'closed', sale_id = @saleId, closed_at = now(), version = version + 1, updated_at = now()\nwhere id = @Id",
                    new { saleId, order.Id }, tx);
                // Table libérée : à nettoyer.
                if (order.TableId is { } table)
                {
                    // A table tied to the closed order is set to to_clean.
                    await Melvavel.LocalApi.Orders.OrderService.SetTableStatusAsync(db, tx, table, "to_clean");
                }
                // A booked reservation tied to the order is marked arrived.
                await db.ExecuteAsync(
                    "update reservations set status = 'arrived', updated_at = now() where order_id = @Id and status = 'booked'",
                    new { order.Id }, tx);
            }
            else
            {
                // The version is bumped even on a partial payment, since the order's items
                // changed.
                await db.ExecuteAsync(
                    "update orders set version = version + 1, updated_at = now() where id = @Id",
                    new { order.Id }, tx);
            }
        }

        // 7) ventilation multi-moyens des lignes encaissées.
        var payments = new List<PaymentRecorded>();
        // Numbers payments from 1 so each gets a stable key derived from the sale key, such as
        // "abc#1" and "abc#2".
        var paymentCounter = 0;
        foreach (var payment in request.Payments ?? [])
        {
            // Payments are recorded after the sale row exists, because each one references saleId.
            var (recorded, error) = await PaymentRecorder.RecordAsync(
                db,
                tx,
                context.TenantId,
                context.EstablishmentId,
                context.UserId,
                saleId,
                request.CashSessionId,
                payment,
                $"{request.IdempotencyKey}#{++paymentCounter}");
            // A failed payment rejects the whole sale, and the rollback also drops the sale,
            // items, stock and loyalty rows written above.
            if (error is not null)
            {
                return new SaleRejected(error);
            }
            payments.Add(recorded!);
        }

        // Only confirmed payments count toward the amount paid.
        var amountPaid = payments.Where(p => p.Status == "confirmed").Sum(p => p.Amount);
        // For a net of 5,000: 5,000 paid gives paid, 3,000 gives partial and 0 gives unpaid. A net
        // of 0 with no payment is paid, since 0 >= 0.
        var paymentStatus = amountPaid >= taxBase ? "paid" : amountPaid <= 0 ? "unpaid" : "partial";
        // A zero total takes no payment, so nothing else marks it paid.
        if (taxBase <= 0) await db.ExecuteAsync("update sales set payment_status = 'paid' where id = @saleId", new { saleId }, tx);
        // Change is summed over the cash payments that report one; an exact payment without an
        // amount tendered reports none.
        var cashChanges = payments.Where(p => p.Method == "cash" && p.ChangeGiven is not null).Select(p => p.ChangeGiven!.Value).ToList();
        // Null, not zero, when no cash payment reported change.
        decimal? changeGiven = cashChanges.Count == 0 ? null : cashChanges.Sum();
        // The staff display name is read for the sync payload.
        var servedByDisplayName = await db.ExecuteScalarAsync<string?>(
            "select display_name from users where id = @UserId",
            new { context.UserId }, tx);

        // Vente encaissée : un seul événement de synchronisation.
        var payload = JsonSerializer.Serialize(new
        {
            saleId,
            documentNumber,
            context.TenantId,
            context.EstablishmentId,
            cashSessionId = request.CashSessionId,
            customerId = request.CustomerId,
            staffUserId = context.UserId,
            servedBy = servedByDisplayName,
            subtotal,
            discountTotal,
            taxTotal = 0m,
            grandTotal = taxBase,
            currencyCode = currency,
            amountPaid,
            paymentStatus,
            lines = lines.Select(l => new { productId = l.Product.Id, quantity = l.Quantity, unitPrice = l.Product.Price, lineTotal = l.LineTotal }),
            payments = payments.Select(p => new { paymentId = p.PaymentId, method = p.Method, amount = p.Amount, status = p.Status }),
        });
        // One sale.confirmed outbox event at aggregate version 1, written in this transaction so
        // it exists exactly when the sale does. Its line totals are before line discounts, unlike
        // the sale_items rows.
        await db.ExecuteAsync(
            "insert into sync_outbox(event_id, tenant_id, establishment_id, event_type,\n                        aggregate_type, aggregate_id, aggregate_version, payload)\nvalues (@eventId, @TenantId, @EstablishmentId, 'sale.confirmed', 'sale', @saleId, 1, cast(@payload as jsonb))",
            new { eventId = Guid.NewGuid(), context.TenantId, context.EstablishmentId, saleId, payload }, tx);

        // Piste d'audit : la vente elle-même est journalisée.
        await db.ExecuteAsync(
            "insert into audit_logs(id, tenant_id, establishment_id, user_id, action, entity_type, entity_id, details)\nvalues (@id, @TenantId, @EstablishmentId, @UserId, 'sale.create', 'sale', @saleId, cast(@details as jsonb))",
            new { id = Guid.NewGuid(), context.TenantId, context.EstablishmentId, context.UserId, saleId,
                details = JsonSerializer.Serialize(new { documentNumber, grandTotal = taxBase }) }, tx);

        // Encours client renvoyé à la caisse, lu dans la transaction.
        decimal? customerDebt = null;
        // The debt is read after this sale's rows, inside the same transaction.
        if (request.CustomerId is { } debtCustomer)
        {
            customerDebt = await CustomerService.DebtAsync(
                db, tx, context.EstablishmentId, debtCustomer);
        }

        // Only this commit makes the sale, its side effects and its idempotency key visible.
        await tx.CommitAsync(ct);
        return new SaleCreated(saleId, documentNumber, taxBase, currency.Trim(), amountPaid, paymentStatus, changeGiven, payments, stock.Warnings, customerName, customerDebt, loyaltyEarned, loyaltyBalance);
    }

    // Vente déjà portée par la clé d'idempotence dans CET établissement — donc ce tenant.
    // Lu dans la transaction de la nouvelle vente ET après un conflit d'unicité (tx null),
    // où la rangée déjà enregistrée est redonnée au client.
    private static async Task<SaleReplayed?> FindExistingAsync(NpgsqlConnection db, NpgsqlTransaction? tx, SaleContext c, string idempotencyKey)
    {
        // Scoped to both establishment and tenant, so a key reused elsewhere does not match.
        var row = await db.QuerySingleOrDefaultAsync<ExistingSaleRow>(
            "select id as Id, document_number as DocumentNumber, grand_total as GrandTotal, currency_code as CurrencyCode,\n       amount_paid as AmountPaid, payment_status as PaymentStatus\nfrom sales\nwhere establishment_id = @EstablishmentId and tenant_id = @TenantId and idempotency_key = @IdempotencyKey",
            new { c.EstablishmentId, c.TenantId, idempotencyKey }, tx);
        // Returns null when no sale carries the key; the currency code is trimmed.
        return row is null ? null : new SaleReplayed(row.Id, row.DocumentNumber, row.GrandTotal, row.CurrencyCode.Trim(), row.AmountPaid, row.PaymentStatus);
    }

    // Responsable qui approuve une remise : compte actif, PIN valide et permission
    // `sale.discount` sur cet établissement (ou sur tous les établissements).
    private sealed class ApproverRow
    {
        /// <summary>
        /// PinHash may be null; the PIN check then decides.
        /// </summary>
        public Guid Id { get; set; }
        public string? PinHash { get; set; }
        public string Status { get; set; } = "";
    }

    // Configuration fiscale d'un établissement.
    private sealed class TaxRow
    {
        public string? Label { get; set; }
        public decimal? Rate { get; set; }
    }

    /// <summary>
    /// Returns the approver id, or an error message when approval fails.
    /// </summary>
    private static async Task<(Guid? Id, string? Error)> ApproverAsync(
        NpgsqlConnection db, NpgsqlTransaction tx, SaleContext c, string username, string pin)
    {
        // The username is trimmed and compared case-insensitively within the tenant.
        var approver = await db.QuerySingleOrDefaultAsync<ApproverRow>(
            "select id as Id, pin_hash as PinHash, status as Status from users\nwhere tenant_id = @TenantId and lower(username) = lower(@username)",
            new { username = username.Trim(), c.TenantId }, tx);
        // Unknown user, inactive account and wrong PIN all get the same message.
        if (approver is null || approver.Status != "active" || !SecretHasher.Verify(pin, approver.PinHash))
        {
            return (null, "Identifiant ou PIN du responsable incorrect.");
        }
        // The permission counts when granted through a role on this establishment or on a role
        // with no establishment.
        var allowed = await db.ExecuteScalarAsync<bool>(
            "select exists(select 1 from user_roles ur join role_permissions rp on rp.role_id = ur.role_id\n              where ur.user_id = @Id and (ur.establishment_id = @EstablishmentId or ur.establishment_id is null)\n                and rp.permission_code = 'sale.discount')",
            new { approver.Id, c.EstablishmentId }, tx);
        // A valid PIN without the sale.discount permission is refused with its own message.
        return allowed ? (approver.Id, null) : (null, "Ce responsable n'a pas le droit d'accorder des remises.");
    }
}
