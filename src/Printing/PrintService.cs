/*
 * Builds print jobs and keeps the print queue of one establishment. EnqueuePreparationAsync and
 * PrintReceiptAsync turn an order or sale into a Ticket, serialize it to JSON and insert it with
 * InsertJob, which attaches the oldest active printer of the matching role, or none. Reads go
 * through LoadAsync, which filters on the caller's establishment and tenant, rebuilds the Ticket
 * and renders its text; a job with no printer reports its connection as browser. Browser stations
 * report results through ReportResultAsync, and RetryAsync puts failed jobs back in the queue.
 * EscPosAsync renders raw bytes and adds the stored logo for receipts.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Options;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Cash;
using Melvavel.LocalApi.Common;

namespace Melvavel.LocalApi.Printing;

/// <summary>
/// File d'impression : reçus de vente, bons de préparation par poste, imprimantes du commerce. Un travail
/// sans imprimante réseau part au navigateur (qui relit la file) ; les autres sont envoyés par PrintWorker.
/// </summary>
public sealed class PrintService(NpgsqlDataSource dataSource, IOptions<PrintingOptions> options)
{
    /// <summary>Une ligne à préparer et son poste (kitchen, bar ; none ne s'imprime pas).</summary>
    public sealed record PreparationLine(string Name, decimal Quantity, string Station);

    /// <summary>
    /// Web defaults give camelCase names, and the same options serialize tickets on insert and read
    /// them back in LoadAsync.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The left join keeps jobs without a printer, and for those the connection reads 'browser' and
    /// the paper width 80. LogoUrl is set only for a receipt whose establishment settings hold a
    /// logo path. The ticket comes last as text because LoadAsync splits the row on the Ticket
    /// column.
    /// </summary>
    private const string JobSelect = """
        select j.id as Id, j.document_type as DocumentType, j.source_id as SourceId, j.document_number as DocumentNumber,
               j.copy_number as CopyNumber, j.status as Status, coalesce(p.connection, 'browser') as Connection,
               coalesce(p.paper_width, 80) as PaperWidth, j.attempts as Attempts, j.last_error as LastError,
               j.printer_id as PrinterId, p.name as PrinterName, j.created_at as CreatedAt, j.printed_at as PrintedAt,
               case when j.document_type = 'receipt' and exists(select 1 from establishment_settings s
                      where s.establishment_id = j.establishment_id and s.settings->'logo'->>'path' is not null)
                    then '/api/v1/establishments/' || j.establishment_id || '/logo' end as LogoUrl,
               j.ticket::text as Ticket
        from print_jobs j left join printers p on p.id = j.printer_id
        """;

    private const string PrinterSelect = """
        select id as Id, name as Name, role as Role, connection as Connection, host as Host, port as Port,
               paper_width as PaperWidth, open_cash_drawer as OpenCashDrawer
        from printers
        """;

    private const string InsertJob = """
        insert into print_jobs(id, tenant_id, establishment_id, printer_id, document_type, source_type, source_id,
                               document_number, station, copy_number, ticket, created_by)
        values (@id, @tenantId, @establishmentId,
                (select id from printers where establishment_id = @establishmentId and role = @role and is_active order by created_at limit 1),
                @documentType, @sourceType, @sourceId, @documentNumber, @station, @copyNumber, cast(@ticket as jsonb), @userId)
        """;

    /// <summary>
    /// Bons de préparation, un par poste, dans la transaction de l'appelant (envoi de commande ou vente comptoir).
    /// Avec <paramref name="copy"/>, un nouvel envoi de la même source est numéroté à la suite des précédents.
    /// </summary>
    public static async Task EnqueuePreparationAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid tenantId, Guid establishmentId,
        Guid userId, Guid sourceId, string label, IReadOnlyList<PreparationLine> lines, bool copy, string route)
    {
        // Lines on station "none" are dropped and the rest are grouped by station; for example,
        // two kitchen lines and one bar line give two groups and so two jobs.
        var stations = lines.Where(l => l.Station != "none").GroupBy(l => l.Station).ToList();
        if (stations.Count == 0) return;
        // The date is formatted in the establishment's own time zone, and the author name is null
        // when the user id matches no row.
        var (date, by) = await db.QuerySingleAsync<(string, string?)>("""
            select to_char(now() at time zone e.timezone, 'DD/MM/YYYY HH24:MI'), (select display_name from users where id = @userId)
            from establishments e where e.id = @establishmentId
            """, new { establishmentId, userId }, tx);
        foreach (var station in stations)
        {
            // Without copy, the number is always 1. With copy, it counts earlier preparation jobs
            // of this source and station; for example, two earlier kitchen jobs give 3 and the
            // header "Envoi n° 3".
            var copyNumber = !copy ? 1 : 1 + await db.ExecuteScalarAsync<int>(
                "select count(*) from print_jobs where source_id = @sourceId and document_type = 'preparation' and station = @Key",
                new { sourceId, station.Key }, tx);
            // Known stations get French titles, and any other station key is printed as it is.
            var ticket = new Ticket
            {
                Kind = "preparation", Title = station.Key switch { "kitchen" => "Cuisine", "bar" => "Bar", _ => station.Key },
                Header = copyNumber > 1 ? [$"Envoi n° {copyNumber}"] : [], Number = label, Date = date, By = by,
                Lines = [.. station.Select(l => new TicketLine(l.Name, l.Quantity))],
            };
            // The station key doubles as the printer role, so kitchen lines look for a kitchen
            // printer and bar lines for a bar printer.
            await db.ExecuteAsync(InsertJob, new
            {
                id = Guid.NewGuid(), tenantId, establishmentId, role = station.Key, documentType = "preparation", sourceType = route,
                sourceId, documentNumber = label, station = station.Key, copyNumber, ticket = JsonSerializer.Serialize(ticket, Json), userId,
            }, tx);
        }
    }

    /// <summary>Reçu (ou duplicata) d'une vente, vers l'imprimante de caisse, sinon le navigateur en 80 mm.</summary>
    public async Task<Outcome<PrintJobDto>> PrintReceiptAsync(CurrentUser user, Guid saleId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // The sale read, the copy count and the insert share one transaction.
        await using var tx = await db.BeginTransactionAsync();
        // The query is scoped by establishment and tenant, so a sale of another establishment
        // reads as not found. The date is the completion time, else the creation time, in the
        // establishment's zone.
        var sale = await db.QuerySingleOrDefaultAsync<SaleRow>("""
            select e.name as Name, to_char(coalesce(s.completed_at, s.created_at) at time zone e.timezone, 'DD/MM/YYYY HH24:MI') as Date,
                   s.document_number as DocumentNumber, u.display_name as ServedBy, c.name as Customer,
                   s.subtotal as Subtotal, s.discount_total as DiscountTotal, s.discount_reason as DiscountReason,
                   s.coupon_amount as CouponAmount, s.loyalty_amount as LoyaltyAmount, s.tax_label as TaxLabel, s.tax_rate as TaxRate,
                   s.tax_included as TaxIncluded, s.grand_total as GrandTotal, s.currency_code as Currency,
                   st.settings->'receipt'->>'address' as Address, st.settings->'receipt'->>'phone' as Phone,
                   st.settings->'receipt'->>'footer' as Footer, st.settings->'receipt'->>'template' as Template
            from sales s join establishments e on e.id = s.establishment_id
            left join users u on u.id = s.created_by left join customers c on c.id = s.customer_id
            left join establishment_settings st on st.establishment_id = s.establishment_id
            where s.id = @saleId and s.establishment_id = @EstablishmentId and s.tenant_id = @TenantId
            """, new { saleId, user.EstablishmentId, user.TenantId }, tx);
        if (sale is null) return Outcome<PrintJobDto>.NotFound("Vente introuvable.");
        // Lines come sorted by product name. Detail shows a line discount rounded to two places,
        // else the promotion name, else null.
        var lines = await db.QueryAsync<TicketLine>("""
            select product_name as Name, quantity as Quantity, unit_price as UnitPrice, line_total as Total,
                   case when discount_amount > 0 then 'Remise -' || round(discount_amount, 2)
                        when promotion_name is not null then promotion_name end as Detail
            from sale_items where sale_id = @saleId order by product_name
            """, new { saleId }, tx);
        // Only confirmed and pending payments reach the receipt, in the order they were created.
        var payments = await db.QueryAsync<(string Method, decimal Amount, decimal? Change)>("""
            select method, amount, change_given from payments where sale_id = @saleId and status in ('confirmed','pending') order by created_at
            """, new { saleId }, tx);
        // Every earlier receipt job for this sale is counted, so the first print is copy 1 and any
        // later one is marked as Duplicate.
        var copyNumber = 1 + await db.ExecuteScalarAsync<int>(
            "select count(*) from print_jobs where source_id = @saleId and document_type = 'receipt'", new { saleId }, tx);

        // Coupon and loyalty get their own lines, so the generic discount is what remains. For
        // example, a DiscountTotal of 1500 with a coupon of 500 and loyalty of 200 leaves 800
        // shown as Remise.
        var otherDiscounts = sale.DiscountTotal - sale.CouponAmount - sale.LoyaltyAmount;
        var totals = new List<TicketAmount> { new("Sous-total", sale.Subtotal) };
        // Each reduction is added as a negative amount and only when it is above zero.
        if (otherDiscounts > 0) totals.Add(new(sale.DiscountReason is null ? "Remise" : $"Remise ({sale.DiscountReason})", -otherDiscounts));
        if (sale.CouponAmount > 0) totals.Add(new("Coupon", -sale.CouponAmount));
        if (sale.LoyaltyAmount > 0) totals.Add(new("Points fidélité", -sale.LoyaltyAmount));
        totals.Add(new($"TOTAL {sale.Currency.Trim()}", sale.GrandTotal));
        // The tax line appears only when the included tax is positive. The format drops trailing
        // zeros, so a rate of 18.00 prints as 18.
        if (sale.TaxIncluded > 0) totals.Add(new($"dont {sale.TaxLabel ?? "TVA"} {sale.TaxRate:0.##} % incluse", sale.TaxIncluded));
        // Method codes known to ClosingService.Methods get its label; an unknown code is printed
        // as it is.
        var paid = payments.Select(p => new TicketAmount(ClosingService.Methods.GetValueOrDefault(p.Method, p.Method), p.Amount)).ToList();
        // Change given is summed over all payments and added once, only when the sum is above
        // zero.
        if (payments.Sum(p => p.Change ?? 0) is > 0 and var change) paid.Add(new("Monnaie rendue", change));
        var ticket = new Ticket
        {
            Title = sale.Name, Number = sale.DocumentNumber, Date = sale.Date, By = sale.ServedBy,
            Customer = sale.Customer, Duplicate = copyNumber > 1, Lines = lines.ToList(), Totals = totals, Payments = paid,
            Footer = [.. new[] { sale.Footer, options.Value.LegalNotice }.OfType<string>().Where(s => s.Trim() != "")],
        };
        ticket.SetHead(sale.Address, sale.Phone, sale.Template);
        var id = Guid.NewGuid();
        await db.ExecuteAsync(InsertJob, new
        {
            id, tenantId = user.TenantId, establishmentId = user.EstablishmentId, role = "receipt", documentType = "receipt", sourceType = "sale",
            sourceId = saleId, documentNumber = sale.DocumentNumber, station = (string?)null, copyNumber, ticket = JsonSerializer.Serialize(ticket, Json), userId = user.UserId,
        }, tx);
        // After the commit, the job is read back through LoadAsync so the reply carries the same
        // rendered text as the list.
        await tx.CommitAsync();
        return Outcome<PrintJobDto>.Ok((await LoadAsync(db, user, " and j.id = @id", new { id })).Single(), 201);
    }

    /// <summary>Travaux du commerce, les plus récents d'abord, avec leur ticket et son texte.</summary>
    public async Task<IReadOnlyList<PrintJobDto>> ListAsync(CurrentUser user, string? status)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // The cast gives the null parameter a type, and a null status then matches every status.
        // Results stop at LoadAsync's 200 newest jobs.
        return await LoadAsync(db, user, " and (cast(@status as text) is null or j.status = @status)", new { status });
    }

    /// <summary>Résultat rendu par un poste qui imprime lui-même (navigateur).</summary>
    public async Task<Outcome<PrintJobDto>> ReportResultAsync(CurrentUser user, Guid id, PrintResultRequest r)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Success marks the job as printed with the current time. Failure marks it as failed, adds
        // one attempt and stores the error. The establishment filter makes another establishment's
        // job count as zero rows.
        var n = await db.ExecuteAsync(r.Success
            ? "update print_jobs set status = 'printed', printed_at = now() where id = @id and establishment_id = @EstablishmentId"
            : "update print_jobs set status = 'failed', attempts = attempts + 1, last_error = @Error where id = @id and establishment_id = @EstablishmentId",
            new { id, user.EstablishmentId, r.Error });
        if (n == 0) return Outcome<PrintJobDto>.NotFound("Travail d'impression introuvable.");
        return Outcome<PrintJobDto>.Ok((await LoadAsync(db, user, " and j.id = @id", new { id })).Single());
    }

    /// <summary>Le travail en octets ESC/POS (58 ou 80 mm), pour un pont d'impression brute.</summary>
    public async Task<Outcome<byte[]>> EscPosAsync(CurrentUser user, Guid id, int width, bool drawer, string mediaPath)
    {
        // The width is checked before any database work.
        if (width is not (58 or 80)) return Outcome<byte[]>.BadRequest("Largeur de papier : 58 ou 80 mm.");
        await using var db = await dataSource.OpenConnectionAsync();
        var job = (await LoadAsync(db, user, " and j.id = @id", new { id })).SingleOrDefault();
        // This covers both a job that is not found and one that has no ticket.
        if (job?.Ticket is null) return Outcome<byte[]>.NotFound("Travail d'impression introuvable.");
        // Only receipts get the logo bytes; preparation tickets print without one.
        return Outcome<byte[]>.Ok(job.Ticket.ToEscPos(width, drawer, job.DocumentType == "receipt" ? await LogoAsync(db, user.EstablishmentId) : null));
    }

    /// <summary>Un travail en échec repart en file, compteur de tentatives remis à zéro.</summary>
    public async Task<Outcome<PrintJobDto>> RetryAsync(CurrentUser user, Guid id)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var status = await db.QuerySingleOrDefaultAsync<string>(
            "select status from print_jobs where id = @id and establishment_id = @EstablishmentId", new { id, user.EstablishmentId });
        if (status is null) return Outcome<PrintJobDto>.NotFound("Travail d'impression introuvable.");
        if (status != "failed") return Outcome<PrintJobDto>.Conflict("Seul un travail en échec peut être relancé.");
        // The job goes back to pending, due now, with a fresh attempt count.
        await db.ExecuteAsync("update print_jobs set status = 'pending', attempts = 0, next_attempt_at = now() where id = @id", new { id });
        return Outcome<PrintJobDto>.Ok((await LoadAsync(db, user, " and j.id = @id", new { id })).Single());
    }

    public async Task<IReadOnlyList<PrinterDto>> ListPrintersAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Only active printers are listed, ordered by role and then by name.
        return (await db.QueryAsync<PrinterDto>(PrinterSelect + " where establishment_id = @EstablishmentId and is_active order by role, name",
            new { user.EstablishmentId })).ToList();
    }

    public async Task<Outcome<PrinterDto>> CreatePrinterAsync(CurrentUser user, CreatePrinterRequest r)
    {
        // Checks run in order and stop at the first failure; for a network printer, the port must
        // lie between 1 and 65535.
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 100) return Outcome<PrinterDto>.BadRequest("Nom d'imprimante obligatoire.");
        if (r.Role is not ("receipt" or "kitchen" or "bar")) return Outcome<PrinterDto>.BadRequest("Rôle : receipt, kitchen ou bar.");
        if (r.Connection is not ("browser" or "network")) return Outcome<PrinterDto>.BadRequest("Connexion : browser ou network.");
        if (r.Connection == "network" && (string.IsNullOrWhiteSpace(r.Host) || r.Port is not (> 0 and < 65536)))
            return Outcome<PrinterDto>.BadRequest("Imprimante réseau : adresse et port obligatoires.");
        if (r.PaperWidth is not (58 or 80)) return Outcome<PrinterDto>.BadRequest("Largeur de papier : 58 ou 80 mm.");
        var id = Guid.NewGuid();
        await using var db = await dataSource.OpenConnectionAsync();
        await db.ExecuteAsync("""
            insert into printers(id, tenant_id, establishment_id, name, role, connection, host, port, paper_width, open_cash_drawer)
            values (@id, @TenantId, @EstablishmentId, @name, @Role, @Connection, @host, @port, @PaperWidth, @OpenCashDrawer)
            """, new { id, user.TenantId, user.EstablishmentId, name = r.Name.Trim(), r.Role, r.Connection,
                host = r.Connection == "network" ? r.Host!.Trim() : null, port = r.Connection == "network" ? r.Port : null,
                r.PaperWidth, r.OpenCashDrawer });
        // The inserted row is read back through PrinterSelect for the 201 reply.
        return Outcome<PrinterDto>.Ok(await db.QuerySingleAsync<PrinterDto>(PrinterSelect + " where id = @id", new { id }), 201);
    }

    /// <summary>Retire une imprimante (désactivée : ses anciens travaux la citent encore).</summary>
    public async Task<bool> DeactivatePrinterAsync(CurrentUser user, Guid id)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // The is_active filter makes a second call, or a call for another establishment's printer,
        // return false.
        return await db.ExecuteAsync("update printers set is_active = false where id = @id and establishment_id = @EstablishmentId and is_active",
            new { id, user.EstablishmentId }) > 0;
    }

    /// <summary>
    /// Logo du reçu : la trame ESC/POS enregistrée avec le logo du commerce (settings.logo : raster en base64,
    /// rasterWidthBytes octets par ligne, rasterHeight lignes), en commande GS v 0. Sans trame, pas de logo.
    /// </summary>
    internal static async Task<byte[]?> LogoAsync(NpgsqlConnection db, Guid establishmentId)
    {
        var (raster, width, height) = await db.QuerySingleOrDefaultAsync<(string?, int?, int?)>("""
            select settings->'logo'->>'raster', (settings->'logo'->>'rasterWidthBytes')::int, (settings->'logo'->>'rasterHeight')::int
            from establishment_settings where establishment_id = @establishmentId
            """, new { establishmentId });
        // A missing settings row, raster, width or height gives null, so the receipt prints
        // without a logo.
        if (raster is null || width is not { } w || height is not { } h) return null;
        // Width and height follow the fixed prefix as two bytes each, low byte first, then the
        // raster bytes come last. For example, 48 bytes by 120 lines gives 48, 0, 120, 0.
        return [0x1D, 0x76, 0x30, 0, (byte)w, (byte)(w >> 8), (byte)h, (byte)(h >> 8), .. Convert.FromBase64String(raster)];
    }

    private static async Task<List<PrintJobDto>> LoadAsync(NpgsqlConnection db, CurrentUser user, string filter, object args)
    {
        // The caller's arguments are merged with the user's establishment and tenant, so every
        // filter string can rely on both parameters.
        var p = new DynamicParameters(args);
        p.AddDynamicParams(new { user.EstablishmentId, user.TenantId });
        // Each filter is appended after the scope condition and must start with " and". Rows come
        // newest first, at most 200. Dapper maps the columns before Ticket to the job and passes
        // the Ticket column to the lambda as a string.
        return (await db.QueryAsync<PrintJobDto, string, PrintJobDto>(JobSelect + " where j.establishment_id = @EstablishmentId and j.tenant_id = @TenantId"
            + filter + " order by j.created_at desc limit 200", (job, ticket) =>
            {
                job.Ticket = JsonSerializer.Deserialize<Ticket>(ticket, Json);
                // Text is rendered from the ticket with the column count for the job's paper
                // width; a null ticket leaves Text null.
                job.Text = job.Ticket?.ToText(Ticket.Columns(job.PaperWidth));
                return job;
            }, p, splitOn: "Ticket")).ToList();
    }

    /// <summary>
    /// The aliases in the sale query match these property names, which is how Dapper fills each
    /// one.
    /// </summary>
    private sealed class SaleRow
    {
        public string Name { get; set; } = "";
        public string Date { get; set; } = "";
        public string DocumentNumber { get; set; } = "";
        public string? ServedBy { get; set; }
        public string? Customer { get; set; }
        public decimal Subtotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public string? DiscountReason { get; set; }
        public decimal CouponAmount { get; set; }
        public decimal LoyaltyAmount { get; set; }
        public string? TaxLabel { get; set; }
        public decimal? TaxRate { get; set; }
        public decimal TaxIncluded { get; set; }
        public decimal GrandTotal { get; set; }
        public string Currency { get; set; } = "";
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string? Footer { get; set; }
        public string? Template { get; set; }
    }
}
