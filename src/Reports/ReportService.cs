/*
 * Builds the back-office sales reports: a dashboard summary and a semicolon-separated CSV with one
 * row per ticket, both for an inclusive range of local dates. Each public method opens a
 * connection, reads the establishment's timezone, validates the requested dates with ParsePeriod,
 * then runs Dapper queries whose parameters come from Args. Day boundaries are sent as local
 * midnights and turned into instants by PostgreSQL with "at time zone @tz". Results are shaped
 * into ReportKpis, ReportPoint and PaymentBreakdown objects inside a SalesReport, or into UTF-8
 * bytes plus a file name.
 */
using System.Globalization;
using System.Text;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;

namespace Melvavel.LocalApi.Reports;

/// <summary>
/// Rapports de l'Espace bureau : dashboard dirigeant, ventes du jour et CSV comptable.
/// <para>
/// Toutes les bornes de dates sont calculées côté base dans le fuseau de l'établissement
/// (colonne timezone) : une vente faite à 23:50 locale ne bascule pas de
/// jour selon le fuseau de la machine. La période est inclusive des deux dates.
/// Les ventes passées en attente comptent comme encaissées ; les annulées sont exclues
/// du chiffre d'affaires et comptées à part.
/// </para>
/// </summary>
public sealed class ReportService(NpgsqlDataSource dataSource)
{
    /// <summary>
    /// Upper bound on the inclusive day count checked by ParsePeriod; 366 still lets a full leap
    /// year through.
    /// </summary>
    private const int MaxDays = 366;
    /// <summary>
    /// Shared WHERE fragment for queries that alias sales as s; it needs the EstablishmentId,
    /// TenantId, tz, start and end parameters that Args produces, and the end bound is exclusive.
    /// </summary>
    private const string InPeriod = """
        s.establishment_id = @EstablishmentId and s.tenant_id = @TenantId
        and s.created_at >= (@start at time zone @tz) and s.created_at < (@end at time zone @tz)
        """;

    /// <summary>
    /// On a bad period it returns ParsePeriod's status and message unchanged; otherwise its queries
    /// run one after another on the same connection and their results are assembled at the end.
    /// </summary>
    public async Task<Outcome<SalesReport>> SummaryAsync(CurrentUser user, string? from, string? to)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var tz = await TimezoneAsync(db, user);
        // The timezone is read first so that a missing date defaults to today on the
        // establishment's clock rather than the server's.
        Outcome<Period>? error = ParsePeriod(from, to, tz, out var p);
        if (error is not null) return Outcome<SalesReport>.Fail(error.StatusCode, error.Error);

        var args = Args(user, p);
        // Inclusive day count: a range from the 1st to the 7th gives 7 - 1 + 1 = 7.
        var days = p.To.DayNumber - p.From.DayNumber + 1;

        // One pass with filtered aggregates. Voided sales stay out of the counts and totals but
        // feed VoidedCount and VoidedTotal. CreditGranted takes confirmed and partially refunded
        // sales, less their pending and confirmed payments: a total of 10000 with 6000 paid adds
        // 4000.
        var kpis = await db.QuerySingleAsync<ReportKpis>($"""
            select count(*) filter (where s.status <> 'voided')::int as SalesCount,
                   coalesce(sum(s.grand_total) filter (where s.status <> 'voided'), 0) as Gross,
                   coalesce(sum(s.refunded_total) filter (where s.status <> 'voided'), 0) as Refunded,
                   count(*) filter (where s.status = 'voided')::int as VoidedCount,
                   coalesce(sum(s.grand_total) filter (where s.status = 'voided'), 0) as VoidedTotal,
                   coalesce(sum((s.grand_total - coalesce((select sum(p.amount) from payments p
                                       where p.sale_id = s.id and p.status in ('pending','confirmed')), 0))) filter (where s.status in ('confirmed','partially_refunded')), 0) as CreditGranted,
                   coalesce(sum(s.discount_total) filter (where s.status <> 'voided'), 0) as Discounts,
                   coalesce(sum(s.tax_included) filter (where s.status <> 'voided'), 0) as TaxIncluded
            from sales s where {InPeriod}
            """, args);
        // Net is derived here because Gross and Refunded only exist once the query has returned.
        kpis.Net = kpis.Gross - kpis.Refunded;
        // Savings are the list price minus the charged unit price, times quantity, on lines that
        // carry a list price: list 1200, unit 1000, quantity 3 gives 600.
        kpis.PromoSavings = await db.ExecuteScalarAsync<decimal>($"""
            select coalesce(sum((i.list_price - i.unit_price) * i.quantity), 0) from sale_items i join sales s on s.id = i.sale_id
            where {InPeriod} and s.status <> 'voided' and i.list_price is not null
            """, args);
        // Based on Gross before refunds and rounded to whole units, midpoints away from zero:
        // 10000 over 3 sales gives 3333. No sales gives 0 instead of a division by zero.
        kpis.AverageTicket = kpis.SalesCount == 0 ? 0 : decimal.Round(kpis.Gross / kpis.SalesCount, 0, MidpointRounding.AwayFromZero);
        // Quantities are net of refunded quantities, so a fully refunded line adds nothing.
        kpis.ItemsSold = await db.ExecuteScalarAsync<decimal>($"""
            select coalesce(sum(i.quantity - i.refunded_quantity), 0) from sale_items i join sales s on s.id = i.sale_id
            where {InPeriod} and s.status <> 'voided'
            """, args);
        // This figure ignores the period: it sums what is still due on every confirmed or
        // partially refunded sale with a customer in the establishment. That is why only
        // EstablishmentId is passed.
        kpis.OutstandingCredit = await db.ExecuteScalarAsync<decimal>("""
            select coalesce(sum((s.grand_total - coalesce((select sum(p.amount) from payments p
                               where p.sale_id = s.id and p.status in ('pending','confirmed')), 0))), 0) from sales s
            where s.establishment_id = @EstablishmentId and s.customer_id is not null
              and s.status in ('confirmed','partially_refunded')
            """, new { user.EstablishmentId });

        // Période précédente de même durée, pour situer le niveau d'activité.
        var previous = await db.QuerySingleAsync<ReportPoint>($"""
            select count(*)::int as Count, coalesce(sum(s.grand_total), 0) as Amount
            from sales s where {InPeriod} and s.status <> 'voided'
            """, Args(user, p, -days));
        // Args with -days shifts both bounds back by the period length, so a 7-day period is
        // compared with the 7 days just before it.
        kpis.PreviousSalesCount = previous.Count;
        kpis.PreviousGross = previous.Amount;

        // The date label is grouped in the local zone and formatted to match the C# "yyyy-MM-dd"
        // keys below. Days without sales do not come back from the query.
        var byDayRows = await db.QueryAsync<ReportPoint>($"""
            select to_char((s.created_at at time zone @tz)::date, 'YYYY-MM-DD') as Label,
                   count(*)::int as Count, sum(s.grand_total) as Amount
            from sales s where {InPeriod} and s.status <> 'voided'
            group by 1 order by 1
            """, args);
        // Labels are unique because the query groups by them, so ToDictionary cannot meet a
        // duplicate key.
        var byDay = byDayRows.ToDictionary(x => x.Label);
        // Fills the gaps so that ByDay has exactly one entry per day of the period. A day with no
        // sales gets zero Count and Amount.
        var allDays = Enumerable.Range(0, days)
            .Select(i => p.From.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Select(d => byDay.TryGetValue(d, out var v) ? v : new ReportPoint { Label = d })
            .ToList();

        // Labels are two-digit local hours from "00" to "23". Only hours with sales appear, and
        // they are not gap-filled.
        var byHour = (await db.QueryAsync<ReportPoint>($"""
            select lpad(extract(hour from s.created_at at time zone @tz)::int::text, 2, '0') as Label,
                   count(*)::int as Count, sum(s.grand_total) as Amount
            from sales s where {InPeriod} and s.status <> 'voided'
            group by 1 order by 1
            """, args)).ToList();

        // Quantité nette : une reprise du chiffre d'affaires reprend aussi la quantité.
        var topProducts = (await db.QueryAsync<ReportPoint>($"""
            select i.product_name as Label, count(distinct s.id)::int as Count,
                   sum(i.quantity - i.refunded_quantity) as Quantity,
                   round(sum(i.line_total * (i.quantity - i.refunded_quantity) / i.quantity), 2) as Amount
            from sale_items i join sales s on s.id = i.sale_id
            where {InPeriod} and s.status <> 'voided'
            group by i.product_name having sum(i.quantity - i.refunded_quantity) > 0
            order by Amount desc, Label limit 10
            """, args)).ToList();

        // As with the top products, the amount is prorated by the quantity kept: a line_total of
        // 3000 for 3 units with 1 refunded counts 3000 × 2 / 3 = 2000. Products with no category
        // are grouped under 'Sans catégorie'.
        var byCategory = (await db.QueryAsync<ReportPoint>($"""
            select coalesce(c.name, 'Sans catégorie') as Label, count(distinct s.id)::int as Count,
                   sum(i.quantity - i.refunded_quantity) as Quantity,
                   round(sum(i.line_total * (i.quantity - i.refunded_quantity) / i.quantity), 2) as Amount
            from sale_items i join sales s on s.id = i.sale_id
            join products pr on pr.id = i.product_id left join categories c on c.id = pr.category_id
            where {InPeriod} and s.status <> 'voided'
            group by 1 order by Amount desc
            """, args)).ToList();

        // The left join keeps sales whose creator has no user row. The label falls back from the
        // display name to the username, then to 'Inconnu'.
        var byCashier = (await db.QueryAsync<ReportPoint>($"""
            select coalesce(u.display_name, u.username, 'Inconnu') as Label, count(*)::int as Count, sum(s.grand_total) as Amount
            from sales s left join users u on u.id = s.created_by
            where {InPeriod} and s.status <> 'voided'
            group by 1 order by Amount desc
            """, args)).ToList();

        // Payments are filtered on their own created_at, not on their sale's date. A payment made
        // in the period for an older sale is counted, and only confirmed and pending payments are
        // kept.
        var payments = (await db.QueryAsync<PaymentBreakdown>($"""
            select p.method as Method, p.status as Status, count(*)::int as Count, sum(p.amount) as Amount
            from payments p
            where p.establishment_id = @EstablishmentId and p.tenant_id = @TenantId
              and p.created_at >= (@start at time zone @tz) and p.created_at < (@end at time zone @tz)
              and p.status in ('confirmed','pending')
            group by 1, 2 order by Amount desc
            """, args)).ToList();

        // GeneratedAt is in UTC, while From and To are local dates in the establishment's
        // timezone.
        return Outcome<SalesReport>.Ok(new SalesReport
        {
            From = p.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            To = p.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Timezone = tz,
            GeneratedAt = DateTime.UtcNow,
            Kpis = kpis,
            ByDay = allDays,
            ByHour = byHour,
            TopProducts = topProducts,
            ByCategory = byCategory,
            ByCashier = byCashier,
            Payments = payments,
        });
    }

    /// <summary>Export comptable des ventes, une ligne par ticket, séparateur point-virgule
    /// (convention des tableurs français). BOM UTF-8 pour une ouverture correcte d'Excel.</summary>
    public async Task<Outcome<(byte[] Content, string FileName)>> SalesCsvAsync(CurrentUser user, string? from, string? to)
    {
        // Same setup as SummaryAsync, so both reports resolve dates and timezone the same way.
        await using var db = await dataSource.OpenConnectionAsync();
        var tz = await TimezoneAsync(db, user);
        Outcome<Period>? error = ParsePeriod(from, to, tz, out var p);
        if (error is not null) return Outcome<(byte[] Content, string FileName)>.Fail(error.StatusCode, error.Error);

        // Unlike the dashboard, every status is exported, voided sales included, in chronological
        // order. Due is computed only for confirmed and partially refunded sales and is 0
        // otherwise. LocalTime is wall-clock time in the establishment's zone.
        var rows = await db.QueryAsync<CsvRow>("""
            select s.document_number as DocumentNumber, (s.created_at at time zone @tz) as LocalTime,
                   coalesce(u.display_name, u.username, '') as Cashier, coalesce(c.name, '') as Customer,
                   s.grand_total as Total, s.amount_paid as Paid, s.refunded_total as Refunded,
                   case when s.status in ('confirmed','partially_refunded') then (s.grand_total - coalesce((select sum(p.amount) from payments p
                                       where p.sale_id = s.id and p.status in ('pending','confirmed')), 0)) else 0 end as Due,
                   s.status as Status, s.payment_status as PaymentStatus
            from sales s left join users u on u.id = s.created_by left join customers c on c.id = s.customer_id
            where s.establishment_id = @EstablishmentId and s.tenant_id = @TenantId
            and s.created_at >= (@start at time zone @tz) and s.created_at < (@end at time zone @tz)
            order by s.created_at
            """, Args(user, p));

        // Unknown status codes are exported as-is through GetValueOrDefault.
        var statuses = new Dictionary<string, string> { ["confirmed"] = "Validée", ["voided"] = "Annulée", ["refunded"] = "Remboursée", ["partially_refunded"] = "Remboursée en partie" };
        var paymentStatuses = new Dictionary<string, string> { ["paid"] = "Payée", ["partial"] = "Partielle", ["unpaid"] = "Non payée" };
        var csv = new StringBuilder();
        // The column order here must match the order of the array built for each row.
        csv.AppendLine("Numéro;Date;Heure;Caissier;Client;Total;Encaissé;Remboursé;Reste dû;Statut;Paiement");
        foreach (var r in rows)
        {
            csv.AppendLine(string.Join(';', new[]
            {
                Cell(r.DocumentNumber ?? ""), r.LocalTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                r.LocalTime.ToString("HH:mm", CultureInfo.InvariantCulture), Cell(r.Cashier), Cell(r.Customer),
                Money(r.Total), Money(r.Paid), Money(r.Refunded), Money(r.Due),
                statuses.GetValueOrDefault(r.Status, r.Status), paymentStatuses.GetValueOrDefault(r.PaymentStatus, r.PaymentStatus),
            }));
        }

        // The UTF-8 preamble is prepended to the encoded text to give the BOM described above.
        var content = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        return Outcome<(byte[] Content, string FileName)>.Ok((content, $"ventes_{p.From:yyyy-MM-dd}_{p.To:yyyy-MM-dd}.csv"));
    }

    /// <summary>
    /// Prints up to two decimals with no trailing zeros and a comma as the decimal mark, with no
    /// thousands separator: 1234.5 gives "1234,5" and 10.00 gives "10".
    /// </summary>
    private static string Money(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>
    /// Applies the formula prefix first and the quoting second, so "-5" becomes "'-5" and "a;b"
    /// becomes "\"a;b\"".
    /// </summary>
    private static string Cell(string v)
    {
        if (v.Length > 0 && "=+-@".Contains(v[0])) v = "'" + v; // neutralise une formule de tableur
        // A cell is quoted only when it holds a separator, a quote or a line break, and inner
        // quotes are doubled.
        return v.IndexOfAny([';', '"', '\n', '\r']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Returns null on success with period filled in, or a BadRequest outcome. With no dates the
    /// range is today to today; with only from it is that single day; with only to it runs from
    /// today to that date, so an earlier date is rejected.
    /// </summary>
    private static Outcome<Period>? ParsePeriod(string? from, string? to, string timezone, out Period period)
    {
        // The out parameter must be assigned on every return path, including the error returns.
        period = new Period(default, default, timezone);
        var today = DateOnly.FromDateTime(TimeZoneNow(timezone));
        var f = today;
        var t = today;
        if (!string.IsNullOrWhiteSpace(from) && !DateOnly.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out f))
            return Outcome<Period>.BadRequest("Date de début invalide (format AAAA-MM-JJ).");
        if (!string.IsNullOrWhiteSpace(to) && !DateOnly.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            return Outcome<Period>.BadRequest("Date de fin invalide (format AAAA-MM-JJ).");
        if (string.IsNullOrWhiteSpace(to) && !string.IsNullOrWhiteSpace(from)) t = f; // borne sur une seule date
        if (t < f) return Outcome<Period>.BadRequest("La date de fin précède la date de début.");
        // Exactly 366 days passes; 367 is rejected.
        if (t.DayNumber - f.DayNumber + 1 > MaxDays) return Outcome<Period>.BadRequest($"Période limitée à {MaxDays} jours.");
        period = new Period(f, t, timezone);
        return null;
    }

    /// <summary>
    /// An unknown or invalid timezone id falls back to UTC instead of throwing.
    /// </summary>
    internal static DateTime TimeZoneNow(string timezone)
    {
        try { return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, timezone); }
        catch (TimeZoneNotFoundException) { return DateTime.UtcNow; }
        catch (InvalidTimeZoneException) { return DateTime.UtcNow; }
    }

    /// <summary>Décale la plage en jours entiers pour la période précédente de même durée.</summary>
    private static object Args(CurrentUser user, Period p, int shiftDays = 0) => new
    {
        user.EstablishmentId,
        user.TenantId,
        tz = p.Timezone,
        start = p.From.AddDays(shiftDays).ToDateTime(TimeOnly.MinValue),
        end = p.To.AddDays(shiftDays + 1).ToDateTime(TimeOnly.MinValue), // borne haute exclusive
    };

    /// <summary>
    /// When there is no establishment row or its timezone is null, the fixed "Africa/Abidjan" id is
    /// used.
    /// </summary>
    private async Task<string> TimezoneAsync(NpgsqlConnection db, CurrentUser user) =>
        await db.ExecuteScalarAsync<string?>("select timezone from establishments where id = @EstablishmentId", new { user.EstablishmentId }) ?? "Africa/Abidjan";

    private sealed record Period(DateOnly From, DateOnly To, string Timezone);

    /// <summary>
    /// Dapper fills these properties by matching the column aliases in the CSV query.
    /// </summary>
    private sealed class CsvRow
    {
        public string? DocumentNumber { get; set; }
        public DateTime LocalTime { get; set; }
        public decimal Total { get; set; }
        public decimal Paid { get; set; }
        public decimal Refunded { get; set; }
        public decimal Due { get; set; }
        public string Cashier { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Status { get; set; } = "";
        public string PaymentStatus { get; set; } = "";
    }
}

/// <summary>
/// Some fields come from query column aliases; Net, AverageTicket, PromoSavings, ItemsSold,
/// OutstandingCredit and the Previous fields are assigned afterwards in SummaryAsync.
/// </summary>
public sealed class ReportKpis
{
    public int SalesCount { get; set; }
    public decimal Gross { get; set; }
    public decimal Refunded { get; set; }
    public decimal Net { get; set; }
    public decimal AverageTicket { get; set; }
    public decimal ItemsSold { get; set; }
    public int VoidedCount { get; set; }
    public decimal VoidedTotal { get; set; }
    /// <summary>Part non encaissée des ventes confirmées : crédit client consenti.</summary>
    public decimal CreditGranted { get; set; }
    /// <summary>Encours client réel à ce jour (tous tickets confirmés).</summary>
    public decimal OutstandingCredit { get; set; }
    public decimal Discounts { get; set; }
    public decimal PromoSavings { get; set; }
    public decimal TaxIncluded { get; set; }
    public int PreviousSalesCount { get; set; }
    public decimal PreviousGross { get; set; }
}

/// <summary>
/// Shared by the day, hour, product, category and cashier series and by the previous-period totals.
/// Quantity is set only by the product and category queries.
/// </summary>
public sealed class ReportPoint
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
    public decimal Amount { get; set; }
    public decimal Quantity { get; set; }
}

/// <summary>
/// One row per payment method and status pair.
/// </summary>
public sealed class PaymentBreakdown
{
    public string Method { get; set; } = "";
    public string Status { get; set; } = "";
    public int Count { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// Serialized report; From and To are "yyyy-MM-dd" local dates.
/// </summary>
public sealed class SalesReport
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Timezone { get; set; } = "";
    public DateTime GeneratedAt { get; set; }
    public ReportKpis Kpis { get; set; } = new();
    public List<ReportPoint> ByDay { get; set; } = [];
    public List<ReportPoint> ByHour { get; set; } = [];
    public List<ReportPoint> TopProducts { get; set; } = [];
    public List<ReportPoint> ByCategory { get; set; } = [];
    public List<ReportPoint> ByCashier { get; set; } = [];
    public List<PaymentBreakdown> Payments { get; set; } = [];
}
