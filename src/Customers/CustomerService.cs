/*
 * Manages customer records and their credit accounts for one tenant and establishment, using
 * PostgreSQL through Dapper. Reads go through the shared Select query, which joins each customer
 * to totals over that establishment's sales and computes debt with DueExpr. Create and update
 * validate the input, check the "customer.credit" permission for credit limits, write an audit
 * entry in the same transaction, then reread the row through Select. CheckCreditAsync and
 * DebtAsync are called from inside a sale's transaction and lock the customer row first.
 * SettleAsync spreads one payment over the open sales, oldest first, and uses an idempotency key
 * so a repeated request returns the stored settlement.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Sales;

namespace Melvavel.LocalApi.Customers;

public sealed class CustomerService
{
    /// <summary>
    /// Each method opens its own connection from this data source, so calls share no connection or
    /// transaction.
    /// </summary>
    private readonly NpgsqlDataSource _ds;

    public CustomerService(NpgsqlDataSource dataSource)
    {
        _ds = dataSource;
    }

    /// Une vente non annulée, confirmée et impayée reste sur le compte.
    internal const string DueExpr = """
        (s.grand_total - coalesce((select sum(p.amount) from payments p
                                   where p.sale_id = s.id and p.status in ('pending','confirmed')), 0))
        """;

    /// <summary>
    /// Only sales in these two statuses count toward debt. GetAsync, DebtAsync and SettleOnceAsync
    /// repeat the same status list literally, so a change here has to be made there as well or the
    /// totals will disagree.
    /// </summary>
    private const string OpenSaleFilter = "s.status in ('confirmed','partially_refunded')";

    private static string Select(string @where) => $"""
        select c.id as Id, c.name as Name, c.phone as Phone, c.email as Email, c.notes as Notes,
               c.marketing_consent as MarketingConsent, c.consent_at as ConsentAt, c.credit_limit as CreditLimit,
               c.is_active as IsActive, c.version as Version,
               coalesce(st.debt, 0) as Debt, coalesce(st.cnt, 0)::int as SalesCount,
               coalesce(st.spent, 0) as TotalSpent, st.last_at as LastVisitAt,
               (select coalesce(sum(lm.points), 0) from loyalty_movements lm where lm.customer_id = c.id)::int as LoyaltyPoints
        from customers c
        left join lateral (
            select sum(case when {OpenSaleFilter} then {DueExpr} else 0 end) as debt,
                   count(*) filter (where s.status <> 'voided') as cnt,
                   sum(s.grand_total - s.refunded_total) filter (where s.status <> 'voided') as spent,
                   max(s.created_at) as last_at
            from sales s where s.customer_id = c.id and s.establishment_id = @EstablishmentId) st on true
        where c.tenant_id = @TenantId and {@where}
        """;

    public async Task<List<CustomerDto>> ListAsync(CurrentUser user, string? q, bool withDebtOnly)
    {
        // The trimmed, lowercased query is wrapped in % for a substring LIKE on name and email. A
        // blank q gives null, and a null @search turns off the whole search clause.
        var term = string.IsNullOrWhiteSpace(q) ? null : $"%{q.Trim().ToLowerInvariant()}%";
        // Only the digits of q are kept, so "77 12-34" becomes "%771234%". It matches stored
        // phones once their separators are also stripped by regexp_replace. For q "abc" the
        // pattern is "%%", which has length 2, so the length(@digits) > 2 guard skips the phone
        // test. One digit, as in "%7%", is enough to turn it on.
        var digits = string.IsNullOrWhiteSpace(q) ? null : $"%{new string(q.Where(char.IsDigit).ToArray())}%";

        await using var db = await _ds.OpenConnectionAsync();
        // Results are sorted with active customers first, then by lowercase name, and the list is
        // capped at 500 rows.
        var rows = await db.QueryAsync<CustomerDto>(
            Select("""
                (@search is null or lower(c.name) like @search or lower(coalesce(c.email,'')) like @search
                 or (length(@digits) > 2 and regexp_replace(coalesce(c.phone,''), '\D', '', 'g') like @digits))
                and (not @withDebtOnly or coalesce(st.debt, 0) > 0)
                """)
            + " order by c.is_active desc, lower(c.name) limit 500",
            new { user.TenantId, user.EstablishmentId, search = term, digits, withDebtOnly });
        // The debt filter runs in the query, before the limit of 500 rows.
        return rows.ToList();
    }

    public async Task<Outcome<CustomerDetail>> GetAsync(CurrentUser user, Guid id)
    {
        await using var db = await _ds.OpenConnectionAsync();
        var customer = await db.QuerySingleOrDefaultAsync<CustomerDto>(
            Select("c.id = @id"), new { user.TenantId, user.EstablishmentId, id });
        // The row is null when the id is unknown or belongs to another tenant. Both cases give the
        // same NotFound.
        if (customer is null) return Outcome<CustomerDetail>.NotFound("Client introuvable.");

        // Due repeats DueExpr inline and is zero outside the two open statuses. Because only the
        // 100 latest sales are listed, the sum of their Due can be lower than Customer.Debt for a
        // customer with more sales.
        const string saleSql = """
            select s.id as Id, s.document_number as DocumentNumber, s.created_at as CreatedAt, s.grand_total as Total,
                   case when s.status in ('confirmed','partially_refunded') then (s.grand_total - coalesce((select sum(p.amount) from payments p
                                       where p.sale_id = s.id and p.status in ('pending','confirmed')), 0)) else 0 end as Due,
                   s.status as Status, s.payment_status as PaymentStatus
            from sales s
            where s.customer_id = @id and s.establishment_id = @EstablishmentId and s.tenant_id = @TenantId
            order by s.created_at desc limit 100
            """;
        // The left join keeps settlements whose creator has no users row. CreatedBy is then null.
        const string settlementSql = """
            select cs.id as Id, cs.method as Method, cs.amount as Amount, cs.change_given as ChangeGiven,
                   cs.created_at as CreatedAt, u.display_name as CreatedBy
            from customer_settlements cs left join users u on u.id = cs.created_by
            where cs.customer_id = @id and cs.establishment_id = @EstablishmentId
            order by cs.created_at desc limit 100
            """;
        var sales = await db.QueryAsync<CustomerSaleDto>(saleSql,
            new { id, user.EstablishmentId, user.TenantId });
        var settlements = await db.QueryAsync<SettlementDto>(settlementSql, new { id, user.EstablishmentId });

        return Outcome<CustomerDetail>.Ok(new CustomerDetail
        {
            Customer = customer,
            Sales = sales.ToList(),
            Settlements = settlements.ToList()
        }, 200);
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when the input is valid. The checks run in
    /// order, so the caller sees only one error at a time.
    /// </summary>
    private static string? Validate(CustomerInput r)
    {
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Trim().Length > 150)
            return "Nom obligatoire (150 caractères maximum).";
        if (r.Phone is { Length: > 30 })
            return "Téléphone : 30 caractères maximum.";
        // Au moins 6 chiffres : fixe Ouest-africain compris, ce qui compte c'est la clé de recherche.
        if (!string.IsNullOrWhiteSpace(r.Phone) && r.Phone.Count(char.IsDigit) < 6)
            return "Numéro de téléphone invalide.";
        if (r.Email is { Length: > 150 } || (!string.IsNullOrWhiteSpace(r.Email) && !r.Email.Contains('@')))
            return "Adresse e-mail invalide.";
        if (r.Notes is { Length: > 500 })
            return "Notes : 500 caractères maximum.";
        // A null limit passes and means no credit. A limit must be zero or more with at most two
        // decimals. For example, 1500.50 passes, but 1500.505 rounds to 1500.50, differs from
        // itself, and is refused.
        if (r.CreditLimit is < 0 || (r.CreditLimit is { } cl && decimal.Round(cl, 2) != cl))
            return "Plafond de crédit invalide.";
        return null;
    }

    /// <summary>
    /// Blank strings become null, so optional columns store null rather than whitespace. Any other
    /// value is trimmed.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public async Task<Outcome<CustomerDto>> CreateAsync(CurrentUser user, IReadOnlyCollection<string> perms, CustomerInput r)
    {
        if (Validate(r) is { } bad) return Outcome<CustomerDto>.BadRequest(bad);
        // Any non-null limit, including 0, needs the "customer.credit" permission. Leaving the
        // limit null needs none.
        if (r.CreditLimit is not null && !perms.Contains("customer.credit"))
            return Outcome<CustomerDto>.Forbidden("Seul un responsable peut accorder un crédit client.");

        var id = Guid.NewGuid();
        await using var db = await _ds.OpenConnectionAsync();
        // The insert and the audit share this transaction, so the audit row exists only if the
        // customer row commits.
        await using var tx = await db.BeginTransactionAsync();

        const string sql = """
            insert into customers(id, tenant_id, name, phone, email, notes, marketing_consent, consent_at,
                                  credit_limit, is_active, created_by)
            values (@id, @TenantId, @name, @phone, @email, @notes, @MarketingConsent,
                    case when @MarketingConsent then now() end, @CreditLimit, @IsActive, @UserId)
            """;
        try
        {
            await db.ExecuteAsync(sql, new
            {
                id, user.TenantId, name = r.Name.Trim(), phone = Clean(r.Phone),
                email = Clean(r.Email), notes = Clean(r.Notes), r.MarketingConsent,
                r.CreditLimit, r.IsActive, user.UserId
            }, tx);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return Outcome<CustomerDto>.Conflict("Un client utilise déjà ce numéro de téléphone.");
        }

        await AuditWriter.WriteAsync(db, tx, "customer.create", user.TenantId, user.EstablishmentId,
            user.UserId, "customer", id, new { r.CreditLimit, r.MarketingConsent });
        await tx.CommitAsync();
        // The row is reread after commit so the response carries the computed Debt, counts and
        // LoyaltyPoints, not just the input.
        var created = await db.QuerySingleAsync<CustomerDto>(Select("c.id = @id"),
            new { user.TenantId, user.EstablishmentId, id });
        return Outcome<CustomerDto>.Ok(created, 201);
    }

    public async Task<Outcome<CustomerDto>> UpdateAsync(CurrentUser user, IReadOnlyCollection<string> perms,
        Guid id, CustomerInput r)
    {
        if (Validate(r) is { } bad) return Outcome<CustomerDto>.BadRequest(bad);
        // An update must carry the version the client loaded; this is the optimistic concurrency
        // check.
        if (r.ExpectedVersion is not { } expected)
            return Outcome<CustomerDto>.BadRequest("expectedVersion est obligatoire.");

        await using var db = await _ds.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // FOR UPDATE holds the row lock until commit. Two stations sending the same version can't
        // both pass the check, because the second waits and then sees the bumped version.
        var current = await db.QuerySingleOrDefaultAsync<CustomerRow>($"""
            select version as Version, credit_limit as CreditLimit, marketing_consent as MarketingConsent
            from customers where id = @id and tenant_id = @TenantId for update
            """, new { id, user.TenantId }, tx);
        if (current is null) return Outcome<CustomerDto>.NotFound("Client introuvable.");
        if (current.Version != expected)
            return Outcome<CustomerDto>.Conflict("Fiche modifiée sur un autre poste : rechargez-la.");
        // Permission is needed only when the limit changes, including null to a value or a value
        // to null. Resaving an unchanged limit works without it, since two nulls compare equal.
        if (current.CreditLimit != r.CreditLimit && !perms.Contains("customer.credit"))
            return Outcome<CustomerDto>.Forbidden("Seul un responsable peut modifier le plafond de crédit.");

        // consent_at is set to now() when consent is newly given, kept when consent continues, and
        // cleared when it is withdrawn. The version bump means the next update must send the new
        // value. Filtering on id alone is enough because the locked select already checked the
        // tenant.
        const string sql = """
            update customers set name = @name, phone = @phone, email = @email, notes = @notes,
              marketing_consent = @MarketingConsent,
              consent_at = case when @MarketingConsent and not marketing_consent then now()
                                when @MarketingConsent then consent_at end,
              credit_limit = @CreditLimit, is_active = @IsActive, version = version + 1, updated_at = now()
            where id = @id
            """;
        try
        {
            await db.ExecuteAsync(sql, new
            {
                id, name = r.Name.Trim(), phone = Clean(r.Phone), email = Clean(r.Email),
                notes = Clean(r.Notes), r.MarketingConsent, r.CreditLimit, r.IsActive
            }, tx);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return Outcome<CustomerDto>.Conflict("Un client utilise déjà ce numéro de téléphone.");
        }

        // The audit stores the old limit beside the new one, so limit changes can be traced.
        await AuditWriter.WriteAsync(db, tx, "customer.update", user.TenantId, user.EstablishmentId,
            user.UserId, "customer", id,
            new { oldCreditLimit = current.CreditLimit, r.CreditLimit, r.MarketingConsent, r.IsActive });
        await tx.CommitAsync();
        return Outcome<CustomerDto>.Ok(await db.QuerySingleAsync<CustomerDto>(Select("c.id = @id"),
            new { user.TenantId, user.EstablishmentId, id }), 200);
    }

    /// <summary>
    /// Holds the locked fields that the version and credit-limit checks compare against.
    /// </summary>
    private sealed class CustomerRow
    {
        public long Version { get; set; }
        public decimal? CreditLimit { get; set; }
        public bool MarketingConsent { get; set; }
    }

    // ---------------------------------------------------------------- Crédit

    /// Autorise (etablissement + plafond) ou refuse une vente ajoutant <paramref name="newDue"/> sur le
    /// compte du client. A appeler dans la transaction de la vente : verrouille la fiche du client.
    /// Invariant : debt + due <= creditLimit.
    internal static async Task<(string? CustomerName, string? Error)> CheckCreditAsync(
        NpgsqlConnection db, NpgsqlTransaction tx, Guid tenantId, Guid establishmentId, Guid customerId,
        decimal newDue)
    {
        // This lock is the same one SettleOnceAsync takes on the customer row. Credit checks and
        // settlements for one customer therefore run one at a time, and the debt read below can't
        // change under them.
        var customer = await db.QuerySingleOrDefaultAsync<CreditRow>("""
            select name as Name, credit_limit as CreditLimit, is_active as IsActive
            from customers where id = @customerId and tenant_id = @tenantId for update
            """, new { customerId, tenantId }, tx);
        if (customer is null) return (null, "Client introuvable.");
        // A deactivated customer is refused before newDue is looked at, even for a sale that is
        // fully paid.
        if (!customer.IsActive) return (null, $"Le client {customer.Name} est désactivé.");
        // A sale that adds nothing to the account passes without any limit check.
        if (newDue <= 0) return (customer.Name, null);
        if (customer.CreditLimit is not { } limit)
            return (null, $"Aucun crédit autorisé pour {customer.Name} : encaissez la totalité ou demandez un plafond à un responsable.");

        var debt = await DebtAsync(db, tx, establishmentId, customerId);
        // The comparison is strict. With limit 50000 and debt 42000, a newDue of 8000 reaches
        // exactly 50000 and passes, while 10000 gives 52000 and is refused.
        if (debt + newDue > limit)
        {
            // InvariantCulture with 0.## keeps the message free of local separators. For example,
            // 42000.5 prints as "42000.5" and 42000 as "42000".
            return (null, string.Create(CultureInfo.InvariantCulture,
                $"Plafond de crédit dépassé pour {customer.Name} : dette actuelle {debt:0.##} FCFA, plafond {customer.CreditLimit:0.##} FCFA, cette vente ajouterait {newDue:0.##} FCFA."));
        }
        return (customer.Name, null);
    }

    private sealed class CreditRow
    {
        public string Name { get; set; } = "";
        public decimal? CreditLimit { get; set; }
        public bool IsActive { get; set; }
    }

    /// Dette courante du client dans l'établissement. Pour un contrôle de plafond, appeler après
    /// avoir verrouillé la fiche du client.
    internal static Task<decimal> DebtAsync(NpgsqlConnection db, NpgsqlTransaction? tx,
        Guid establishmentId, Guid customerId) => db.ExecuteScalarAsync<decimal>($"""
        select coalesce(sum({DueExpr}), 0) from sales s
        where s.customer_id = @customerId and s.establishment_id = @establishmentId and s.status in ('confirmed','partially_refunded')
        """, new { customerId, establishmentId }, tx);

    /// Règle la dette du client, jamais à crédit. La clé d'idempotence est obligatoire : un rejeu
    /// renvoie le règlement déjà enregistré sans rejouer les encaissements.
    public async Task<Outcome<SettlementResult>> SettleAsync(CurrentUser user, Guid customerId,
        SettlementRequest r)
    {
        // The key is checked first because it is what makes replays and concurrent retries resolve
        // to one settlement.
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 140)
            return Outcome<SettlementResult>.BadRequest("IdempotencyKey obligatoire (140 caractères maximum).");
        // The credit method is refused before the general payment check, since paying a debt with
        // more credit would not reduce it.
        if (r.Method == "credit")
            return Outcome<SettlementResult>.BadRequest("Une dette ne se règle pas à crédit.");
        if (PaymentRecorder.Validate(new PaymentInput(r.Method, r.Amount, r.AmountTendered, r.ProviderReference)) is { } err)
            return Outcome<SettlementResult>.BadRequest(err);
        // A unique violation escaping SettleOnceAsync is read as another request with the same key
        // having committed first. The lookup uses a new connection without a transaction because
        // the failed one is aborted. If no settlement is found, the error has another cause and is
        // rethrown.
        try
        {
            return await SettleOnceAsync(user, customerId, r);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            await using var db = await _ds.OpenConnectionAsync();
            var replay = await FindSettlementAsync(db, null, user, customerId, r.IdempotencyKey);
            if (replay is null) throw;
            return Outcome<SettlementResult>.Ok(replay, 200);
        }
    }

    private async Task<Outcome<SettlementResult>> SettleOnceAsync(CurrentUser user, Guid customerId,
        SettlementRequest r)
    {
        await using var db = await _ds.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // Locking the customer first serializes this with CheckCreditAsync and with a second
        // settlement for the same customer. A concurrent retry waits here and then finds the first
        // request's row in the lookup below.
        var customerName = await db.QuerySingleOrDefaultAsync<string?>(
            "select name from customers where id = @customerId and tenant_id = @TenantId for update",
            new { customerId, user.TenantId }, tx);
        if (customerName is null) return Outcome<SettlementResult>.NotFound("Client introuvable.");

        // On a replay the transaction is committed only to release the lock; nothing has been
        // written, and the stored result comes back with Replay true.
        if (await FindSettlementAsync(db, tx, user, customerId, r.IdempotencyKey) is { } existing)
        {
            await tx.CommitAsync();
            return Outcome<SettlementResult>.Ok(existing, 200);
        }

        if (r.CashSessionId is { } sessionId)
        {
            if (await PaymentRecorder.EnsureOpenSessionAsync(db, tx, sessionId, user.EstablishmentId, user.UserId) is { } sessionErr)
                return Outcome<SettlementResult>.BadRequest(sessionErr);
        }
        // Cash needs a session. Other methods may pass one, and any session given must be open for
        // this establishment and user.
        if (r.Method == "cash" && r.CashSessionId is null)
            return Outcome<SettlementResult>.BadRequest("Un règlement en espèces exige une session de caisse ouverte.");

        // Ventes du client ouvertes dans cet établissement, les plus anciennes d'abord.
        var due = (await db.QueryAsync<DueRow>("""
            select s.id as SaleId, (s.grand_total - coalesce((select sum(p.amount) from payments p
                                       where p.sale_id = s.id and p.status in ('pending','confirmed')), 0)) as Due from sales s
            where s.customer_id = @customerId and s.establishment_id = @EstablishmentId and s.status in ('confirmed','partially_refunded')
            order by s.created_at, s.id
            for update of s
            """, new { customerId, user.EstablishmentId }, tx)).Where(d => d.Due > 0).ToList();
        // Sales whose due is zero or negative were dropped above, so debt is the sum of positive
        // remainders only. The selected sales stay locked, oldest first, until commit.
        var debt = due.Sum(d => d.Due);
        if (debt <= 0)
            return Outcome<SettlementResult>.BadRequest($"{customerName} n'a aucune dette dans cet établissement.");
        // Because the amount can't exceed the debt, the loop below always uses the whole amount.
        if (r.Amount > debt)
            return Outcome<SettlementResult>.BadRequest(string.Create(CultureInfo.InvariantCulture,
                $"Montant supérieur à la dette ({debt:0.##} FCFA)."));

        var settlementId = Guid.NewGuid();
        // Rendu = montant remis - montant réglé.
        var change = r.AmountTendered is { } t ? t - r.Amount : (decimal?)null;
        // The settlement row is inserted before the payments so each payment can be linked to it.
        // Change is tendered minus amount, so 10000 tendered for 7500 stores 2500, and it is null
        // when nothing was tendered.
        await db.ExecuteAsync("""
            insert into customer_settlements(id, tenant_id, establishment_id, customer_id, method, amount,
                                             amount_tendered, change_given, cash_session_id, idempotency_key, created_by)
            values (@settlementId, @TenantId, @EstablishmentId, @customerId, @Method, @Amount,
                    @AmountTendered, @change, @CashSessionId, @IdempotencyKey, @UserId)
            """, new
        {
            settlementId, user.TenantId, user.EstablishmentId, customerId, r.Method,
            r.Amount, r.AmountTendered, change, r.CashSessionId, r.IdempotencyKey, user.UserId
        }, tx);

        // The amount is applied oldest sale first. Example: 12000 against dues of 5000 and 10000
        // pays 5000, then 7000, leaving salesSettled at 2 and the second sale with 3000 still due.
        var settled = r.Amount;
        var salesSettled = 0;
        foreach (var d in due)
        {
            if (settled <= 0) break;
            var apply = Math.Min(settled, d.Due);
            // Each payment gets its own key, built from the settlement id and a running number
            // such as "#1" and "#2", so the keys stay distinct within one settlement.
            var (recorded, recordError) = await PaymentRecorder.RecordAsync(db, tx, user.TenantId, user.EstablishmentId,
                user.UserId, d.SaleId, r.CashSessionId,
                new PaymentInput(r.Method, apply, null, r.ProviderReference),
                $"settle:{settlementId:N}#{salesSettled + 1}");
            // Returning here leaves the transaction uncommitted. The settlement row and every
            // payment already recorded are rolled back together.
            if (recordError is not null)
                return Outcome<SettlementResult>.BadRequest(recordError);
            // This link is what FindSettlementAsync counts as SalesSettled.
            await db.ExecuteAsync("update payments set settlement_id = @settlementId where id = @PaymentId",
                new { settlementId, recorded.PaymentId }, tx);
            settled -= apply;
            salesSettled++;
        }

        // The outbox event commits or rolls back with the payments it describes. debtBefore
        // records the debt as it was before this settlement.
        await db.ExecuteAsync("""
            insert into sync_outbox(event_id, tenant_id, establishment_id, event_type, aggregate_type, aggregate_id, aggregate_version, payload)
            values (@eventId, @TenantId, @EstablishmentId, 'customer.settlement', 'customer_settlement', @settlementId, 1, cast(@payload as jsonb))
            """, new
        {
            eventId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, settlementId,
            payload = JsonSerializer.Serialize(new
            {
                customerId, method = r.Method, amount = r.Amount, salesSettled, debtBefore = debt
            })
        }, tx);
        await AuditWriter.WriteAsync(db, tx, "customer.settlement", user.TenantId,
            user.EstablishmentId, user.UserId, "customer", customerId,
            new { customerId, method = r.Method, amount = r.Amount, salesSettled, debtBefore = debt });

        // The reread happens inside the transaction so the reported debt already includes these
        // payments. The row was just inserted, so the result is not null.
        var result = await FindSettlementAsync(db, tx, user, customerId, r.IdempotencyKey);
        await tx.CommitAsync();
        // The replay lookup marks results as Replay true, and a fresh settlement flips it to false
        // with status 201.
        return Outcome<SettlementResult>.Ok(result! with { Replay = false }, 201);
    }

    /// <summary>
    /// One open sale and its positive remaining due, as read under lock.
    /// </summary>
    private sealed class DueRow
    {
        public Guid SaleId { get; set; }
        public decimal Due { get; set; }
    }

    private sealed class SettlementRow
    {
        public Guid Id { get; set; }
        public string Method { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal? ChangeGiven { get; set; }
        public int SalesSettled { get; set; }
    }

    /// <summary>
    /// Finds a settlement by customer, key, tenant and establishment. The debt it reports is
    /// computed now, not at the time of the settlement, so a later replay shows the current
    /// remaining debt. SalesSettled counts the payments linked to it.
    /// </summary>
    private static async Task<SettlementResult?> FindSettlementAsync(NpgsqlConnection db, NpgsqlTransaction? tx,
        CurrentUser user, Guid customerId, string key)
    {
        var row = await db.QuerySingleOrDefaultAsync<SettlementRow>("""
            select cs.id as Id, cs.method as Method, cs.amount as Amount, cs.change_given as ChangeGiven,
                   (select count(*) from payments p where p.settlement_id = cs.id)::int as SalesSettled
            from customer_settlements cs
            where cs.customer_id = @customerId and cs.idempotency_key = @key
              and cs.tenant_id = @TenantId and cs.establishment_id = @EstablishmentId
            """, new { customerId, key, user.TenantId, user.EstablishmentId }, tx);
        if (row is null) return null;
        var debt = await DebtAsync(db, tx, user.EstablishmentId, customerId);
        return new SettlementResult(row.Id, customerId, row.Method, row.Amount, row.ChangeGiven, debt,
            row.SalesSettled, true);
    }
}
