/*
 * Manages cash register sessions in PostgreSQL through Dapper: listing a user's registers with
 * their occupancy, opening a session, reading it, recording manual cash movements and closing it
 * with a drawer count. Each write method follows the same order. It validates input before
 * touching the database, then opens a connection and a transaction, and checks or locks the
 * session. It then writes its rows and records an outbox event and an audit entry through
 * WriteEventAsync. Finally it rebuilds the summary with SummaryAsync inside the same transaction
 * and commits. Any early return inside a transaction skips the commit, so disposing the
 * transaction discards its work.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Cash;

/// <summary>Session de caisse : un utilisateur ouvre une session sur une caisse de son point de vente,
/// y enregistre ses ventes et ses mouvements d'espèces, puis la clôture (comptage avec justification
/// d'écart). Comptes multi-utilisateurs : seul l'ouvreur ou un responsable (manager/admin) agit sur une
/// session, et occupe la caisse tant qu'il n'a pas clôturé.</summary>
public sealed class CashSessionService
{
    // Montants admis côté serveur : strictement positifs, plafonnés à un milliard, au centime près.
    // Le fonds de caisse initial et le montant compté acceptent toutefois 0 (comptage à vide).
    private const decimal MaxAmount = 1_000_000_000m;

    /// <summary>
    /// Each public method opens its own connection from this data source and disposes it before
    /// returning.
    /// </summary>
    private NpgsqlDataSource _dataSource;

    public CashSessionService(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

    /// <summary>Caisses disponibles au point de vente de l'utilisateur, avec leur occupation courante.</summary>
    public async Task<IReadOnlyList<CashRegisterDto>> ListRegistersAsync(CurrentUser user)
    {
        await using NpgsqlConnection db = await _dataSource.OpenConnectionAsync();
        // The left joins keep registers that have no open session, with OpenSessionId and
        // OpenedByName left null. Only active registers of the caller's establishment and tenant
        // are listed.
        var rows = await db.QueryAsync<RegisterRow>(
            """
            select r.id as Id, r.name as Name, s.id as OpenSessionId, u.display_name as OpenedByName
            from cash_registers r
            left join cash_sessions s on s.cash_register_id = r.id and s.status = 'open'
            left join users u on u.id = s.opened_by
            where r.establishment_id = @EstablishmentId and r.tenant_id = @TenantId and r.is_active
            order by r.name
            """,
            new { user.EstablishmentId, user.TenantId });
        return rows.Select(r => new CashRegisterDto(r.Id, r.Name, r.OpenSessionId, r.OpenedByName)).ToList();
    }

    /// <summary>Ouvre une session sur une caisse. Un utilisateur ne peut avoir qu'une session ouverte
    /// (partout) ; une caisse ne peut être occupée que par une session à la fois.</summary>
    public async Task<Outcome<CashSessionSummary>> OpenAsync(CurrentUser user, OpenSessionRequest r)
    {
        // Zero is accepted here as an empty opening float. The check runs before any connection is
        // opened.
        if (!IsValidAmount(r.OpeningFloat, allowZero: true))
            return Outcome<CashSessionSummary>.BadRequest("Fonds de caisse initial invalide.");
        await using NpgsqlConnection db = await _dataSource.OpenConnectionAsync();
        await using NpgsqlTransaction tx = await db.BeginTransactionAsync();

        // A register that is inactive or belongs to another establishment or tenant gives the same
        // NotFound as one that does not exist.
        var registerOk = await db.ExecuteScalarAsync<bool>(
            """
            select exists(select 1 from cash_registers
                          where id = @CashRegisterId and establishment_id = @EstablishmentId and tenant_id = @TenantId and is_active)
            """, new { r.CashRegisterId, user.EstablishmentId, user.TenantId }, tx);
        // Returning here leaves the transaction uncommitted; it is discarded when disposed.
        if (!registerOk) return Outcome<CashSessionSummary>.NotFound("Caisse introuvable.");

        // The id is generated here so the same value can key the event and the summary without
        // reading the row back.
        var sessionId = Guid.NewGuid();
        try
        {
            // There is no prior check for open sessions: two concurrent opens race to the
            // database's unique constraints, and the loser lands in the catch below.
            await db.ExecuteAsync(
                """
                insert into cash_sessions(id, tenant_id, establishment_id, cash_register_id, opened_by, opening_float)
                values (@sessionId, @TenantId, @EstablishmentId, @CashRegisterId, @UserId, @OpeningFloat)
                """, new { sessionId, user.TenantId, user.EstablishmentId, r.CashRegisterId, user.UserId, r.OpeningFloat }, tx);
        }
        catch (PostgresException pg) when (pg.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Only the constraint named here means the user already has an open session. Every
            // other unique violation is reported as the register being taken.
            var message = pg.ConstraintName == "ux_cash_sessions_user_open"
                ? "Vous avez déjà une session de caisse ouverte."
                : "Cette caisse est déjà ouverte par un autre utilisateur.";
            return Outcome<CashSessionSummary>.Conflict(message);
        }

        // The event is written after the insert so that WriteEventAsync's version subquery finds
        // the new session row.
        await WriteEventAsync(db, tx, user, "cash_session.opened", sessionId,
            new { cashRegisterId = r.CashRegisterId, openingFloat = r.OpeningFloat });
        // Reading through the same transaction sees the uncommitted insert. The session was
        // inserted with this establishment, which is why the result is dereferenced with "!".
        var summary = await SummaryAsync(db, tx, sessionId, user.EstablishmentId);
        await tx.CommitAsync();
        return Outcome<CashSessionSummary>.Ok(summary!, 201);
    }

    /// <summary>La session de caisse ouverte par l'utilisateur, ou null s'il n'en a pas.</summary>
    public async Task<CashSessionSummary?> CurrentAsync(CurrentUser user)
    {
        await using NpgsqlConnection db = await _dataSource.OpenConnectionAsync();
        // Dapper's QuerySingleOrDefault throws if several rows match, so this relies on the user
        // having at most one open session in the establishment.
        var sessionId = await db.QuerySingleOrDefaultAsync<Guid?>(
            """
            select id from cash_sessions
            where opened_by = @UserId and establishment_id = @EstablishmentId and status = 'open'
            """, new { user.UserId, user.EstablishmentId });
        // No transaction is passed, so SummaryAsync runs as plain reads on this connection.
        return sessionId is null ? null : await SummaryAsync(db, null, sessionId.Value, user.EstablishmentId);
    }

    /// <summary>Détail d'une session. Un caissier ne peut consulter que la sienne ; un responsable toutes.</summary>
    public async Task<Outcome<CashSessionSummary>> GetAsync(CurrentUser user, bool canSupervise, Guid sessionId)
    {
        await using NpgsqlConnection db = await _dataSource.OpenConnectionAsync();
        // SummaryAsync filters by establishment, so a session from another establishment yields
        // NotFound before ownership is even checked.
        var summary = await SummaryAsync(db, null, sessionId, user.EstablishmentId);
        if (summary is null) return Outcome<CashSessionSummary>.NotFound("Session de caisse introuvable.");
        // Cashiers get Forbidden only for sessions that exist in their establishment but were
        // opened by someone else.
        if (summary.OpenedBy != user.UserId && !canSupervise)
            return Outcome<CashSessionSummary>.Forbidden("Session d'un autre utilisateur.");
        return Outcome<CashSessionSummary>.Ok(summary);
    }

    /// <summary>Mouvement manuel d'espèces (entrée ou sortie) sur une session ouverte.</summary>
    public async Task<Outcome<CashSessionSummary>> AddMovementAsync(CurrentUser user, bool canSupervise, Guid sessionId, CashMovementRequest r)
    {
        // Clients may only send cash_in or cash_out. The other movement types counted in the
        // expected-cash figure are not accepted by this method.
        if (r.Type is not ("cash_in" or "cash_out"))
            return Outcome<CashSessionSummary>.BadRequest("Type de mouvement : cash_in (entrée) ou cash_out (sortie).");
        if (!IsValidAmount(r.Amount, allowZero: false))
            return Outcome<CashSessionSummary>.BadRequest("Montant invalide.");
        // Length is checked on the reason as sent. The inserted row stores it trimmed, while the
        // event payload carries it untrimmed.
        if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Length > 250)
            return Outcome<CashSessionSummary>.BadRequest("Motif obligatoire (250 caractères maximum).");

        await using NpgsqlConnection db = await _dataSource.OpenConnectionAsync();
        await using NpgsqlTransaction tx = await db.BeginTransactionAsync();

        // The row lock is taken before the expected-cash check so that concurrent withdrawals on
        // one session run one after the other. Example: with 10 000 in the drawer and two
        // concurrent cash_out requests of 8 000, the second waits for the first to commit, then
        // sees 2 000 and is refused.
        var locked = await LockOpenSessionAsync(db, tx, user, canSupervise, sessionId);
        if (locked is not null) return locked;

        if (r.Type == "cash_out")
        {
            var expected = await ExpectedCashAsync(db, tx, sessionId);
            // An amount equal to the expected cash is allowed and empties the drawer. The
            // invariant "0.##" format prints 2000.5 as "2000.5".
            if (r.Amount > expected)
                return Outcome<CashSessionSummary>.BadRequest(string.Create(CultureInfo.InvariantCulture,
                    $"Sortie supérieure aux espèces en caisse ({expected:0.##} FCFA)."));
        }

        await db.ExecuteAsync(
            """
            insert into cash_movements(id, cash_session_id, movement_type, amount, reason, created_by)
            values (@id, @sessionId, @Type, @Amount, @reason, @UserId)
            """, new { id = Guid.NewGuid(), sessionId, r.Type, r.Amount, reason = r.Reason.Trim(), user.UserId }, tx);
        await WriteEventAsync(db, tx, user, "cash_session.movement", sessionId,
            new { type = r.Type, amount = r.Amount, reason = r.Reason });
        var summary = await SummaryAsync(db, tx, sessionId, user.EstablishmentId);
        await tx.CommitAsync();
        return Outcome<CashSessionSummary>.Ok(summary!, 201);
    }

    /// <summary>Clôture une session : comptage du tiroir, calcul de l'espèce attendue et de l'écart.
    /// Tout écart non nul exige une justification (le serveur recalcule, le client n'envoie que le compté).</summary>
    public async Task<Outcome<CashSessionSummary>> CloseAsync(CurrentUser user, bool canSupervise, Guid sessionId, CloseSessionRequest r)
    {
        // A counted amount of zero is valid, for an empty drawer.
        if (!IsValidAmount(r.CountedCash, allowZero: true))
            return Outcome<CashSessionSummary>.BadRequest("Montant compté invalide.");
        // A null note passes this check, and the length limit applies before trimming.
        if (r.Note is { Length: > 1000 })
            return Outcome<CashSessionSummary>.BadRequest("Justification : 1000 caractères maximum.");

        await using NpgsqlConnection db = await _dataSource.OpenConnectionAsync();
        await using NpgsqlTransaction tx = await db.BeginTransactionAsync();

        // The lock also serializes closings: a second close waits for the first to commit, then
        // finds the status no longer open and gets Conflict.
        var locked = await LockOpenSessionAsync(db, tx, user, canSupervise, sessionId);
        if (locked is not null) return locked;

        var expectedCash = await ExpectedCashAsync(db, tx, sessionId);
        // The server computes the difference itself. Example: expected 52 500 and counted 52 000
        // give -500, so a note is required and the message reads "Écart de -500 FCFA". A
        // difference of exactly zero needs no note.
        var difference = r.CountedCash - expectedCash;
        if (difference != 0 && string.IsNullOrWhiteSpace(r.Note))
            return Outcome<CashSessionSummary>.BadRequest(string.Create(CultureInfo.InvariantCulture,
                $"Écart de {difference:+0.##;-0.##} FCFA : une justification est obligatoire."));

        // The expected cash is stored as it stood at closing. The version is bumped before
        // WriteEventAsync reads it back for the outbox row.
        await db.ExecuteAsync(
            """
            update cash_sessions set
              status = 'closed', closed_by = @UserId, closed_at = now(),
              expected_cash = @expected, counted_cash = @CountedCash, cash_difference = @difference,
              closing_note = @note, version = version + 1
            where id = @sessionId
            """,
            new { user.UserId, expected = expectedCash, r.CountedCash, difference, note = r.Note?.Trim(), sessionId }, tx);
        await WriteEventAsync(db, tx, user, "cash_session.closed", sessionId,
            new { expectedCash, countedCash = r.CountedCash, difference, note = r.Note });
        var summary = await SummaryAsync(db, tx, sessionId, user.EstablishmentId);
        await tx.CommitAsync();
        return Outcome<CashSessionSummary>.Ok(summary!);
    }

    /// <summary>Verrou d'une session en écriture ; erreur si introuvable, pas ouverte ou hors périmètre.</summary>
    private static async Task<Outcome<CashSessionSummary>?> LockOpenSessionAsync(
        NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, bool canSupervise, Guid sessionId)
    {
        // FOR UPDATE holds the session row until the caller's transaction ends. The checks run in
        // order: existence, then ownership, then status, so a non-owner cashier gets Forbidden
        // even on a closed session. A null result means the caller may proceed, which is why
        // callers return any non-null value as is.
        var row = await db.QuerySingleOrDefaultAsync<LockRow>(
            """
            select status as Status, opened_by as OpenedBy from cash_sessions
            where id = @sessionId and establishment_id = @EstablishmentId and tenant_id = @TenantId
            for update
            """, new { sessionId, user.EstablishmentId, user.TenantId }, tx);
        if (row is null) return Outcome<CashSessionSummary>.NotFound("Session de caisse introuvable.");
        if (row.OpenedBy != user.UserId && !canSupervise)
            return Outcome<CashSessionSummary>.Forbidden("Seul l'utilisateur de la session ou un responsable peut agir sur cette caisse.");
        if (row.Status != "open") return Outcome<CashSessionSummary>.Conflict("Session de caisse déjà clôturée.");
        return null;
    }

    /// <summary>Espèces théoriques en caisse : fonds de caisse + ventes en espèces + entrées
    /// – sorties – remboursements espèces.</summary>
    internal static Task<decimal> ExpectedCashAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid sessionId) =>
        db.ExecuteScalarAsync<decimal>(
            """
            select s.opening_float
                 + coalesce(sum(m.amount) filter (where m.movement_type in ('sale_cash','cash_in')), 0)
                 - coalesce(sum(m.amount) filter (where m.movement_type in ('cash_out','refund_cash')), 0)
            from cash_sessions s left join cash_movements m on m.cash_session_id = s.id
            where s.id = @sessionId
            group by s.opening_float
            """, new { sessionId }, tx);

    /// <summary>
    /// Builds the full session view with four reads: the session row, movement totals, sales totals
    /// and payment totals per method and status. It works with or without a transaction and returns
    /// null when the session is not in the given establishment. ExpectedCashAsync computes the same
    /// expected-cash formula in SQL, with the same movement types.
    /// </summary>
    public static async Task<CashSessionSummary?> SummaryAsync(NpgsqlConnection db, NpgsqlTransaction? tx, Guid sessionId, Guid establishmentId)
    {
        // The inner joins mean that a session whose register or opener row cannot be joined also
        // comes back as null.
        var s = await db.QuerySingleOrDefaultAsync<SessionRow>(
            """
            select s.id as Id, s.cash_register_id as CashRegisterId, r.name as CashRegisterName, s.status as Status,
                   s.opened_by as OpenedBy, u.display_name as OpenedByName, s.opened_at as OpenedAt, s.closed_at as ClosedAt,
                   s.opening_float as OpeningFloat, s.counted_cash as CountedCash, s.cash_difference as Difference,
                   s.closing_note as ClosingNote
            from cash_sessions s
            join cash_registers r on r.id = s.cash_register_id
            join users u on u.id = s.opened_by
            where s.id = @sessionId and s.establishment_id = @establishmentId
            """, new { sessionId, establishmentId }, tx);
        if (s is null) return null;

        // An aggregate without GROUP BY always yields exactly one row, and coalesce turns the sums
        // into 0 when there are no movements, so QuerySingle is safe here.
        var m = await db.QuerySingleAsync<MovementTotalsRow>(
            """
            select coalesce(sum(amount) filter (where movement_type = 'sale_cash'), 0)   as CashSales,
                   coalesce(sum(amount) filter (where movement_type = 'cash_in'), 0)     as CashIn,
                   coalesce(sum(amount) filter (where movement_type = 'cash_out'), 0)    as CashOut,
                   coalesce(sum(amount) filter (where movement_type = 'refund_cash'), 0) as CashRefunds
            from cash_movements where cash_session_id = @sessionId
            """, new { sessionId }, tx);

        // Only sales in the confirmed or partially_refunded status are counted. UnpaidTotal adds
        // up grand_total minus amount_paid across them.
        var salesTotals = await db.QuerySingleAsync<SalesTotalsRow>(
            """
            select count(*)::int as SalesCount, coalesce(sum(grand_total), 0) as SalesTotal,
                   coalesce(sum(grand_total - amount_paid), 0) as UnpaidTotal
            from sales where cash_session_id = @sessionId and status in ('confirmed', 'partially_refunded')
            """, new { sessionId }, tx);

        // Each group contains at least one payment, so sum(amount) is never null in these rows.
        var payments = (await db.QueryAsync<PaymentTotalRow>(
            """
            select method as Method, status as Status, count(*)::int as Count, sum(amount) as Amount
            from payments where cash_session_id = @sessionId
            group by method, status order by method, status
            """, new { sessionId }, tx))
            .Select(p => new PaymentTotal(p.Method, p.Status, p.Count, p.Amount)).ToList();

        // The expected cash is recomputed from live totals rather than read from the stored
        // column. Example: a float of 10 000, cash sales of 45 000, cash in of 5 000, cash out of
        // 7 500 and no refunds give 52 500.
        var expectedCash = s.OpeningFloat + m.CashSales + m.CashIn - m.CashOut - m.CashRefunds;
        return new CashSessionSummary(
            s.Id, s.CashRegisterId, s.CashRegisterName, s.Status, s.OpenedBy, s.OpenedByName, s.OpenedAt, s.ClosedAt,
            s.OpeningFloat, m.CashSales, m.CashIn, m.CashOut, m.CashRefunds, expectedCash,
            s.CountedCash, s.Difference, s.ClosingNote, salesTotals.SalesCount, salesTotals.SalesTotal,
            salesTotals.UnpaidTotal, payments);
    }

    /// <summary>Publie l'événement de session dans l'outbox et journalise l'action (même transaction).</summary>
    private static async Task WriteEventAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user,
        string eventType, Guid sessionId, object details)
    {
        // The aggregate version is read through a subquery at the moment of writing, so the event
        // carries the version after any update earlier in the transaction. The payload is the
        // details object serialized with default System.Text.Json options, so property names
        // follow the anonymous objects.
        await db.ExecuteAsync(
            """
            insert into sync_outbox(event_id, tenant_id, establishment_id, event_type,
                                    aggregate_type, aggregate_id, aggregate_version, payload)
            values (@eventId, @TenantId, @EstablishmentId, @eventType, 'cash_session', @sessionId,
                    (select version from cash_sessions where id = @sessionId), cast(@payload as jsonb))
            """, new { eventId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, eventType, sessionId,
                       payload = JsonSerializer.Serialize(details) }, tx);
        // The audit entry uses the same transaction, so it commits or is discarded together with
        // the session change and the outbox event.
        await AuditWriter.WriteAsync(db, tx, eventType, user.TenantId, user.EstablishmentId, user.UserId,
            "cash_session", sessionId, details);
    }

    /// <summary>
    /// Rejects negatives, amounts above MaxAmount and anything finer than a cent. Examples: 12.5 is
    /// valid; 12.345 rounds to 12.34, which differs, so it is invalid; 0 passes only when allowZero
    /// is true; 1 000 000 000 passes, but anything above it does not.
    /// </summary>
    private static bool IsValidAmount(decimal amount, bool allowZero) =>
        (allowZero ? amount >= 0m : amount > 0m) && amount <= MaxAmount && decimal.Round(amount, 2) == amount;

    /// <summary>
    /// Dapper fills these row classes by matching the SQL column aliases to property names.
    /// </summary>
    private sealed class RegisterRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public Guid? OpenSessionId { get; set; }
        public string? OpenedByName { get; set; }
    }
    private sealed class LockRow
    {
        public string Status { get; set; } = "";
        public Guid OpenedBy { get; set; }
    }
    /// <summary>
    /// CountedCash, Difference and ClosingNote are written only by CloseAsync in this class, which
    /// is why they are nullable.
    /// </summary>
    private sealed class SessionRow
    {
        public Guid Id { get; set; }
        public Guid CashRegisterId { get; set; }
        public string CashRegisterName { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid OpenedBy { get; set; }
        public string OpenedByName { get; set; } = "";
        public DateTime OpenedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public decimal OpeningFloat { get; set; }
        public decimal? CountedCash { get; set; }
        public decimal? Difference { get; set; }
        public string? ClosingNote { get; set; }
    }
    /// <summary>
    /// One row of sums by movement type, each coalesced to 0 by the query.
    /// </summary>
    private sealed class MovementTotalsRow
    {
        public decimal CashSales { get; set; }
        public decimal CashIn { get; set; }
        public decimal CashOut { get; set; }
        public decimal CashRefunds { get; set; }
    }
    /// <summary>
    /// Sales aggregates for the session, restricted to the statuses the query counts.
    /// </summary>
    private sealed class SalesTotalsRow
    {
        public int SalesCount { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal UnpaidTotal { get; set; }
    }
    /// <summary>
    /// One row per payment method and status pair, ordered by method, then status.
    /// </summary>
    private sealed class PaymentTotalRow
    {
        public string Method { get; set; } = "";
        public string Status { get; set; } = "";
        public int Count { get; set; }
        public decimal Amount { get; set; }
    }
}
