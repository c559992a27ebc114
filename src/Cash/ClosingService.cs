/*
 * Produces, lists, reprints and verifies Z closings for the current user's establishment.
 * ComputeAsync builds each closing from live sales, refunds, voids, payments and taxes between the
 * previous closing's end and a cut time. PreviewAsync shows that summary without saving anything.
 * CloseAsync recomputes it under a per-establishment lock, seals it with HashOf, and writes the
 * closing row, an outbox event and an audit entry in one transaction. GetAsync reprints a stored
 * snapshot, and VerifyAsync re-derives every stored hash in number order to detect gaps or edits.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Cash;

/// <summary>
/// The Z closing: a numbered snapshot of a day's sales, refunds, voids, payments and taxes, sealed in a
/// SHA-256 hash chain per establishment. Closing deletes nothing: activity after a closing flows into the
/// next one, and a missing or altered closing breaks the chain.
/// </summary>
public sealed class ClosingService
{
    /// <summary>
    /// Each public method opens its own connection from this data source; none keeps a connection
    /// between calls.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    public ClosingService(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    /// <summary>
    /// Shared projection for ListAsync, GetAsync and VerifyAsync, which append their own where and
    /// order clauses. The aliases match ClosingRow's property names for Dapper. The jsonb columns
    /// are cast to text so ToDto can deserialize them.
    /// </summary>
    private const string Select = """
        select id as Id, number as Number, period_start as PeriodStart, period_end as PeriodEnd, sales_count as SalesCount, gross as Gross,
               discounts as Discounts, tax_included as TaxIncluded, refunds_count as RefundsCount, refunds_total as RefundsTotal,
               voided_count as VoidedCount, voided_total as VoidedTotal, net as Net, cumulative_total as CumulativeTotal,
               payments::text as Payments, taxes::text as Taxes, first_document as FirstDocument, last_document as LastDocument,
               open_sessions as OpenSessions, previous_hash as PreviousHash, hash as Hash, closed_by_name as ClosedByName, created_at as CreatedAt
        from daily_closings
        """;

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads) are used both to write the payments
    /// and taxes JSON and to read it back in ToDto. Changing these options on one side only would
    /// break that round trip.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Printed labels for payment method codes. Render prints any code missing here as the raw
    /// code.
    /// </summary>
    internal static readonly Dictionary<string, string> Methods = new()
    {
        ["cash"] = "Espèces",
        ["mobile_money"] = "Mobile Money",
        ["card"] = "Carte",
        ["credit"] = "Crédit client",
        ["other"] = "Autre",
    };

    /// <summary>
    /// The summary of what a closing covers, computed the same way for the preview and the real closing —
    /// one function, so their numbers can never drift apart.
    /// </summary>
    private static async Task<ClosingDto> ComputeAsync(NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user, DateTime end)
    {
        // Reads the newest closing for this establishment. When it exists, its end, number,
        // running total and hash seed the new closing.
        var last = await db.QuerySingleOrDefaultAsync<LastRow>(new CommandDefinition("""
            select number as Number, period_end as PeriodEnd, cumulative_total as CumulativeTotal, hash as Hash
            from daily_closings where establishment_id = @EstablishmentId order by number desc limit 1
            """,
            new { EstablishmentId = user.EstablishmentId }, tx));
        // With no earlier closing, the window starts at the earliest of the establishment's
        // creation, its first sale and its first payment. Each coalesce falls back to the creation
        // time when that table has no rows.
        var start = last?.PeriodEnd ?? await db.ExecuteScalarAsync<DateTime>(new CommandDefinition("""
            select least(e.created_at, coalesce((select min(created_at) from sales where establishment_id = e.id), e.created_at),
                         coalesce((select min(created_at) from payments where establishment_id = e.id), e.created_at))
            from establishments e where e.id = @EstablishmentId
            """, new { EstablishmentId = user.EstablishmentId }, tx));

        // One parameter object feeds every window query. Every query uses the half-open range
        // created_at >= start and < end, so a row exactly at a cut belongs to the later closing.
        var args = new { EstablishmentId = user.EstablishmentId, user.TenantId, start, end };

        // count(*) is cast to int because PostgreSQL returns bigint. With no matching sales the
        // sums coalesce to 0, and min and max document_number are null.
        var t = await db.QuerySingleAsync<Totals>(new CommandDefinition("""
            select count(*)::int as SalesCount, coalesce(sum(grand_total), 0) as Gross, coalesce(sum(discount_total), 0) as Discounts,
                   coalesce(sum(tax_included), 0) as TaxIncluded, min(document_number) as FirstDocument, max(document_number) as LastDocument
            from sales
            where establishment_id = @EstablishmentId and tenant_id = @TenantId and created_at >= @start and created_at < @end
              and status <> 'voided'
            """, args, tx));
        // Refunds are scoped through the parent sale's establishment and tenant, and they are
        // placed by the refund's own time, not the sale's. The refunds a void writes (those without
        // an idempotency key) are left out: the void itself is counted below. So are those of a sale
        // made in this window and voided, which Gross leaves out.
        var refunds = await db.QuerySingleAsync<(int Count, decimal Total)>(new CommandDefinition("""
            select count(*)::int, coalesce(sum(r.amount), 0)
            from refunds r join sales s on s.id = r.sale_id
            where s.establishment_id = @EstablishmentId and s.tenant_id = @TenantId and r.created_at >= @start and r.created_at < @end
              and r.idempotency_key is not null and not (s.status = 'voided' and s.created_at >= @start)
            """, args, tx));
        // InThePast sums only the voided sales created before @start, the ones an earlier closing
        // counted as revenue, less their keyed refunds, subtracted when they were made. VoidedTotal
        // and VoidedCount cover every void in the window and are reported only, never subtracted.
        var voided = await db.QuerySingleAsync<(int Count, decimal Total, decimal InThePast)>(new CommandDefinition(
            """
            select count(*)::int, coalesce(sum(grand_total), 0), coalesce(sum(grand_total - (select coalesce(sum(amount), 0) from refunds
                     where sale_id = sales.id and idempotency_key is not null)) filter (where created_at < @start), 0)
            from sales
            where establishment_id = @EstablishmentId and tenant_id = @TenantId and status = 'voided' and voided_at >= @start and voided_at < @end
            """, args, tx));
        // Only confirmed payments count. Each is placed by its confirmation time, or by its
        // creation time when confirmed_at is null. Amounts are summed per method, largest first.
        var payments = (await db.QueryAsync<ClosingPayment>(new CommandDefinition("""
            select method as Method, count(*)::int as Count, sum(amount) as Amount
            from payments
            where establishment_id = @EstablishmentId and tenant_id = @TenantId and status = 'confirmed'
              and coalesce(confirmed_at, created_at) >= @start and coalesce(confirmed_at, created_at) < @end
            group by method order by sum(amount) desc
            """, args, tx))).ToList();
        // Groups taxed sales by label and rate. Base is the tax-inclusive total minus the tax, so
        // a sale of 11800 with 1800 tax adds 10000 to Base and 1800 to Tax. Untaxed sales
        // (tax_included = 0) are left out.
        var taxes = (await db.QueryAsync<ClosingTax>(new CommandDefinition("""
            select tax_label as Label, tax_rate as Rate, sum(grand_total - tax_included) as Base, sum(tax_included) as Tax
            from sales
            where establishment_id = @EstablishmentId and tenant_id = @TenantId and created_at >= @start and created_at < @end
              and status <> 'voided' and tax_included > 0
            group by tax_label, tax_rate order by tax_rate
            """, args, tx))).ToList();
        // Counts the cash sessions open at computation time, whatever the window. CloseAsync
        // refuses to close on this count unless forced.
        var open = await db.ExecuteScalarAsync<int>(new CommandDefinition(
            "select count(*)::int from cash_sessions where establishment_id = @EstablishmentId and status = 'open'", args, tx));

        // Example: Gross 100000, keyed refunds 5000, and one 20000 sale from an earlier window
        // voided now after a 3000 keyed refund (InThePast 17000). Net is 100000 - 5000 - 17000 =
        // 78000.
        var net = t.Gross - refunds.Total - voided.InThePast;
        // The number continues from the last closing, or starts at 1. CumulativeTotal adds this
        // net to the previous running total. PreviousHash is null for the first closing.
        return new ClosingDto
        {
            Number = (last?.Number ?? 0) + 1, PeriodStart = DateTime.SpecifyKind(start, DateTimeKind.Utc), PeriodEnd = end,
            SalesCount = t.SalesCount, Gross = t.Gross, Discounts = t.Discounts, TaxIncluded = t.TaxIncluded,
            RefundsCount = refunds.Count, RefundsTotal = refunds.Total, VoidedCount = voided.Count, VoidedTotal = voided.Total,
            Net = net, CumulativeTotal = (last?.CumulativeTotal ?? 0m) + net,
            Payments = payments, Taxes = taxes, FirstDocument = t.FirstDocument, LastDocument = t.LastDocument,
            OpenSessions = open, PreviousHash = last?.Hash,
        };
    }

    /// <summary>
    /// No transaction or lock is taken and the cut comes from the application clock, so the Z
    /// number and totals shown are a prediction. Hash stays null, which keeps the fingerprint off
    /// the printed preview.
    /// </summary>
    public async Task<ClosingDto> PreviewAsync(CurrentUser user)
    {
        await using var db = await _dataSource.OpenConnectionAsync();
        var preview = await ComputeAsync(db, null, user, DateTime.UtcNow);
        preview.Text = Render(preview, await HeaderAsync(db, null, user), preview: true);
        return preview;
    }

    /// <summary>Close the day. Computing the summary, allocating Z n° and previous hash, sealing the hash and writing the row happen under one transaction.</summary>
    public async Task<Outcome<ClosingDto>> CloseAsync(CurrentUser user, ClosingRequest r)
    {
        // If the method returns before CommitAsync, disposing the uncommitted transaction rolls it
        // back. That also releases the advisory lock.
        await using var db = await _dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // A transaction-scoped advisory lock keyed on "z:<establishment id>" serializes closings
        // per establishment until commit or rollback. Without it, two concurrent closings could
        // read the same last row and both take the same number and previous hash.
        await db.ExecuteAsync(
            "select pg_advisory_xact_lock(hashtextextended(@k, 0))", new { k = $"z:{user.EstablishmentId}" }, tx);

        // A sale committed while this transaction waits on the lock must not slip through or out of it:
        // the window cut and the stored period_end are both read here, under the lock, on the database's own
        // clock — so consecutive closings tile the timeline with no hole and no overlap.
        var end = await db.ExecuteScalarAsync<DateTime>("select now()", transaction: tx);
        // The cut is stamped as UTC so HashOf's ToUniversalTime leaves it unshifted, since an
        // unspecified kind would be treated as local time.
        var z = await ComputeAsync(db, tx, user, DateTime.SpecifyKind(end, DateTimeKind.Utc));
        // Nothing to close when the window has no sales, refunds, voids or confirmed payments.
        // Open sessions alone do not count as activity.
        if (z.SalesCount == 0 && z.RefundsCount == 0 && z.VoidedCount == 0 && z.Payments.Count == 0)
            return Outcome<ClosingDto>.BadRequest("Aucune opération depuis la dernière clôture : rien à clôturer.");
        // Open cash sessions block the closing with a conflict unless the request sets Force.
        if (z.OpenSessions > 0 && !r.Force)
            return Outcome<ClosingDto>.Conflict(
                $"{z.OpenSessions} caisse(s) encore ouverte(s) : clôturez-les d'abord, ou confirmez la clôture de la journée quand même.");

        // The id is generated here because the closing row, the outbox event and the audit entry
        // must all reference it.
        z.Id = Guid.NewGuid();
        // Prefers the user's stored display name, falling back to the name on the current user
        // when the query yields null.
        z.ClosedByName = await db.ExecuteScalarAsync<string?>("select display_name from users where id = @UserId",
            new { user.UserId }, tx) ?? user.Name;
        // Sealed only after Number and PreviousHash are set by ComputeAsync. Id, ClosedByName,
        // CreatedAt and OpenSessions are not part of the hash.
        z.Hash = HashOf(user.EstablishmentId, z);

        // Payments and taxes are stored as jsonb serialized with the shared Json options. ToDto
        // reads them back with the same options, and VerifyAsync rehashes from that stored form.
        await db.ExecuteAsync(new CommandDefinition(
            """
            insert into daily_closings(id, tenant_id, establishment_id, number, period_start, period_end, sales_count, gross, discounts,
              tax_included, refunds_count, refunds_total, voided_count, voided_total, net, cumulative_total, payments, taxes,
              first_document, last_document, open_sessions, previous_hash, hash, closed_by, closed_by_name)
            values (@Id, @TenantId, @EstablishmentId, @Number, @PeriodStart, @PeriodEnd, @SalesCount, @Gross, @Discounts,
              @TaxIncluded, @RefundsCount, @RefundsTotal, @VoidedCount, @VoidedTotal, @Net, @CumulativeTotal, cast(@payments as jsonb),
              cast(@taxes as jsonb), @FirstDocument, @LastDocument, @OpenSessions, @PreviousHash, @Hash, @UserId, @ClosedByName)
            """,
            new
            {
                z.Id, user.TenantId, user.EstablishmentId, z.Number, z.PeriodStart, z.PeriodEnd, z.SalesCount, z.Gross, z.Discounts,
                z.TaxIncluded, z.RefundsCount, z.RefundsTotal, z.VoidedCount, z.VoidedTotal, z.Net, z.CumulativeTotal,
                payments = JsonSerializer.Serialize(z.Payments, Json), taxes = JsonSerializer.Serialize(z.Taxes, Json),
                z.FirstDocument, z.LastDocument, z.OpenSessions, z.PreviousHash, z.Hash, user.UserId, z.ClosedByName,
            }, tx));

        // The outbox event is written in the same transaction as the closing row, so either both
        // are committed or neither is.
        await db.ExecuteAsync(new CommandDefinition(
            """
            insert into sync_outbox(event_id, tenant_id, establishment_id, event_type, aggregate_type, aggregate_id, aggregate_version, payload)
            values (@eventId, @TenantId, @EstablishmentId, 'closing.z', 'daily_closing', @Id, 1, cast(@payload as jsonb))
            """,
            new
            {
                eventId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, z.Id,
                payload = JsonSerializer.Serialize(new
                {
                    z.Number, z.PeriodStart, z.PeriodEnd, z.SalesCount, z.Gross, z.RefundsTotal, z.VoidedTotal,
                    z.Net, z.CumulativeTotal, z.Payments, z.Taxes, hash = z.Hash,
                }, Json),
            }, tx));

        // The forced flag is true whenever sessions were open. Past the check above, that can only
        // happen when the request set Force.
        await AuditWriter.WriteAsync(db, tx, "closing.z", user.TenantId, user.EstablishmentId, user.UserId,
            "daily_closing", z.Id, new { z.Number, z.Net, z.OpenSessions, forced = z.OpenSessions > 0 }, null);

        // CreatedAt here comes from the application clock rather than the database row. It is not
        // hashed.
        z.CreatedAt = DateTime.UtcNow;
        // Rendered before commit, so the header query runs inside the same transaction.
        z.Text = Render(z, await HeaderAsync(db, tx, user), preview: false);
        await tx.CommitAsync();
        return Outcome<ClosingDto>.Ok(z, 201);
    }

    /// <summary>
    /// Newest first, capped at limit (60 by default). Text is not rendered for listed closings.
    /// </summary>
    public async Task<List<ClosingDto>> ListAsync(CurrentUser user, int limit = 60)
    {
        await using var db = await _dataSource.OpenConnectionAsync();
        return (await db.QueryAsync<ClosingRow>(new CommandDefinition(
            Select + " where establishment_id = @EstablishmentId and tenant_id = @TenantId order by number desc limit @limit",
            new { EstablishmentId = user.EstablishmentId, user.TenantId, limit }))).Select(x => x.ToDto()).ToList();
    }

    /// <summary>A past closing, reprinted from its own snapshot — never recomputed, and flagged as a duplicate.</summary>
    public async Task<Outcome<ClosingDto>> GetAsync(CurrentUser user, Guid id)
    {
        // The lookup is scoped to the caller's establishment and tenant, so an id belonging to
        // another establishment returns not found.
        await using var db = await _dataSource.OpenConnectionAsync();
        var row = await db.QuerySingleOrDefaultAsync<ClosingRow>(new CommandDefinition(
            Select + " where id = @id and establishment_id = @EstablishmentId and tenant_id = @TenantId",
            new { id, EstablishmentId = user.EstablishmentId, user.TenantId }));
        if (row == null) return Outcome<ClosingDto>.NotFound("Clôture introuvable.");
        // Totals come from the stored row and are not recomputed, so the reprint matches what was
        // sealed even if later data changed.
        var z = row.ToDto();
        z.Text = Render(z, await HeaderAsync(db, null, user), preview: false, duplicate: true);
        return Outcome<ClosingDto>.Ok(z);
    }

    /// <summary>
    /// Walk the chain: every closing's number continues the sequence, its previous_hash is the hash before
    /// it, and recomputing its hash from the stored snapshot still matches. The first break wins.
    /// </summary>
    public async Task<ChainCheck> VerifyAsync(CurrentUser user)
    {
        await using var db = await _dataSource.OpenConnectionAsync();
        // Loads the whole chain in ascending number order. Every check below depends on that
        // order.
        var rows = (await db.QueryAsync<ClosingRow>(new CommandDefinition(
            Select + " where establishment_id = @EstablishmentId and tenant_id = @TenantId order by number",
            new { EstablishmentId = user.EstablishmentId, user.TenantId }))).Select(x => x.ToDto()).ToList();

        // The first closing must have a null previous hash, so the walk starts from null.
        string? previous = null;
        var expected = 1;
        foreach (var z in rows)
        {
            // Example: stored numbers 1, 2, 4. At the third row expected is 3, so the check fails
            // at Z 4 and reports Z 3 as missing.
            if (z.Number != expected)
                return new ChainCheck(false, rows.Count, z.Number, $"Z n° {expected} manquant : la suite des clôtures a été interrompue.");
            // ToDto trims both hashes, so surrounding whitespace in stored values does not cause a
            // mismatch here.
            if (z.PreviousHash != previous)
                return new ChainCheck(false, rows.Count, z.Number, $"Le Z n° {z.Number} ne correspond pas au Z précédent.");
            // Recomputes the hash from the stored snapshot, including its payments and taxes
            // deserialized from jsonb. Any edited sealed field changes the result.
            if (HashOf(user.EstablishmentId, z) != z.Hash)
                return new ChainCheck(false, rows.Count, z.Number, $"Le Z n° {z.Number} a été modifié après sa clôture.");
            previous = z.Hash;
            expected++;
        }
        // Every failure result reports the total row count and the failing number. Success carries
        // a null number.
        return new ChainCheck(true, rows.Count, null,
            rows.Count == 0 ? "Aucune clôture pour l'instant." : $"{rows.Count} clôture(s) vérifiée(s) : aucune modification.");
    }

    /// <summary>
    /// The sealed fields of a closing, in a fixed order and a fixed number format: identical data always
    /// produces the identical string, so the stored hash can be re-derived at any time.
    /// </summary>
    public static string HashOf(Guid establishmentId, ClosingDto z)
    {
        // Any change to these parts, their order or their formats changes every hash, and
        // VerifyAsync would then report every existing closing as modified. Timestamps use six
        // fractional digits, matching PostgreSQL's microsecond precision. Null document numbers
        // and a null previous hash become empty strings.
        var parts = new List<string>
        {
            "melvavel-z/1", establishmentId.ToString(), z.Number.ToString(CultureInfo.InvariantCulture),
            z.PeriodStart.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture),
            z.PeriodEnd.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture),
            z.SalesCount.ToString(CultureInfo.InvariantCulture), Amount(z.Gross), Amount(z.Discounts), Amount(z.TaxIncluded),
            z.RefundsCount.ToString(CultureInfo.InvariantCulture), Amount(z.RefundsTotal),
            z.VoidedCount.ToString(CultureInfo.InvariantCulture), Amount(z.VoidedTotal),
            Amount(z.Net), Amount(z.CumulativeTotal),
            z.FirstDocument ?? "", z.LastDocument ?? "", z.PreviousHash ?? "",
        };
        // Sorted so the hash never depends on the database's row order.
        parts.AddRange(z.Payments.OrderBy(p => p.Method, StringComparer.Ordinal)
            .Select(p => $"{p.Method}:{p.Count}:{Amount(p.Amount)}"));
        // Taxes are sorted by rate, with a null rate first, then by label. A null rate is
        // formatted as 0.00.
        parts.AddRange(z.Taxes.OrderBy(t => t.Rate).ThenBy(t => t.Label, StringComparer.Ordinal)
            .Select(t => $"{t.Label}:{t.Rate.GetValueOrDefault().ToString("0.00", CultureInfo.InvariantCulture)}:{Amount(t.Base)}:{Amount(t.Tax)}"));
        // Parts are joined with '|', hashed with SHA-256 over UTF-8 bytes, and returned as 64
        // lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', parts)))).ToLowerInvariant();
    }

    /// <summary>
    /// Fixes amounts to two decimals, so 1500, 1500.0 and 1500.000 all hash as "1500.00" whatever
    /// scale the database returns.
    /// </summary>
    private static string Amount(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The left join lets an establishment without a settings row still render, with Settings null.
    /// QuerySingleAsync throws if the establishment row is missing.
    /// </summary>
    private static async Task<HeaderRow> HeaderAsync(NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user) =>
        await db.QuerySingleAsync<HeaderRow>(new CommandDefinition("""
            select e.name as Name, e.timezone as Timezone, s.settings::text as Settings
            from establishments e left join establishment_settings s on s.establishment_id = e.id where e.id = @EstablishmentId
            """, new { EstablishmentId = user.EstablishmentId }, tx));

    /// <summary>The closing as 48-column receipt text; <paramref name="duplicate"/> stamps a reprint.</summary>
    private static string Render(ClosingDto z, HeaderRow h, bool preview, bool duplicate = false)
    {
        // Whole-unit amounts with spaces as thousands separators, e.g. 1234567 becomes "1 234
        // 567".
        static string Fcfa(decimal amount) => amount.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');
        static string Line(string left, string right)
        {
            // Fits label and value on one 48-column line. Example: "Ventes" (6) and "12" (2) leave
            // a gap of 40, so "12" is padded to 42 and the line is exactly 48 wide. If the gap is
            // under 1, the value moves to its own right-aligned line.
            var gap = 48 - left.Length - right.Length;
            return gap >= 1 ? left + right.PadLeft(48 - left.Length) : left + "\n" + right.PadLeft(48);
        }

        TimeZoneInfo tz;
        // An unknown or invalid time zone id falls back to UTC instead of failing the render.
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(h.Timezone); }
        catch (Exception) { tz = TimeZoneInfo.Utc; }
        string Local(DateTime x) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(x, DateTimeKind.Utc), tz)
            .ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        // Left padding only: a 20-character text gets 14 spaces. Texts of 48 characters or more
        // are printed unchanged.
        string Center(string text) => text.Length < 48 ? new string(' ', (48 - text.Length) / 2) + text : text;

        string Dash = new string('-', 48);
        var sb = new StringBuilder();
        string? address = null, phone = null;
        try
        {
            // Only receipt.address and receipt.phone are read, and only when they are JSON
            // strings. Malformed settings JSON is ignored and both stay null.
            using var doc = JsonDocument.Parse(h.Settings ?? "{}");
            if (doc.RootElement.TryGetProperty("receipt", out var receipt) && receipt.ValueKind == JsonValueKind.Object)
            {
                address = receipt.TryGetProperty("address", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                phone = receipt.TryGetProperty("phone", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            }
        }
        catch (JsonException) { }

        sb.AppendLine(new string('=', 48));
        sb.AppendLine(Center(h.Name.ToUpperInvariant()));
        if (!string.IsNullOrWhiteSpace(address)) sb.AppendLine(Center(address));
        if (!string.IsNullOrWhiteSpace(phone)) sb.AppendLine(Center("Tél. " + phone));
        sb.AppendLine(new string('=', 48));
        // D6 zero-pads the number, so Z 42 prints as "000042".
        sb.AppendLine(Center(preview ? "APERÇU - CLÔTURE NON ENREGISTRÉE" : $"CLÔTURE JOURNALIÈRE Z N° {z.Number:D6}"));
        if (duplicate) sb.AppendLine(Center("*** DUPLICATA ***"));
        sb.AppendLine(Line("Du", Local(z.PeriodStart)));
        sb.AppendLine(Line("Au", Local(z.PeriodEnd)));
        if (!preview) sb.AppendLine(Line("Clôturé par", z.ClosedByName ?? ""));
        sb.AppendLine(Dash);

        sb.AppendLine(Line("Ventes", z.SalesCount.ToString(CultureInfo.InvariantCulture)));
        // FirstDocument is null when no non-voided sale in the window has a document number.
        if (z.FirstDocument != null) sb.AppendLine(Line("Tickets", z.FirstDocument + " -> " + z.LastDocument));
        sb.AppendLine(Line("Chiffre d'affaires TTC", Fcfa(z.Gross)));
        if (z.Discounts > 0) sb.AppendLine(Line("  dont remises accordées", Fcfa(z.Discounts)));
        // Refunds print with a leading minus because Net already has them subtracted.
        sb.AppendLine(Line($"Remboursements ({z.RefundsCount})", "-" + Fcfa(z.RefundsTotal)));
        sb.AppendLine(Line("NET DE LA PÉRIODE", Fcfa(z.Net) + " FCFA"));
        sb.AppendLine(Line($"Ventes annulées ({z.VoidedCount})", Fcfa(z.VoidedTotal)));

        sb.AppendLine(Dash);
        sb.AppendLine("TAXES");
        if (z.Taxes.Count == 0) sb.AppendLine("  Aucune taxe appliquée");
        foreach (var t in z.Taxes)
        {
            sb.AppendLine(Line($"  {t.Label ?? "TVA"} {t.Rate.GetValueOrDefault().ToString("0.##", CultureInfo.InvariantCulture)} %  base", Fcfa(t.Base)));
            sb.AppendLine(Line("    montant de la taxe", Fcfa(t.Tax)));
        }

        sb.AppendLine(Dash);
        sb.AppendLine("ENCAISSEMENTS");
        if (z.Payments.Count == 0) sb.AppendLine("  Aucun encaissement");
        foreach (var p in z.Payments)
            sb.AppendLine(Line($"  {(Methods.TryGetValue(p.Method, out var label) ? label : p.Method)} ({p.Count})", Fcfa(p.Amount)));
        // This total sums the payment rows and is independent of Net, so the two can differ.
        sb.AppendLine(Line("  Total encaissé", Fcfa(z.Payments.Sum(p => p.Amount))));

        sb.AppendLine(Dash);
        sb.AppendLine(Line("GRAND TOTAL CUMULÉ", Fcfa(z.CumulativeTotal) + " FCFA"));

        if (z.OpenSessions > 0) sb.AppendLine($"! {z.OpenSessions} caisse(s) ouverte(s) à la clôture");
        // Only the first 16 hex characters of the hash are printed, as a short fingerprint.
        // Previews have no hash and skip this block.
        if (!preview && z.Hash != null)
        {
            sb.AppendLine(Dash);
            sb.AppendLine("Empreinte : " + z.Hash[..16] + "…");
        }
        sb.AppendLine(new string('=', 48));
        return sb.ToString();
    }

    /// <summary>
    /// Holds the latest closing's fields that seed the next one's window start, number, running
    /// total and previous hash.
    /// </summary>
    private sealed class LastRow { public int Number { get; set; } public DateTime PeriodEnd { get; set; } public decimal CumulativeTotal { get; set; } public string Hash { get; set; } = ""; }
    /// <summary>
    /// One-row aggregate of the non-voided sales in the window.
    /// </summary>
    private sealed class Totals { public int SalesCount { get; set; } public decimal Gross { get; set; } public decimal Discounts { get; set; } public decimal TaxIncluded { get; set; } public string? FirstDocument { get; set; } public string? LastDocument { get; set; } }

    /// <summary>
    /// Raw shape of a daily_closings row as projected by Select. Payments and Taxes hold jsonb
    /// text, and an empty array is the default.
    /// </summary>
    private sealed class ClosingRow
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public int SalesCount { get; set; }
        public decimal Gross { get; set; }
        public decimal Discounts { get; set; }
        public decimal TaxIncluded { get; set; }
        public int RefundsCount { get; set; }
        public decimal RefundsTotal { get; set; }
        public int VoidedCount { get; set; }
        public decimal VoidedTotal { get; set; }
        public decimal Net { get; set; }
        public decimal CumulativeTotal { get; set; }
        public string Payments { get; set; } = "[]";
        public string Taxes { get; set; } = "[]";
        public string? FirstDocument { get; set; }
        public string? LastDocument { get; set; }
        public int OpenSessions { get; set; }
        public string? PreviousHash { get; set; }
        public string Hash { get; set; } = "";
        public string? ClosedByName { get; set; } = "";
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Marks the timestamps as UTC so HashOf formats them without a local-time shift. Null JSON
        /// deserializes to empty lists.
        /// </summary>
        public ClosingDto ToDto() => new()
        {
            Id = Id, Number = Number, PeriodStart = DateTime.SpecifyKind(PeriodStart, DateTimeKind.Utc),
            PeriodEnd = DateTime.SpecifyKind(PeriodEnd, DateTimeKind.Utc), SalesCount = SalesCount, Gross = Gross,
            Discounts = Discounts, TaxIncluded = TaxIncluded, RefundsCount = RefundsCount, RefundsTotal = RefundsTotal,
            VoidedCount = VoidedCount, VoidedTotal = VoidedTotal, Net = Net, CumulativeTotal = CumulativeTotal,
            Payments = JsonSerializer.Deserialize<List<ClosingPayment>>(Payments, Json) ?? new(),
            Taxes = JsonSerializer.Deserialize<List<ClosingTax>>(Taxes, Json) ?? new(),
            FirstDocument = FirstDocument, LastDocument = LastDocument, OpenSessions = OpenSessions,
            PreviousHash = PreviousHash?.Trim(), Hash = Hash.Trim(), ClosedByName = ClosedByName,
            CreatedAt = DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc),
        };
    }

    /// <summary>
    /// Establishment name, time zone id and raw settings JSON used for the receipt header.
    /// </summary>
    private sealed class HeaderRow { public string Name { get; set; } = ""; public string Timezone { get; set; } = "Africa/Abidjan"; public string? Settings { get; set; } }
}
