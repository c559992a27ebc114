/*
 * Manages loyalty points and discount coupons for a tenant's establishments, over PostgreSQL
 * through Dapper. The internal static helpers take an open connection and an optional transaction,
 * so that other code can combine them with its own writes in one transaction. The public instance
 * methods open their own connection from the shared data source. A coupon's use count is never
 * stored; it is counted from the 'applied' rows in coupon_redemptions. Loyalty rules are read from
 * the loyalty object of the establishment's settings JSON. LockCouponAsync needs a transaction,
 * because the row lock it takes lasts until that transaction ends.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Customers;

// Coupons + fidélité. Les points s'accumulent dans un journal
// immuable ; le solde ne se stocke nulle part, il se calcule (somme des mouvements).
// * L'annulation d'une vente rapatrie ses points et annule les utilisations de coupon
//   (table coupon_redemptions) qui la visent.
public sealed class LoyaltyService
{
    /// <summary>
    /// Pooled source of connections; each public method opens and disposes its own connection.
    /// </summary>
    private readonly NpgsqlDataSource dataSource;

    /// <summary>
    /// Shared coupon projection, with no where clause; callers append one that starts with a space.
    /// Uses counts only redemptions with status 'applied', so a cancelled redemption frees a use
    /// again. AllEstablishments is true when establishment_id is null.
    /// </summary>
    private const string CouponSelect = """
        select c.id as Id, c.code as Code, c.description as Description, c.kind as Kind, c.value as Value, c.min_amount as MinAmount,
               c.max_uses as MaxUses, (select count(*) from coupon_redemptions r where r.coupon_id = c.id and r.status = 'applied')::int as Uses,
               c.valid_from::timestamp as ValidFrom, c.valid_to::timestamp as ValidTo, (c.establishment_id is null) as AllEstablishments,
               c.is_active as IsActive, c.version as Version
        from coupons c
        """;

    public LoyaltyService(NpgsqlDataSource dataSource) => this.dataSource = dataSource;

    /// <summary>
    /// Each JSON key falls back on its own, so a settings object holding only "enabled" still gets
    /// earnPer 1000, pointValue 25 and minRedeem 20. If the establishment has no settings row at
    /// all, the result is a default-constructed LoyaltyRules.
    /// </summary>
    internal static async Task<LoyaltyRules> RulesAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid establishmentId) =>
        await db.QuerySingleOrDefaultAsync<LoyaltyRules>(new CommandDefinition(
            """
            select coalesce((settings -> 'loyalty' ->> 'enabled')::boolean, false) as Enabled,
                   coalesce((settings -> 'loyalty' ->> 'earnPer')::numeric, 1000) as EarnPer,
                   coalesce((settings -> 'loyalty' ->> 'pointValue')::numeric, 25) as PointValue,
                   coalesce((settings -> 'loyalty' ->> 'minRedeem')::int, 20) as MinRedeem
            from establishment_settings where establishment_id = @establishmentId
            """, new { establishmentId }, transaction: tx)) ?? new LoyaltyRules();

    // Solde = somme des mouvements du client.
    internal static Task<int> BalanceAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid tenantId, Guid customerId) =>
        db.ExecuteScalarAsync<int>(new CommandDefinition(
            "select coalesce(sum(points), 0)::int from loyalty_movements where customer_id = @customerId and tenant_id = @tenantId",
            new { customerId, tenantId }, transaction: tx));

    /// <summary>
    /// Writes one signed movement (positive earns, negative spends) without checking the balance. A
    /// caller that must not go negative checks first, as AdjustAsync does.
    /// </summary>
    internal static Task AddMovementAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid tenantId, Guid establishmentId,
        Guid customerId, int points, string kind, Guid? saleId, string? reason, Guid userId) =>
        db.ExecuteAsync(new CommandDefinition(
            """
            insert into loyalty_movements(id, tenant_id, establishment_id, customer_id, points, kind, sale_id, reason, created_by)
            values (@id, @tenantId, @establishmentId, @customerId, @points, @kind, @saleId, @reason, @userId)
            """, new { id = Guid.NewGuid(), tenantId, establishmentId, customerId, points, kind, saleId, reason, userId }, transaction: tx));

    // Annulation d'une vente : ses points sont rapatriés (mouvement miroir négatif) ET
    // toute utilisation autonome visant cette vente est annulée (le coupon redevient utilisable).
    internal static async Task ReverseSaleAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid saleId, Guid userId)
    {
        // Nets every movement of the sale per customer and inserts the opposite amount. Example: a
        // sale with +40 earned and -20 redeemed nets to 20, so one 'reverse' row of -20 is
        // inserted. The reverse row carries the same sale_id, so a second call finds a net of 0
        // and the having clause inserts nothing.
        await db.ExecuteAsync(new CommandDefinition(
            """
            insert into loyalty_movements(id, tenant_id, establishment_id, customer_id, points, kind, sale_id, reason, created_by)
            select gen_random_uuid(), tenant_id, establishment_id, customer_id, -sum(points)::int, 'reverse', sale_id, 'Vente annulée', @userId
            from loyalty_movements where sale_id = @saleId
            group by tenant_id, establishment_id, customer_id, sale_id having sum(points) <> 0
            """, new { saleId, userId }, transaction: tx));
        // Cancelling these rows lowers the Uses count computed in CouponSelect.
        await db.ExecuteAsync(new CommandDefinition(
            "update coupon_redemptions set status = 'cancelled' where sale_id = @saleId and status = 'applied'",
            new { saleId }, transaction: tx));
    }

    // Vérifie un code coupon sans l'utiliser : existe dans le tenant, actif, dans sa période,
    // sous son plafond d'utilisations (utilisations appliquées).
    internal static async Task<(LockedCoupon? Coupon, string? Error)> LockCouponAsync(NpgsqlConnection db, NpgsqlTransaction tx,
        Guid tenantId, Guid establishmentId, string code)
    {
        // The code is trimmed and uppercased in SQL, and SaveCouponAsync stores codes the same
        // way. Coupons with no establishment are found from every establishment of the tenant.
        // "for update of c" locks only the coupon row, so concurrent callers that lock the same
        // coupon wait until this transaction commits or rolls back.
        var c = await db.QuerySingleOrDefaultAsync<CouponDto>(new CommandDefinition(
            CouponSelect + """
             where c.tenant_id = @tenantId and c.code = upper(btrim(@code))
                   and (c.establishment_id is null or c.establishment_id = @establishmentId)
             for update of c
            """, new { tenantId, establishmentId, code }, transaction: tx));
        // A missing coupon and an inactive one get the same message.
        if (c == null || !c.IsActive) return (null, "Coupon inconnu ou désactivé.");
        // Validity is compared by the establishment's calendar day, as for promotions, and both
        // bounds are inclusive: a coupon with ValidTo on today's date is still accepted today.
        var today = await db.ExecuteScalarAsync<DateTime>(new CommandDefinition(
            "select (now() at time zone timezone)::date::timestamp from establishments where id = @establishmentId", new { establishmentId }, transaction: tx));
        // "today" comes from the establishment's own timezone column, not the server clock.
        if (c.ValidFrom.HasValue && c.ValidFrom.Value.Date > today) return (null, $"Le coupon {c.Code} n'est valable qu'à partir du {c.ValidFrom:dd/MM/yyyy}.");
        if (c.ValidTo.HasValue && c.ValidTo.Value.Date < today) return (null, $"Le coupon {c.Code} a expiré le {c.ValidTo:dd/MM/yyyy}.");
        // A null MaxUses means unlimited. With MaxUses 3, Uses 2 passes and Uses 3 is rejected.
        if (c.MaxUses.HasValue && c.Uses >= c.MaxUses.Value) return (null, $"Le coupon {c.Code} a déjà été utilisé {c.MaxUses} fois.");
        // MinAmount is only carried along here; the caller compares it with the amount, as
        // CheckCouponAsync does.
        return (new LockedCoupon(c.Id, c.Code, c.Kind, c.Value, c.MinAmount), null);
    }

    /// <summary>
    /// Percent discounts round to whole units, with halves rounded away from zero: 10% of 12345 is
    /// 1234.5, which gives 1235. SaveCouponAsync caps percent values at 100, so that discount
    /// cannot exceed the amount.
    /// </summary>
    internal static decimal CouponDiscount(LockedCoupon c, decimal amount) => c.Kind == "percent"
        ? Math.Round(amount * c.Value / 100, 0, MidpointRounding.AwayFromZero)
        : Math.Min(c.Value, amount);   // jamais plus que le montant

    /// <summary>
    /// Only checks the coupon; it writes nothing. The transaction is never committed, so disposing
    /// it rolls back and releases the coupon lock.
    /// </summary>
    public async Task<Outcome<CouponCheck>> CheckCouponAsync(CurrentUser user, string code, decimal amount)
    {
        if (string.IsNullOrWhiteSpace(code)) return Outcome<CouponCheck>.BadRequest("Saisissez un code.");
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        var (c, err) = await LockCouponAsync(db, tx, user.TenantId, user.EstablishmentId, code);
        if (err != null) return Outcome<CouponCheck>.BadRequest(err);
        // The minimum is compared with the amount before any discount.
        if (amount < c!.MinAmount) return Outcome<CouponCheck>.BadRequest($"Coupon {c.Code} : minimum d'achat {c.MinAmount:0.##} FCFA.");
        // LockedCoupon has no description, so it is read separately in the same transaction.
        var description = await db.ExecuteScalarAsync<string>("select description from coupons where id = @Id", new { c.Id }, transaction: tx);
        return Outcome<CouponCheck>.Ok(new CouponCheck(c.Code, c.Kind, c.Value, c.MinAmount, CouponDiscount(c, amount), description));
    }

    public async Task<List<CouponDto>> CouponsAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Active coupons are listed first, then by code.
        var rows = await db.QueryAsync<CouponDto>(CouponSelect +
            " where c.tenant_id = @TenantId and (c.establishment_id is null or c.establishment_id = @EstablishmentId) order by c.is_active desc, c.code",
            new { user.TenantId, user.EstablishmentId });
        return rows.ToList();
    }

    public async Task<Outcome<CouponDto>> SaveCouponAsync(CurrentUser user, Guid? id, CouponInput r)
    {
        // The code is normalized the same way LockCouponAsync matches it, so a coupon saved as "
        // abc-1 " is found by "ABC-1".
        var code = (r.Code ?? "").Trim().ToUpperInvariant();
        // The length is checked after trimming. char.IsLetterOrDigit also accepts non-ASCII
        // letters and digits.
        if (code.Length is < 3 or > 40 || !code.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_'))
            return Outcome<CouponDto>.BadRequest("Code : 3 à 40 caractères (lettres, chiffres, - et _).");
        if (r.Kind is not ("percent" or "amount")) return Outcome<CouponDto>.BadRequest("Type : percent ou amount.");
        // Values may have at most two decimals: 12.34 passes, while 12.345 is rejected because
        // rounding changes it.
        if (r.Value <= 0 || (r.Kind == "percent" && r.Value > 100) || decimal.Round(r.Value, 2) != r.Value)
            return Outcome<CouponDto>.BadRequest("Valeur de réduction invalide.");
        if (r.MinAmount < 0) return Outcome<CouponDto>.BadRequest("Minimum d'achat invalide.");
        // A null MaxUses passes this pattern and means unlimited uses.
        if (r.MaxUses is < 1) return Outcome<CouponDto>.BadRequest("Nombre d'utilisations : au moins 1.");
        if (r.ValidFrom != null && r.ValidTo != null && r.ValidFrom > r.ValidTo) return Outcome<CouponDto>.BadRequest("Dates incohérentes.");
        if (r.Description is { Length: > 150 }) return Outcome<CouponDto>.BadRequest("Description : 150 caractères maximum.");
        // A given id always means an update; an unknown id returns NotFound and is never created.
        var couponId = id ?? Guid.NewGuid();   // généré serveur
        var establishmentId = r.AllEstablishments ? (Guid?)null : user.EstablishmentId;
        string? description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim();
        // Dates are sent as invariant yyyy-MM-dd strings and cast to date in SQL, so any time part
        // is dropped.
        var p = new { couponId, user.TenantId, establishmentId, code, description, r.Kind, r.Value, r.MinAmount, r.MaxUses,
            validFrom = r.ValidFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            validTo = r.ValidTo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            r.IsActive, userId = user.UserId };

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        try
        {
            if (id == null)
                await db.ExecuteAsync(new CommandDefinition("""
                    insert into coupons(id, tenant_id, establishment_id, code, description, kind, value, min_amount, max_uses,
                                        valid_from, valid_to, is_active, created_by)
                    values (@couponId, @TenantId, @establishmentId, @code, @description, @Kind, @Value, @MinAmount, @MaxUses,
                            cast(@validFrom as date), cast(@validTo as date), @IsActive, @UserId)
                    """, p, transaction: tx));
            else
            {
                // The version is read under a row lock, and only for coupons this establishment
                // can see in the tenant. The update below therefore needs only the id in its
                // filter.
                var version = await db.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(
                    "select version from coupons where id = @couponId and tenant_id = @TenantId\n" +
                    "  and (establishment_id is null or establishment_id = @EstablishmentId) for update",
                    new { couponId, user.TenantId, user.EstablishmentId }, transaction: tx));
                if (version == null) return Outcome<CouponDto>.NotFound("Coupon introuvable.");
                // A null ExpectedVersion skips the optimistic check. Otherwise a stale version
                // gets a conflict, and each successful update bumps version by one.
                if (r.ExpectedVersion != null && r.ExpectedVersion != version)
                    return Outcome<CouponDto>.Conflict("Coupon modifié sur un autre poste : rechargez-le.");
                await db.ExecuteAsync(new CommandDefinition("""
                    update coupons set establishment_id = @establishmentId, code = @code, description = @description, kind = @Kind,
                      value = @Value, min_amount = @MinAmount, max_uses = @MaxUses, valid_from = cast(@validFrom as date),
                      valid_to = cast(@validTo as date), is_active = @IsActive, version = version + 1, updated_at = now()
                    where id = @couponId
                    """, p, transaction: tx));
            }
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Returning here leaves the transaction uncommitted, so disposing it rolls the write
            // back.
            return Outcome<CouponDto>.Conflict($"Le code {code} existe déjà.");
        }
        // The audit row shares the coupon's transaction, so both are committed together or neither
        // is.
        await AuditWriter.WriteAsync(db, tx, id == null ? "coupon.create" : "coupon.update", user.TenantId, user.EstablishmentId,
            user.UserId, "coupon", couponId, new { code, r.Kind, r.Value, r.MaxUses, r.IsActive });
        await tx.CommitAsync();
        // The coupon is read again after the commit, on a new connection, so the response carries
        // the computed Uses and the new Version.
        var dto = (await CouponsAsync(user)).First(c => c.Id == couponId);
        // The status code is 201 for a creation and 200 for an update.
        return Outcome<CouponDto>.Ok(dto, id == null ? 201 : 200);
    }

    public async Task<LoyaltyRules> GetRulesAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // A plain read with no transaction; the defaults work as in RulesAsync.
        return await RulesAsync(db, null, user.EstablishmentId);
    }

    public async Task<Outcome<LoyaltyRules>> SetRulesAsync(CurrentUser user, LoyaltyRulesInput r)
    {
        // A point may not be worth more than the amount needed to earn it. EarnPer 1000 with
        // PointValue 25 passes; PointValue 1500 with that EarnPer fails.
        if (r.EarnPer < 1 || r.PointValue <= 0 || r.MinRedeem < 1 || r.PointValue > r.EarnPer)
            return Outcome<LoyaltyRules>.BadRequest("Règles invalides : un point ne peut pas valoir plus que le montant qui le rapporte.");
        await using var db = await dataSource.OpenConnectionAsync();
        // Makes sure a settings row exists, so the following update always has a row to change.
        await db.ExecuteAsync("insert into establishment_settings(establishment_id) values (@EstablishmentId) on conflict do nothing",
            new { user.EstablishmentId });
        // jsonb_set replaces the whole loyalty object and creates it if it is missing. These
        // statements run without a transaction, so each one commits on its own.
        await db.ExecuteAsync("""
            update establishment_settings set settings = jsonb_set(settings, '{loyalty}', cast(@json as jsonb), true),
              version = version + 1, updated_at = now()
            where establishment_id = @EstablishmentId
            """, new { user.EstablishmentId,
                json = System.Text.Json.JsonSerializer.Serialize(new { enabled = r.Enabled, earnPer = r.EarnPer, pointValue = r.PointValue, minRedeem = r.MinRedeem }) });
        await AuditWriter.WriteAsync(db, null, "loyalty.rules", user.TenantId, user.EstablishmentId, user.UserId, "establishment", user.EstablishmentId, r);
        // Reads the rules back through RulesAsync, so the result has the same casts as every other
        // read.
        var rules = await RulesAsync(db, null, user.EstablishmentId);
        return Outcome<LoyaltyRules>.Ok(rules);
    }

    public async Task<Outcome<List<LoyaltyMovementDto>>> MovementsAsync(CurrentUser user, Guid customerId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Checking existence first gives NotFound for an unknown customer instead of an empty
        // list.
        if (!await db.ExecuteScalarAsync<bool>("select exists(select 1 from customers where id = @customerId and tenant_id = @TenantId)",
                new { customerId, user.TenantId })) return Outcome<List<LoyaltyMovementDto>>.NotFound("Client introuvable.");
        // Left joins keep movements that have no sale or no user. Only the newest 200 rows are
        // returned.
        var rows = await db.QueryAsync<LoyaltyMovementDto>("""
            select m.id as Id, m.points as Points, m.kind as Kind, m.reason as Reason, s.document_number as DocumentNumber,
                   m.created_at as CreatedAt, u.display_name as CreatedBy
            from loyalty_movements m left join sales s on s.id = m.sale_id left join users u on u.id = m.created_by
            where m.customer_id = @customerId and m.tenant_id = @TenantId
            order by m.created_at desc limit 200
            """, new { customerId, user.TenantId });
        return Outcome<List<LoyaltyMovementDto>>.Ok(rows.ToList());
    }

    // Ajustement manuel de caisse (± points, motif obligatoire, journalisé).
    public async Task<Outcome<int>> AdjustAsync(CurrentUser user, Guid customerId, LoyaltyAdjustRequest r)
    {
        // Zero is rejected, and so is any change larger than 100000 points either way.
        if (r.Points == 0 || Math.Abs(r.Points) > 100000) return Outcome<int>.BadRequest("Nombre de points invalide.");
        if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Length > 250) return Outcome<int>.BadRequest("Motif obligatoire.");
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // Locking the customer row makes two adjustments for the same customer run one after the
        // other, so both cannot read the same balance.
        if (await db.QuerySingleOrDefaultAsync<Guid?>(
                "select id from customers where id = @customerId and tenant_id = @TenantId for update",
                new { customerId, user.TenantId }, transaction: tx) is null)
            return Outcome<int>.NotFound("Client introuvable.");
        var balance = await BalanceAsync(db, tx, user.TenantId, customerId);
        // With a balance of 30, an adjustment of -50 would leave -20, so it is rejected.
        if (balance + r.Points < 0) return Outcome<int>.BadRequest($"Solde insuffisant ({balance} points).");
        await AddMovementAsync(db, tx, user.TenantId, user.EstablishmentId, customerId, r.Points, "adjust", null, r.Reason.Trim(), user.UserId);
        await AuditWriter.WriteAsync(db, tx, "loyalty.adjust", user.TenantId, user.EstablishmentId, user.UserId, "customer", customerId, r);
        await tx.CommitAsync();
        // The new balance is computed from the locked balance instead of being queried again.
        return Outcome<int>.Ok(balance + r.Points);
    }
}
