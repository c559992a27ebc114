/*
 * Handles home deliveries in PostgreSQL through Dapper. It lists deliveries and the staff who can
 * be picked as driver, creates a delivery, and moves a delivery from one status to another.
 * Creating a delivery and changing its status each run in one transaction, which writes the rows,
 * an audit entry and sometimes a fee line, then commits. After the commit, GetAsync re-reads the
 * delivery on a new connection, using the shared Select query. Status changes lock the delivery
 * row, and the caller can also pass a version number so that changes made from two devices at once
 * are caught.
 */
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Orders;

/// <summary>
/// Liste livraisons, staff et création/changement de statut en une transaction.
/// </summary>
public sealed class DeliveryService(NpgsqlDataSource dataSource)
{
  /// <summary>
  /// SKU of the per-tenant system product that carries the delivery fee as an order line.
  /// FeeProductAsync looks this product up by SKU and creates it if it is missing.
  /// </summary>
  public const string FeeSku = "SYS-LIVRAISON";

  /// <summary>
  /// Shared projection into DeliveryDto, and callers append their own where clause. The lateral
  /// subquery skips cancelled items and rounds each line to 2 decimals before summing, so 3 × 1.333
  /// adds 4.00. Remaining counts only lines not yet linked to a sale. ItemCount leaves out system
  /// products such as the fee line, while Total still includes them. When an order has no items,
  /// coalesce turns every figure into 0.
  /// </summary>
  private const string Select =
      """
      select d.order_id as OrderId, o.order_number as OrderNumber, o.status as OrderStatus, d.customer_id as CustomerId,
             d.customer_name as CustomerName, d.phone as Phone, d.address as Address, d.landmark as Landmark, d.fee as Fee,
             d.driver_id as DriverId, u.display_name as DriverName, d.status as Status, d.note as Note, d.failure_reason as FailureReason,
             d.created_at as CreatedAt, d.dispatched_at as DispatchedAt, d.delivered_at as DeliveredAt, c.display_name as CreatedBy,
             coalesce(t.total, 0) as Total, coalesce(t.remaining, 0) as Remaining, coalesce(t.items, 0)::int as ItemCount,
             coalesce(t.ready, 0)::int as ReadyCount, coalesce(t.preparing, 0)::int as PreparingCount, d.version as Version
      from deliveries d
      join orders o on o.id = d.order_id
      left join users u on u.id = d.driver_id
      left join users c on c.id = d.created_by
      left join lateral (
        select sum(round(i.quantity * i.unit_price, 2)) as total,
               sum(round(i.quantity * i.unit_price, 2)) filter (where i.sale_id is null) as remaining,
               count(*) filter (where p.is_system = false) as items,
               count(*) filter (where i.status = 'ready') as ready,
               count(*) filter (where i.status in ('new','in_preparation')) as preparing
        from order_items i join products p on p.id = i.product_id
        where i.order_id = d.order_id and i.status <> 'cancelled') t on true
      """;

  /// <summary>Livraisons en cours (en préparation, en route) ; avec <paramref name="all"/>, aussi celles des deux derniers jours.</summary>
  public async Task<IReadOnlyList<DeliveryDto>> ListAsync(CurrentUser user, bool all)
  {
    await using var db = await dataSource.OpenConnectionAsync();
    // With all=false, only pending and out rows come back. With all=true, rows of any status
    // created in the last 48 hours are added. Rows are sorted pending first, then out, then the
    // rest, and each group by creation time.
    var rows = await db.QueryAsync<DeliveryDto>(
        Select + " where d.establishment_id = @EstablishmentId and d.tenant_id = @TenantId\n"
        + "   and (d.status in ('pending','out') or (@all and d.created_at > now() - interval '2 days'))\n"
        + " order by case d.status when 'pending' then 0 when 'out' then 1 else 2 end, d.created_at",
        new { user.EstablishmentId, user.TenantId, all });
    return rows.ToList();
  }

  /// <summary>Personnel actif du commerce pouvant livrer, les présents (pointés) en premier.</summary>
  public async Task<IReadOnlyList<StaffDto>> StaffAsync(CurrentUser user)
  {
    await using var db = await dataSource.OpenConnectionAsync();
    // distinct is needed because a user can have several role rows. A role with a null
    // establishment_id applies to every establishment. Present is true while an attendance row
    // here has no clock-out. "order by 3 desc, 2" puts present users (true) before absent ones,
    // then sorts by display name.
    var rows = await db.QueryAsync<StaffDto>(
        """
        select distinct u.id as Id, u.display_name as DisplayName,
               exists(select 1 from staff_attendance a where a.user_id = u.id and a.establishment_id = @EstablishmentId and a.clock_out_at is null) as Present
        from users u join user_roles ur on ur.user_id = u.id
        where u.tenant_id = @TenantId and u.status = 'active' and (ur.establishment_id is null or ur.establishment_id = @EstablishmentId)
        order by 3 desc, 2
        """,
        new { user.TenantId, user.EstablishmentId });
    return rows.ToList();
  }

  /// <summary>
  /// Création d'une livraison : commande téléphone + client + frais en une transaction, idempotente.
  /// </summary>
  public async Task<Outcome<DeliveryDto>> CreateAsync(CurrentUser user, DeliveryInput r)
  {
    // Name, phone and address lengths are checked after trimming, but the key, landmark and note
    // are checked raw. The fee must be between 0 and 1,000,000 with at most two decimals. 12.5
    // passes, while 12.505 fails because rounding it changes the value.
    if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 150) return Outcome<DeliveryDto>.BadRequest("IdempotencyKey obligatoire.");
    if (string.IsNullOrWhiteSpace(r.CustomerName) || r.CustomerName.Trim().Length > 150) return Outcome<DeliveryDto>.BadRequest("Nom du client obligatoire.");
    if (string.IsNullOrWhiteSpace(r.Phone) || r.Phone.Trim().Length > 40) return Outcome<DeliveryDto>.BadRequest("Téléphone obligatoire : le livreur doit pouvoir appeler.");
    if (string.IsNullOrWhiteSpace(r.Address) || r.Address.Trim().Length > 300) return Outcome<DeliveryDto>.BadRequest("Adresse obligatoire (300 caractères maximum).");
    if (r.Landmark?.Length > 200 || r.Note?.Length > 500) return Outcome<DeliveryDto>.BadRequest("Repère ou note trop long.");
    if (r.Fee < 0 || r.Fee > 1000000 || decimal.Round(r.Fee, 2) != r.Fee) return Outcome<DeliveryDto>.BadRequest("Frais de livraison invalides.");

    await using var db = await dataSource.OpenConnectionAsync();
    await using var tx = await db.BeginTransactionAsync();
    // The key lookup is scoped to the establishment. It runs inside the transaction so that the
    // replay check and the insert share one unit of work.
    var existing = await db.QuerySingleOrDefaultAsync<Guid?>(
        "select id from orders where establishment_id = @EstablishmentId and idempotency_key = @IdempotencyKey",
        new { user.EstablishmentId, r.IdempotencyKey }, tx);
    // A replay answers 200 where a new creation answers 201, so the client can tell the two apart.
    if (existing is { } replayId)
    {
      // Rejeu après réseau coupé : surtout pas de seconde adresse de livraison.
      await tx.CommitAsync();
      // GetAsync opens its own connection, which is why the read-only transaction is committed
      // first.
      var replay = await GetAsync(user, replayId);
      // The key may belong to an order that is not a delivery: nothing to replay then.
      return replay is null ? Outcome<DeliveryDto>.Conflict("IdempotencyKey déjà utilisée par une autre commande.") : Outcome<DeliveryDto>.Ok(replay, 200);
    }
    // CustomerId is optional, but when it is given it must exist in the caller's tenant. Returning
    // early here disposes the transaction without committing it, so it rolls back.
    var unknown = r.CustomerId.HasValue && !await db.ExecuteScalarAsync<bool>(
        "select exists(select 1 from customers where id = @customerId and tenant_id = @TenantId)",
        new { customerId = r.CustomerId, user.TenantId }, tx);
    if (unknown) return Outcome<DeliveryDto>.BadRequest("Client inconnu.");
    // The order row is created through OrderService inside the same transaction. It receives the
    // same idempotency key, no table, type "delivery", and a note built from the trimmed customer
    // name.
    var (orderId, _) = await OrderService.InsertOrderAsync(
        db, tx, user, new OpenOrderRequest(null, r.IdempotencyKey, OrderType: "delivery", Guests: null, Note: $"Livraison : {r.CustomerName.Trim()}"));
    // Text fields are stored trimmed. Clean stores a blank landmark or note as null.
    await db.ExecuteAsync(
        """
        insert into deliveries(order_id, tenant_id, establishment_id, customer_id, customer_name, phone, address, landmark, fee, note, created_by)
        values (@orderId, @TenantId, @EstablishmentId, @CustomerId, @name, @phone, @address, @landmark, @Fee, @note, @UserId)
        """,
        new { orderId, user.TenantId, user.EstablishmentId, r.CustomerId, name = r.CustomerName.Trim(), phone = r.Phone.Trim(),
          address = r.Address.Trim(), landmark = Clean(r.Landmark), r.Fee, note = Clean(r.Note), user.UserId }, tx);
    // A zero fee adds no line. Otherwise one line is added with quantity 1 at the fee price,
    // already marked served, and with no station. For example, a 2.50 fee with 20.00 of food gives
    // Total 22.50, and ItemCount counts only the food.
    if (r.Fee > 0)
    {
      var feeProduct = await FeeProductAsync(db, tx, user.TenantId);
      await db.ExecuteAsync(
          """
          insert into order_items(id, order_id, product_id, product_name, quantity, unit_price, station, status, created_by, served_at)
          values (@id, @orderId, @feeProduct, 'Frais de livraison', 1, @Fee, 'none', 'served', @UserId, now())
          """,
          new { id = Guid.NewGuid(), orderId, feeProduct, r.Fee, user.UserId }, tx);
    }
    // The audit entry is written in the same transaction, so it exists only if the delivery does.
    // It records the customer name as sent, before trimming.
    await AuditWriter.WriteAsync(db, tx, "delivery.create", user.TenantId, user.EstablishmentId, user.UserId, "order", orderId, new { customer = r.CustomerName, fee = r.Fee });
    await tx.CommitAsync();
    var created = await GetAsync(user, orderId);
    return Outcome<DeliveryDto>.Ok(created, 201);
  }

  /// <summary>Produit service « Frais de livraison » du commerce, créé au premier usage (lazy, sans seed).</summary>
  private static async Task<Guid> FeeProductAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid tenantId)
  {
    // This advisory lock is keyed on the tenant and held until the transaction ends. It makes
    // concurrent first uses wait for each other, so only one of them inserts the fee product.
    await db.ExecuteAsync("select pg_advisory_xact_lock(hashtextextended(@k, 0))", new { k = $"fee-product:{tenantId}" }, tx);
    var existing = await db.QuerySingleOrDefaultAsync<Guid?>(
        "select id from products where tenant_id = @tenantId and sku = @FeeSku", new { tenantId, FeeSku }, tx);
    if (existing is { } id) return id;
    var newId = Guid.NewGuid();
    // The product is created as an active, untracked service flagged is_system. That flag keeps it
    // out of ItemCount in Select.
    await db.ExecuteAsync(
        """
        insert into products(id, tenant_id, sku, name, track_stock, is_active, product_type, is_system)
        values (@newId, @tenantId, @FeeSku, 'Frais de livraison', false, true, 'service', true)
        """,
        new { newId, tenantId, FeeSku }, tx);
    return newId;
  }

  /// <summary>
  /// Changement de statut. pending→out affecte le livreur ; out→delivered note l'heure ; out→failed ou out→pending ;
  /// échec ou annulation exigent un motif ; l'annulation d'une commande ouverte annule ses lignes non encaissées.
  /// </summary>
  public async Task<Outcome<DeliveryDto>> SetStatusAsync(CurrentUser user, Guid orderId, DeliveryStatusRequest r)
  {
    // Every valid status is accepted here. Whether the transition itself is allowed is checked
    // after the row is locked.
    if (r.Status is not ("out" or "delivered" or "failed" or "cancelled" or "pending"))
      return Outcome<DeliveryDto>.BadRequest("Statut : pending, out, delivered, failed ou cancelled.");
    // A reason is required only for failed or cancelled. Its length is checked on the raw text.
    if (r.Status is "failed" or "cancelled" && string.IsNullOrWhiteSpace(r.Reason)) return Outcome<DeliveryDto>.BadRequest("Motif obligatoire.");
    if (r.Reason?.Length > 250) return Outcome<DeliveryDto>.BadRequest("Motif trop long.");

    await using var db = await dataSource.OpenConnectionAsync();
    await using var tx = await db.BeginTransactionAsync();
    // "for update of d" locks only the delivery row until commit, so a concurrent status change
    // waits here and then reads the new state.
    var current = await db.QuerySingleOrDefaultAsync<StateRow>(
        """
        select d.status as Status, d.driver_id as DriverId, d.version as Version, o.status as OrderStatus
        from deliveries d join orders o on o.id = d.order_id
        where d.order_id = @orderId and d.establishment_id = @EstablishmentId and d.tenant_id = @TenantId
        for update of d
        """,
        new { orderId, user.EstablishmentId, user.TenantId }, tx);
    if (current is null) return Outcome<DeliveryDto>.NotFound("Livraison introuvable.");
    // ExpectedVersion is optional. When it is absent, the row lock alone orders concurrent
    // requests.
    if (r.ExpectedVersion is { } rev && rev != current.Version) return Outcome<DeliveryDto>.Conflict("Livraison modifiée sur un autre poste : actualisez.");

    // «back» : remettre en préparation une livraison en route, sans annuler (qty intacte).
    var allowed = current.Status switch { "pending" => new[] { "out", "cancelled" }, "out" => new[] { "delivered", "failed", "pending" }, "failed" => new[] { "out", "cancelled" }, _ => Array.Empty<string>() };
    // Allowed moves are pending to out or cancelled, out to delivered, failed or pending, and
    // failed to out or cancelled. Delivered and cancelled are final, and asking for the current
    // status again is refused.
    if (!allowed.Contains(r.Status)) return Outcome<DeliveryDto>.Conflict($"Passage impossible de « {Label(current.Status)} » à « {Label(r.Status)} ».");

    // If no driver is sent, the current one is kept, so a failed delivery can go out again with
    // the same driver. The driver is written on every transition, but it is checked against active
    // users only when moving to out.
    var driver = r.DriverId ?? current.DriverId;
    if (r.Status == "out")
    {
      if (driver is null) return Outcome<DeliveryDto>.BadRequest("Choisissez le livreur.");
      var driverOk = await db.ExecuteScalarAsync<bool>(
          "select exists(select 1 from users where id = @driver and tenant_id = @TenantId and status = 'active')",
          new { driver, user.TenantId }, tx);
      if (!driverOk) return Outcome<DeliveryDto>.BadRequest("Livreur inconnu ou inactif.");
    }
    if (r.Status == "cancelled" && current.OrderStatus == "closed")
      return Outcome<DeliveryDto>.Conflict("Commande déjà encaissée : annulez la vente pour rembourser le client.");

    // dispatched_at is overwritten each time the delivery goes out, and delivered_at is set on
    // delivery. failure_reason changes only on failed or cancelled and is otherwise kept.
    // Incrementing version makes older ExpectedVersion values go stale.
    await db.ExecuteAsync(
        """
        update deliveries set status = @Status, driver_id = @driver,
          dispatched_at = case when @Status = 'out' then now() else dispatched_at end,
          delivered_at = case when @Status = 'delivered' then now() else delivered_at end,
          failure_reason = case when @Status in ('failed','cancelled') then @reason else failure_reason end,
          updated_at = now(), version = version + 1
        where order_id = @orderId
        """,
        new { orderId, r.Status, driver, reason = Clean(r.Reason) }, tx);
    // Only an open order has its unpaid lines cancelled. The order itself is cancelled only when
    // no line is linked to a sale, so a partly paid order stays open.
    if (r.Status == "cancelled" && current.OrderStatus == "open")
    {
      await db.ExecuteAsync(
          """
          update order_items set status = 'cancelled', cancel_reason = 'Livraison annulée', version = version + 1
          where order_id = @orderId and status <> 'cancelled' and sale_id is null;
          update orders set status = 'cancelled', cancel_reason = @reason, closed_at = now(), version = version + 1, updated_at = now()
          where id = @orderId and not exists (select 1 from order_items where order_id = @orderId and sale_id is not null);
          """,
          new { orderId, reason = Clean(r.Reason) }, tx);
    }
    // The action name follows the target status, for example "delivery.out".
    await AuditWriter.WriteAsync(db, tx, $"delivery.{r.Status}", user.TenantId, user.EstablishmentId, user.UserId,
        "order", orderId, new { from = current.Status, driverId = driver, reason = r.Reason });
    await tx.CommitAsync();
    var updated = await GetAsync(user, orderId);
    return Outcome<DeliveryDto>.Ok(updated, 200);
  }

  /// <summary>Libellé français d'un statut de livraison.</summary>
  public static string Label(string status) => status switch
  { "pending" => "en préparation", "out" => "en route", "delivered" => "livrée", "failed" => "échec", "cancelled" => "annulée", _ => status };

  /// <summary>
  /// Filters only by establishment and returns null when the order has no delivery row. CreateAsync
  /// relies on that null to spot a key reused by another order.
  /// </summary>
  private async Task<DeliveryDto> GetAsync(CurrentUser user, Guid orderId)
  {
    await using var db = await dataSource.OpenConnectionAsync();
    return await db.QuerySingleOrDefaultAsync<DeliveryDto>(Select + " where d.order_id = @orderId and d.establishment_id = @EstablishmentId",
        new { orderId, user.EstablishmentId });
  }

  /// <summary>
  /// Turns blank or whitespace-only input into null and trims everything else.
  /// </summary>
  private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

  /// <summary>
  /// Snapshot of the locked delivery and its order's status, used to check the transition.
  /// </summary>
  private sealed class StateRow
  {
    public string Status { get; set; } = "";
    public string OrderStatus { get; set; } = "";
    public Guid? DriverId { get; set; }
    public long Version { get; set; }
  }
}
