/*
 * Manages table reservations for one establishment in PostgreSQL through Dapper: listing a day,
 * finding upcoming bookings per table, creating and editing, cancelling or marking no-show, and
 * seating guests. Every read reuses the shared Select projection and appends its own filter.
 * Create and update both go through SaveAsync, which validates the input, then inside one
 * transaction locks the edited row, checks the table and customer, writes the row and an audit
 * entry, and commits. Status changes and seating use a conditional update that only touches rows
 * still 'booked'. Seating first opens an order through OrderService, then records that order on
 * the reservation.
 */
using System.Data.Common;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Orders;

public sealed class ReservationService(NpgsqlDataSource dataSource, OrderService orders)
{
    /// <summary>
    /// Column aliases match ReservationDto property names so Dapper can map rows. The left joins
    /// keep reservations that have no table or creator, leaving TableName, TableCapacity or
    /// CreatedBy null. Callers append a where clause, so the appended text must begin with
    /// whitespace.
    /// </summary>
    private const string Select = """
select r.id as Id, r.name as Name, r.phone as Phone, r.party_size as PartySize, r.starts_at as StartsAt,
       r.duration_minutes as DurationMinutes, r.table_id as TableId, t.name as TableName, t.capacity as TableCapacity,
       r.customer_id as CustomerId, r.status as Status, r.note as Note, r.order_id as OrderId, r.cancel_reason as CancelReason,
       u.display_name as CreatedBy, r.version as Version
from reservations r
left join dining_tables t on t.id = r.table_id
left join users u on u.id = r.created_by
""";

    /// <summary>
    /// Returns the establishment's reservations that start on one local calendar day, ordered by
    /// start time and then by name.
    /// </summary>
    public async Task<IReadOnlyList<ReservationDto>> DayAsync(CurrentUser user, string? date)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var tz = await db.ExecuteScalarAsync<string>("select timezone from establishments where id = @EstablishmentId", new { user.EstablishmentId });
        // Rewriting the date as yyyy-MM-dd hands Postgres unambiguous text for cast(@day as date),
        // whatever format DateOnly.TryParse accepted.
        var day = DateOnly.TryParse(date, out var parsed) ? parsed.ToString("yyyy-MM-dd") : null; // local date; null → today
        var rows = await db.QueryAsync<ReservationDto>(Select + """
 where r.establishment_id = @EstablishmentId and r.tenant_id = @TenantId
   and (r.starts_at at time zone @tz)::date = coalesce(cast(@day as date), (now() at time zone @tz)::date)
 order by r.starts_at, r.name
""", new { user.EstablishmentId, user.TenantId, tz, day });
        return rows.ToList();
    }

    // Réservations à venir par table.
    public static async Task<Dictionary<Guid, ReservationDto>> UpcomingByTableAsync(NpgsqlConnection db, Guid establishmentId, TimeSpan window)
    {
        // Selects booked reservations that have a table and started up to 30 minutes ago or start
        // within the window. For example, with a two-hour window at 18:00, the range runs from
        // 17:30 to 20:00.
        var rows = await db.QueryAsync<ReservationDto>(Select + """
 where r.establishment_id = @establishmentId and r.status = 'booked' and r.table_id is not null
   and r.starts_at between now() - interval '30 minutes' and now() + @window
 order by r.starts_at
""", new { establishmentId, window });
        // Rows arrive ordered by start and GroupBy keeps that order, so First is each table's
        // earliest match. The where clause guarantees that TableId is non-null.
        return rows.GroupBy(r => r.TableId!.Value).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// A null id makes SaveAsync insert a new row, while UpdateAsync passes an id so that row is
    /// edited.
    /// </summary>
    public async Task<Outcome<ReservationDto>> CreateAsync(CurrentUser user, ReservationInput r)
        => await SaveAsync(user, null, r);

    public async Task<Outcome<ReservationDto>> UpdateAsync(CurrentUser user, Guid id, ReservationInput r)
        => await SaveAsync(user, id, r);

    /// <summary>
    /// Any early return disposes the uncommitted transaction, which rolls it back and releases the
    /// row and advisory locks taken so far.
    /// </summary>
    private async Task<Outcome<ReservationDto>> SaveAsync(CurrentUser user, Guid? id, ReservationInput r)
    {
        // Length is measured after trimming, which matches the trimmed name that gets stored.
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Trim().Length > 150)
            return Outcome<ReservationDto>.BadRequest("Nom du client obligatoire (150 caractères maximum).");
        if ((r.Phone?.Length > 40) || (r.Note?.Length > 500)) return Outcome<ReservationDto>.BadRequest("Téléphone ou note trop long.");
        if (r.PartySize is < 1 or > 200) return Outcome<ReservationDto>.BadRequest("Nombre de personnes : 1 à 200.");
        if (r.DurationMinutes is < 15 or > 720) return Outcome<ReservationDto>.BadRequest("Durée : 15 minutes à 12 heures.");
        // Only new bookings are refused for a past slot, with a 30-minute grace period; edits may
        // keep an earlier start.
        if (id is null && r.StartsAt < DateTimeOffset.UtcNow.AddMinutes(-30)) return Outcome<ReservationDto>.BadRequest("Le créneau est déjà passé.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        if (id is not null)
        {
            // for update of r locks only the reservation row until commit, so a concurrent save or
            // status change on the same row waits instead of interleaving.
            var existing = await db.QuerySingleOrDefaultAsync<ReservationDto>(Select + " where r.id = @existingId and r.establishment_id = @EstablishmentId for update of r", new { existingId = id.Value, user.EstablishmentId }, tx);
            if (existing is null) return Outcome<ReservationDto>.NotFound("Réservation introuvable.");
            if (existing.Status != "booked") return Outcome<ReservationDto>.Conflict("Réservation déjà honorée ou annulée.");
            // Version is compared only when the client sent one; without it, the edit applies over
            // whatever is stored.
            if (r.ExpectedVersion is { } v && v != existing.Version) return Outcome<ReservationDto>.Conflict("Réservation modifiée sur un autre poste : rechargez.");
        }

        // Table : doit exister, être active, et avoir une capacité maximum au moins égale à la taille du groupe.
        if (r.TableId is { } tableId)
        {
            var problem = await CheckTableAsync(db, tx, user, tableId, id, r);
            if (problem is not null) return problem;
        }
        if (r.CustomerId is { } customerId)
        {
            // The customer is checked against the tenant, not the establishment.
            if (!await db.ExecuteScalarAsync<bool>("select exists(select 1 from customers where id = @customerId and tenant_id = @TenantId)", new { customerId, user.TenantId }, tx))
                return Outcome<ReservationDto>.BadRequest("Client inconnu.");
        }

        // On update, rid keeps the existing id so the update's where clause and the audit entry
        // both target the edited row.
        var rid = id ?? Guid.NewGuid();
        // The start is stored in UTC, and a blank phone or note becomes null through Clean.
        var p = new { rid, user.TenantId, user.EstablishmentId, r.TableId, r.CustomerId, name = r.Name.Trim(), phone = Clean(r.Phone), r.PartySize, startsAt = r.StartsAt.ToUniversalTime(), r.DurationMinutes, note = Clean(r.Note), user.UserId };
        // The update bumps version, so a client still holding the old value gets a conflict on its
        // next edit or status change.
        if (id is null)
            await db.ExecuteAsync("""
insert into reservations(id, tenant_id, establishment_id, table_id, customer_id, name, phone, party_size, starts_at,
                         duration_minutes, note, created_by)
values (@rid, @TenantId, @EstablishmentId, @TableId, @CustomerId, @name, @phone, @PartySize, @startsAt, @DurationMinutes, @note, @UserId)
""", p, tx);
        else
            await db.ExecuteAsync("""
update reservations set table_id = @TableId, customer_id = @CustomerId, name = @name, phone = @phone, party_size = @PartySize,
  starts_at = @startsAt, duration_minutes = @DurationMinutes, note = @note, updated_at = now(), version = version + 1
where id = @rid
""", p, tx);
        // The audit row is written in the same transaction, so it only persists if the reservation
        // change commits.
        await AuditWriter.WriteAsync(db, tx, id is null ? "reservation.create" : "reservation.update", user.TenantId, user.EstablishmentId, user.UserId, "reservation", rid, new { p.name, p.PartySize, p.startsAt, p.TableId });
        await tx.CommitAsync();
        // The row is read again after commit so the result includes the joined names and the new
        // version; 201 signals a creation and 200 an edit.
        return Outcome<ReservationDto>.Ok(await GetAsync(rid, user.EstablishmentId), id is null ? 201 : 200);
    }

    // The group must fit the table's capacity, and the slot must be free on that table.
    private static async Task<Outcome<ReservationDto>?> CheckTableAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, Guid tableId, Guid? selfId, ReservationInput r)
    {
        // Only active tables of the user's establishment qualify; an unknown or inactive table
        // gives a bad request rather than not found.
        var t = await db.QuerySingleOrDefaultAsync<TableRow>("select name as Name, capacity as Capacity from dining_tables where id = @tableId and establishment_id = @EstablishmentId and is_active", new { tableId, user.EstablishmentId }, tx);
        if (t is null) return Outcome<ReservationDto>.BadRequest("Table introuvable ou inactive.");
        if (r.PartySize > t.Capacity) return Outcome<ReservationDto>.BadRequest($"La table {t.Name} n'a que {t.Capacity} places pour {r.PartySize} personnes.");

        // This transaction-scoped advisory lock, keyed on the table id, serialises saves for the
        // same table until commit or rollback. Without it, two requests could both pass the
        // overlap check and then both write.
        await db.ExecuteAsync("select pg_advisory_xact_lock(hashtextextended(@k, 0))", new { k = "resa:" + tableId }, tx);
        // Intervals are half-open. An existing booking at 19:00 for 90 minutes against a new 20:00
        // slot of 60 minutes gives 19:00 < 21:00 and 20:30 > 20:00, so it clashes; a booking
        // ending exactly at 20:00 does not. On update, selfId excludes the row itself.
        var clash = await db.QuerySingleOrDefaultAsync<ReservationDto>(Select + """
 where r.table_id = @tableId and r.status = 'booked' and (@selfId::uuid is null or r.id <> @selfId)
   and r.starts_at < @end and r.starts_at + make_interval(mins => r.duration_minutes) > @start
 limit 1
""", new { tableId, selfId, start = r.StartsAt.ToUniversalTime(), end = r.StartsAt.ToUniversalTime().AddMinutes(r.DurationMinutes) }, tx);
        // Null tells SaveAsync the table is free and the save can go on.
        if (clash is null) return null;
        // The stored start has no offset, so it is marked as UTC; the time is shown in the
        // establishment's zone.
        var at = await db.ExecuteScalarAsync<string>("select to_char(@start at time zone timezone, 'HH24:MI') from establishments where id = @EstablishmentId",
            new { start = DateTime.SpecifyKind(clash.StartsAt, DateTimeKind.Utc), user.EstablishmentId }, tx);
        return Outcome<ReservationDto>.Conflict($"La table {t.Name} est déjà réservée par {clash.Name} à {at}.");
    }

    /// <summary>
    /// A single conditional update moves a booked reservation to cancelled or no_show, with no
    /// explicit transaction.
    /// </summary>
    public async Task<Outcome<ReservationDto>> SetStatusAsync(CurrentUser user, Guid id, ReservationStatusRequest r)
    {
        if (r.Status is not ("cancelled" or "no_show")) return Outcome<ReservationDto>.BadRequest("Statut : cancelled (annulée) ou no_show (non venu).");
        if (r.Reason?.Length > 250) return Outcome<ReservationDto>.BadRequest("Motif trop long.");

        await using var db = await dataSource.OpenConnectionAsync();
        var n = await db.ExecuteAsync("""
update reservations set status = @Status, cancel_reason = @reason, updated_at = now(), version = version + 1
where id = @id and establishment_id = @EstablishmentId and status = 'booked' and (@ExpectedVersion::bigint is null or version = @ExpectedVersion)
""", new { id, user.EstablishmentId, r.Status, reason = Clean(r.Reason), r.ExpectedVersion });
        // Zero rows covers three cases under one message: an unknown id, a status no longer
        // booked, or a version mismatch.
        if (n == 0) return Outcome<ReservationDto>.Conflict("Réservation introuvable, déjà honorée ou modifiée ailleurs.");
        // The action name is built from the status, giving reservation.cancelled or
        // reservation.no_show.
        await AuditWriter.WriteAsync(db, null, "reservation." + r.Status, user.TenantId, user.EstablishmentId, user.UserId, "reservation", id, new { r.Reason });
        return Outcome<ReservationDto>.Ok(await GetAsync(id, user.EstablishmentId));
    }

    // Clients arrived: open the order on the booked table and mark the reservation done.
    public async Task<Outcome<OrderDetail>> SeatAsync(CurrentUser user, Guid id, Guid? tableId)
    {
        // Status is checked here before the order is opened, and the final update repeats the
        // status = 'booked' guard.
        var reservation = await GetAsync(id, user.EstablishmentId);
        if (reservation is null) return Outcome<OrderDetail>.NotFound("Réservation introuvable.");
        if (reservation.Status != "booked") return Outcome<OrderDetail>.Conflict("Réservation déjà honorée ou annulée.");
        // A table given at seating takes precedence over the booked table and is saved on the
        // reservation.
        var table = tableId ?? reservation.TableId;
        if (table is null) return Outcome<OrderDetail>.BadRequest("Choisissez la table où installer les clients.");

        var note = $"Réservation : {reservation.Name}" + (reservation.Note is null ? "" : " — " + reservation.Note);
        // The note is cut to 500 characters. The second argument is built from the reservation id
        // in N format, so it is the same on every attempt for this reservation.
        var opened = await orders.OpenAsync(user, new OpenOrderRequest(table, "resa-" + id.ToString("N"), "dine_in", reservation.PartySize, note.Length > 500 ? note[..500] : note));
        var order = opened.Value;
        // When opening fails, the failed outcome is passed through and the reservation stays
        // booked.
        if (order is null) return opened;

        await using var db = await dataSource.OpenConnectionAsync();
        // Runs after the order exists, on a separate connection, and its status guard leaves alone
        // a row that another request has already moved.
        await db.ExecuteAsync("""
update reservations set status = 'arrived', order_id = @orderId, table_id = @table, updated_at = now(), version = version + 1
where id = @id and status = 'booked'
""", new { id, orderId = order.Id, table });
        await AuditWriter.WriteAsync(db, null, "reservation.arrived", user.TenantId, user.EstablishmentId, user.UserId, "reservation", id, new { orderId = order.Id });
        return opened;
    }

    /// <summary>
    /// Returns null when the id is unknown or belongs to another establishment.
    /// </summary>
    private async Task<ReservationDto?> GetAsync(Guid id, Guid establishmentId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return await db.QuerySingleOrDefaultAsync<ReservationDto>(Select + " where r.id = @id and r.establishment_id = @establishmentId", new { id, establishmentId });
    }

    /// <summary>
    /// Null or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Dapper fills Name and Capacity from the aliased columns of the table lookup in
    /// CheckTableAsync.
    /// </summary>
    private sealed class TableRow
    {
        public string Name { get; set; } = "";
        public int Capacity { get; set; }
    }
}
