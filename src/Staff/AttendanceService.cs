/*
 * Records staff clock-ins and clock-outs from an establishment's tablet, and lets managers add,
 * correct, list and report attendance, using SQL on a PostgreSQL connection that each method opens
 * from the shared data source and disposes itself. Clocking takes two calls in order:
 * ChallengeAsync issues a two-minute, single-use capture challenge bound to the employee and the
 * device session, then ClockAsync checks username, PIN, badge match and a PNG photo, consumes that
 * challenge and opens or closes the person's open attendance row. In ClockAsync that row change,
 * the photo and the audit entry share one transaction. Wrong PINs raise a per-user counter that
 * locks the account using the AuthOptions limits. Manual additions and corrections mark rows as
 * corrected and are audited, and reports group shifts by local calendar day in the establishment's
 * time zone.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Extensions.Options;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Reports;

namespace Melvavel.LocalApi.Staff;

public sealed class AttendanceService
{
    /// <summary>
    /// Source of pooled connections; every public method opens its own connection and disposes it
    /// in a finally block, so no connection is shared between calls.
    /// </summary>
    private readonly NpgsqlDataSource db;
    /// <summary>
    /// Lockout limits are read through Value at the moment a wrong PIN is recorded, not copied at
    /// construction.
    /// </summary>
    private readonly IOptions<AuthOptions> options;

    private const string Select = @"select a.id as Id, a.user_id as UserId, u.display_name as DisplayName,
       (select r.name from user_roles ur join roles r on r.id = ur.role_id where ur.user_id = u.id order by r.name limit 1) as Role,
       a.clock_in_at as ClockInAt, a.clock_out_at as ClockOutAt,
       round((extract(epoch from coalesce(a.clock_out_at, now()) - a.clock_in_at) / 3600)::numeric, 2)::float8 as Hours,
       a.corrected as Corrected, a.note as Note
from staff_attendance a join users u on u.id = a.user_id";

    public AttendanceService(NpgsqlDataSource dataSource, IOptions<AuthOptions> options)
    {
        db = dataSource;
        this.options = options;
    }

    public async Task<Outcome<ClockResult>> ClockAsync(
        CurrentUser device, ClockRequest r, HttpContext http)
    {
        // Rejects the request before any database work when the username is blank or the PIN is
        // empty or longer than 20 characters.
        if (string.IsNullOrWhiteSpace(r.Username) || string.IsNullOrEmpty(r.Pin)
            || r.Pin.Length > 20)
            return Outcome<ClockResult>.BadRequest(
                "Identifiant et code PIN obligatoires.");

        var conn = await db.OpenConnectionAsync();
        try
        {
            var user = await conn.QuerySingleOrDefaultAsync<UserRow>(
                @"select id as Id, display_name as DisplayName, pin_hash as PinHash, status as Status, locked_until as LockedUntil
from users where tenant_id = @TenantId and lower(username) = lower(@username)",
                new { device.TenantId, Username = r.Username.Trim() });
            if (user == null || user.Status != "active")
            {
                // Même coût CPU qu'un identifiant connu : pas de révéléateur
                // de comptes par mesure de temps.
                SecretHasher.Verify(r.Pin, null);
                return Outcome<ClockResult>.Fail(
                    StatusCodes.Status401Unauthorized, "Identifiant ou code PIN incorrect.");
            }

            // The stored lock time is treated as UTC. A lock still in the future refuses the
            // attempt before the PIN is checked, so wrong PINs during a lock do not raise the
            // counter further.
            if (user.LockedUntil is { } until && DateTime.SpecifyKind(until, DateTimeKind.Utc) > DateTime.UtcNow)
                return Outcome<ClockResult>.Fail(
                    StatusCodes.Status401Unauthorized, "Compte temporairement verrouillé après plusieurs échecs.");

            if (!SecretHasher.Verify(r.Pin, user.PinHash))
            {
                // Increments the counter and sets a lock once the new count reaches the maximum:
                // with a maximum of 5 and 4 earlier failures, 4 + 1 >= 5 locks for LockoutMinutes
                // from now. The count is only reset on a correct PIN, so after the lock ends the
                // next wrong PIN locks again at once.
                await conn.ExecuteAsync(
                    @"update users set failed_attempts = failed_attempts + 1,
  locked_until = case when failed_attempts + 1 >= @max then now() + make_interval(mins => @minutes) else locked_until end,
  updated_at = now()
where id = @Id",
                    new { max = options.Value.MaxFailedAttempts, minutes = options.Value.LockoutMinutes, user.Id });
                // The failure is audited without a transaction, so it stays recorded even though
                // the request then fails.
                await AuditWriter.WriteAsync(conn, null, "attendance.pin_failed", device.TenantId,
                    device.EstablishmentId, user.Id, http: http);
                return Outcome<ClockResult>.Fail(
                    StatusCodes.Status401Unauthorized, "Identifiant ou code PIN incorrect.");
            }

            // Salarié actif dans cet établissement (un patron en est salarié du
            // restaurant qu'il présente).
            var (roles, _) = await AuthService.LoadAccessAsync(
                conn, user.Id, device.TenantId, device.EstablishmentId);
            // An empty role list for this tenant and establishment means the person may not clock
            // here, even with a valid PIN.
            if (roles.Count == 0)
                return Outcome<ClockResult>.Forbidden("Cette personne ne travaille pas dans cet établissement.");
            // The employee identified by the scanned badge must be the same account whose
            // credentials were typed.
            if (r.EmployeeId != user.Id)
                return Outcome<ClockResult>.Forbidden("Le badge et les identifiants ne correspondent pas.");
            // The photo and challenge are checked before anything is written for this clock, so a
            // missing or malformed image leaves the open shift untouched.
            var photo = CaptureBytes(r.PhotoDataUrl);
            if (photo == null || r.ChallengeId == null)
                return Outcome<ClockResult>.BadRequest("Scannez votre badge et prenez une photo avec la caméra de la tablette.");

            // Runs outside the transaction: once PIN, roles, badge and photo have passed, the
            // failure counter and lock are cleared even if the challenge check below then fails.
            await conn.ExecuteAsync(
                @"update users set failed_attempts = 0, locked_until = null where id = @Id",
                new { user.Id });
            // Every early return after this point leaves the transaction uncommitted, so disposing
            // it rolls back the consumed challenge and any other change.
            await using var tx = await conn.BeginTransactionAsync();
            // Marks the challenge used only if it matches tenant, establishment, employee and
            // device session, is unexpired and unused; exactly one updated row is required, which
            // makes each challenge usable for a single clock.
            if (await conn.ExecuteAsync(@"update attendance_capture_challenges set used_at=now()
where id=@ChallengeId and tenant_id=@TenantId and establishment_id=@EstablishmentId
  and employee_id=@employee and device_session_id=@SessionId and expires_at>now() and used_at is null",
                new
                {
                    r.ChallengeId,
                    device.TenantId,
                    device.EstablishmentId,
                    device.SessionId,
                    employee = user.Id
                }, tx) != 1)
                return Outcome<ClockResult>.Conflict(
                    "Capture expirée ou déjà utilisée : scannez de nouveau votre badge.");
            // Transaction-scoped advisory lock keyed on the user id, so two simultaneous clocks
            // for the same person run one after the other and cannot both see no open row and
            // insert two clock-ins. It is released at commit or rollback.
            await conn.ExecuteAsync("select pg_advisory_xact_lock(hashtextextended(@k, 0))",
                new { k = "attendance:" + user.Id }, tx);
            // Looks for an open row by user id alone, across establishments, so a shift opened
            // elsewhere is found and handled below rather than a second one being opened.
            var open = await conn.QuerySingleOrDefaultAsync<OpenRow>(
                @"select id as Id, clock_in_at as ClockInAt, establishment_id as EstablishmentId from staff_attendance
where user_id = @Id and clock_out_at is null",
                new { user.Id }, tx);
            // The id of the existing open row or of the row about to be inserted; the photo row
            // below links to it either way.
            var attendanceId = open?.Id ?? Guid.NewGuid();
            ClockResult result;
            if (open == null)
            {
                // The clock-in time comes from the database clock via now() and is read back with
                // returning, not taken from the device.
                var at = await conn.ExecuteScalarAsync<DateTime>(
                    @"insert into staff_attendance(id, tenant_id, establishment_id, user_id, clock_in_at, clock_in_by)
values (@id, @TenantId, @EstablishmentId, @staffId, now(), @by) returning clock_in_at",
                    new { id = attendanceId, device.TenantId, device.EstablishmentId, staffId = user.Id, by = device.UserId }, tx);
                result = new ClockResult("in", user.DisplayName, at);
            }
            else
            {
                // Même une erreur d'établissement est une correction manager,
                // pas un départ silencieux.
                if (open.EstablishmentId != device.EstablishmentId)
                    return Outcome<ClockResult>.Conflict(
                        "Arrivée pointée dans un autre établissement : pointez le départ là-bas ou demandez une correction.");
                var at = await conn.ExecuteScalarAsync<DateTime>(
                    "update staff_attendance set clock_out_at = now(), clock_out_by = @by where id = @Id returning clock_out_at",
                    new { open.Id, by = device.UserId }, tx);
                // Hours run from the stored clock-in to the database clock-out, rounded to two
                // decimals: in at 09:00 and out at 17:20 gives 8.33.
                result = new ClockResult("out", user.DisplayName, at,
                    Math.Round((at - open.ClockInAt).TotalHours, 2));
            }
            // Stores the validated PNG bytes with the action "in" or "out" taken from the result,
            // inside the same transaction as the attendance change.
            await conn.ExecuteAsync(
                "insert into attendance_photos(id,tenant_id,establishment_id,attendance_id,employee_id,action,image)\nvalues (@id,@TenantId,@EstablishmentId,@attendanceId,@employee,@Action,@photo)",
                new
                {
                    id=Guid.NewGuid(),
                    device.TenantId,
                    device.EstablishmentId,
                    attendanceId,
                    employee=user.Id,
                    result.Action,
                    photo
                }, tx);

            // Audit dans la même transaction : un pointage sans trace (ou
            // l'inverse) ne doit jamais être possible.
            await AuditWriter.WriteAsync(conn, tx, "attendance.clock_" + result.Action,
                device.TenantId, device.EstablishmentId, user.Id, "user", user.Id,
                new { device.UserId }, http);
            // Commits the challenge use, the attendance change, the photo and the audit entry
            // together.
            await tx.CommitAsync();
            return Outcome<ClockResult>.Ok(result);
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    public async Task<Outcome<AttendanceDto>> AddAsync(CurrentUser manager, ManualAttendance r)
    {
        // A note of up to 250 characters is required; longer notes get the same message as a
        // missing one.
        if (string.IsNullOrWhiteSpace(r.Note) || r.Note.Length > 250)
            return Outcome<AttendanceDto>.BadRequest("Motif obligatoire.");

        if (r.ClockOutAt is { } outAt && outAt <= r.ClockInAt)
            return Outcome<AttendanceDto>.BadRequest("Le départ doit suivre l'arrivée.");
        // && binds tighter than ||, so this rejects a clock-in more than five minutes ahead, or a
        // given clock-out more than five minutes ahead; the five minutes allow for clock drift.
        if (r.ClockInAt > DateTimeOffset.UtcNow.AddMinutes(5) ||
            r.ClockOutAt is { } outAtGuard && outAtGuard > DateTimeOffset.UtcNow.AddMinutes(5))
            return Outcome<AttendanceDto>.BadRequest("Pas de pointage dans le futur.");

        var conn = await db.OpenConnectionAsync();
        try
        {
            // Only checks that the person belongs to the manager's tenant; the row is then created
            // in the manager's establishment.
            var exists = await conn.ExecuteScalarAsync<bool>(
                "select exists(select 1 from users where id = @UserId and tenant_id = @TenantId)",
                new { r.UserId, manager.TenantId });
            if (!exists) return Outcome<AttendanceDto>.BadRequest("Personne inconnue.");

            var id = Guid.NewGuid();
            try
            {
                // Dates are stored in UTC. The ::timestamptz cast gives the possibly null
                // parameter a type, and clock_out_by is filled only when a clock-out is given, so
                // a row without one stays open.
                await conn.ExecuteAsync(
                    @"insert into staff_attendance(id, tenant_id, establishment_id, user_id, clock_in_at, clock_out_at, clock_in_by, clock_out_by, note, corrected)
values (@id, @TenantId, @EstablishmentId, @UserId, @inAt, @outAt, @by, case when @outAt::timestamptz is null then null else @by end, @note, true)",
                    new
                    {
                        id,
                        manager.TenantId,
                        manager.EstablishmentId,
                        r.UserId,
                        inAt = r.ClockInAt.ToUniversalTime(),
                        outAt = r.ClockOutAt?.ToUniversalTime(),
                        by = manager.UserId,
                        note = r.Note.Trim()
                    });
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
            {
                // A unique-constraint violation is turned into a conflict whose message attributes
                // it to an already open presence for this person.
                return Outcome<AttendanceDto>.Conflict("Cette personne a déjà une présence ouverte : corrigez-la plutôt.");
            }

            // Audited without a transaction after the insert, with the dates as the request gave
            // them.
            await AuditWriter.WriteAsync(conn, null, "attendance.added", manager.TenantId,
                manager.EstablishmentId, manager.UserId, "attendance", id, new { r.UserId, r.ClockInAt, r.ClockOutAt, r.Note });

            // Rereads the new row through the join so the response carries the display name, the
            // alphabetically first role name and the hours, computed up to now() when the row is
            // still open.
            var created = await conn.QuerySingleAsync<AttendanceDto>(
                @"select a.id as Id, a.user_id as UserId, u.display_name as DisplayName,
       (select r.name from user_roles ur join roles r on r.id = ur.role_id where ur.user_id = u.id order by r.name limit 1) as Role,
       a.clock_in_at as ClockInAt, a.clock_out_at as ClockOutAt,
       round((extract(epoch from coalesce(a.clock_out_at, now()) - a.clock_in_at) / 3600)::numeric, 2)::float8 as Hours,
       a.corrected as Corrected, a.note as Note
from staff_attendance a join users u on u.id = a.user_id where a.id = @id",
                new { id });
            return Outcome<AttendanceDto>.Ok(created, StatusCodes.Status201Created);
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    public async Task<Outcome<AttendanceDto>> CorrectAsync(
        CurrentUser manager, Guid id, AttendanceCorrection r)
    {
        // Same rules as AddAsync: a required note of at most 250 characters, clock-out after
        // clock-in, nothing more than five minutes in the future.
        if (string.IsNullOrWhiteSpace(r.Note) || r.Note.Length > 250)
            return Outcome<AttendanceDto>.BadRequest("Motif de la correction obligatoire.");

        if (r.ClockOutAt is { } outAt && outAt <= r.ClockInAt)
            return Outcome<AttendanceDto>.BadRequest("Le départ doit suivre l'arrivée.");
        // Un départ futur gonflerait les heures comme une arrivée future.
        if (r.ClockInAt > DateTimeOffset.UtcNow.AddMinutes(5) ||
            r.ClockOutAt is { } outAtGuard && outAtGuard > DateTimeOffset.UtcNow.AddMinutes(5))
            return Outcome<AttendanceDto>.BadRequest("Pas de pointage dans le futur.");

        var conn = await db.OpenConnectionAsync();
        try
        {
            // Loads the current values, limited to the manager's establishment; they are kept for
            // the audit record and an unknown id returns not found.
            var before = await conn.QuerySingleOrDefaultAsync<AttendanceDto>(
                @"select a.id as Id, a.user_id as UserId, u.display_name as DisplayName,
       (select r.name from user_roles ur join roles r on r.id = ur.role_id where ur.user_id = u.id order by r.name limit 1) as Role,
       a.clock_in_at as ClockInAt, a.clock_out_at as ClockOutAt,
       round((extract(epoch from coalesce(a.clock_out_at, now()) - a.clock_in_at) / 3600)::numeric, 2)::float8 as Hours,
       a.corrected as Corrected, a.note as Note
from staff_attendance a join users u on u.id = a.user_id where a.id = @id and a.establishment_id = @EstablishmentId",
                new { id, manager.EstablishmentId });
            if (before == null) return Outcome<AttendanceDto>.NotFound("Pointage introuvable.");

            try
            {
                // Overwrites both times and the note and marks the row corrected. A null clock-out
                // reopens the shift; clock_out_by is set to the manager only when a row with no
                // clock-out is being closed, and otherwise keeps its value.
                await conn.ExecuteAsync(
                    @"update staff_attendance set clock_in_at = @inAt, clock_out_at = @outAt, note = @note, corrected = true,
  clock_out_by = case when @outAt::timestamptz is not null and clock_out_at is null then @by else clock_out_by end
where id = @id",
                    new { id, inAt = r.ClockInAt.ToUniversalTime(), outAt = r.ClockOutAt?.ToUniversalTime(), note = r.Note.Trim(), by = manager.UserId });
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
            {
                return Outcome<AttendanceDto>.Conflict("Cette personne a déjà une présence ouverte.");
            }

            // The audit pairs the earlier stored times with the requested ones so the change can
            // be traced.
            await AuditWriter.WriteAsync(conn, null, "attendance.corrected", manager.TenantId,
                manager.EstablishmentId, manager.UserId, "attendance", id,
                new
                {
                    before = new { before.ClockInAt, before.ClockOutAt },
                    after = new { r.ClockInAt, r.ClockOutAt },
                    r.Note
                });

            var updated = await conn.QuerySingleAsync<AttendanceDto>(
                @"select a.id as Id, a.user_id as UserId, u.display_name as DisplayName,
       (select r.name from user_roles ur join roles r on r.id = ur.role_id where ur.user_id = u.id order by r.name limit 1) as Role,
       a.clock_in_at as ClockInAt, a.clock_out_at as ClockOutAt,
       round((extract(epoch from coalesce(a.clock_out_at, now()) - a.clock_in_at) / 3600)::numeric, 2)::float8 as Hours,
       a.corrected as Corrected, a.note as Note
from staff_attendance a join users u on u.id = a.user_id where a.id = @id", new { id });
            return Outcome<AttendanceDto>.Ok(updated);
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the rows still open in the caller's establishment and tenant, earliest clock-in
    /// first, with hours counted up to now.
    /// </summary>
    public async Task<IReadOnlyList<AttendanceDto>> PresentAsync(CurrentUser user)
    {
        var conn = await db.OpenConnectionAsync();
        try
        {
            const string select = @"select a.id as Id, a.user_id as UserId, u.display_name as DisplayName,
       (select r.name from user_roles ur join roles r on r.id = ur.role_id where ur.user_id = u.id order by r.name limit 1) as Role,
       a.clock_in_at as ClockInAt, a.clock_out_at as ClockOutAt,
       round((extract(epoch from coalesce(a.clock_out_at, now()) - a.clock_in_at) / 3600)::numeric, 2)::float8 as Hours,
       a.corrected as Corrected, a.note as Note
from staff_attendance a join users u on u.id = a.user_id";

            // Sur place = personnes encore pointées dans le restaurant courant.
            var rows = await conn.QueryAsync<AttendanceDto>(
                select + @" where a.establishment_id = @EstablishmentId and a.tenant_id = @TenantId and a.clock_out_at is null order by a.clock_in_at",
                new { user.EstablishmentId, user.TenantId });
            // Materialises the query result into a list before the connection is disposed.
            return [.. rows];
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    public async Task<object> ReportAsync(
        CurrentUser user,
        string? from,
        string? to)
    {
        var conn = await db.OpenConnectionAsync();
        try
        {
            // The establishment's time zone drives both the default "today" and the local-day
            // filter in both queries below.
            var timezone = await conn.ExecuteScalarAsync<string>(
                "select timezone from establishments where id = @EstablishmentId",
                new { user.EstablishmentId });
            // These defaults apply when no dates are given: the range ends today in the
            // establishment's zone and covers seven days inclusive.
            var today = DateOnly.FromDateTime(ReportService.TimeZoneNow(timezone));
            // A missing or unparsable "to" falls back to today, and a missing or unparsable "from"
            // to six days before the end.
            var end = DateOnly.TryParse(to, out var parsedEnd) ? parsedEnd : today;
            var start = DateOnly.TryParse(from, out var parsedStart)
                ? parsedStart
                : end.AddDays(-6);
            // A start after the end, or a span over 92 days, is replaced by the default seven-day
            // window: with a 100-day request, start becomes end minus 6 days.
            if (start > end || end.DayNumber - start.DayNumber > 92)
                start = end.AddDays(-6);
            // Dates are sent as yyyy-MM-dd text and cast to date in SQL, and the same parameters
            // serve both queries.
            var parameters = new
            {
                user.EstablishmentId,
                user.TenantId,
                tz = timezone,
                start = start.ToString("yyyy-MM-dd"),
                end = end.ToString("yyyy-MM-dd")
            };

            // Ends with "where " so the filter clauses can be appended.
            const string sql = @"select a.id as Id, a.user_id as UserId, u.display_name as DisplayName,
       (select r.name from user_roles ur join roles r on r.id = ur.role_id where ur.user_id = u.id order by r.name limit 1) as Role,
       a.clock_in_at as ClockInAt, a.clock_out_at as ClockOutAt,
       round((extract(epoch from coalesce(a.clock_out_at, now()) - a.clock_in_at) / 3600)::numeric, 2)::float8 as Hours,
       a.corrected as Corrected, a.note as Note
from staff_attendance a join users u on u.id = a.user_id where ";
            // A shift belongs to the range by the local date of its clock-in in the establishment
            // zone, so a night shift counts on the day it started; newest first.
            var shifts = (await conn.QueryAsync<AttendanceDto>(sql +
                @" a.establishment_id = @EstablishmentId and a.tenant_id = @TenantId
 and (a.clock_in_at at time zone @tz)::date between cast(@start as date) and cast(@end as date) order by a.clock_in_at desc",
                parameters)).ToList();
            // Per person: distinct local days worked, number of shifts, total hours with open
            // shifts counted up to now, open shift count and last clock-in; "order by 5" sorts on
            // the fifth column, Hours, descending.
            var summary = (await conn.QueryAsync<AttendanceSummary>(
                @"select a.user_id as UserId, u.display_name as DisplayName,
       count(distinct (a.clock_in_at at time zone @tz)::date)::int as Days, count(*)::int as Shifts,
       round(sum(extract(epoch from coalesce(a.clock_out_at, now()) - a.clock_in_at) / 3600)::numeric, 2)::float8 as Hours,
       count(*) filter (where a.clock_out_at is null)::int as OpenShifts, max(a.clock_in_at) as LastClockInAt
from staff_attendance a join users u on u.id = a.user_id
where " + @" a.establishment_id = @EstablishmentId and a.tenant_id = @TenantId
 and (a.clock_in_at at time zone @tz)::date between cast(@start as date) and cast(@end as date)
group by a.user_id, u.display_name order by 5 desc",
                parameters)).ToList();
            // The returned start and end are the bounds actually used after the defaults and the
            // 92-day check.
            return new { start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd"), summary, shifts };
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    public async Task<IReadOnlyList<StaffBadge>> BadgesAsync(CurrentUser device)
    {
        var conn = await db.OpenConnectionAsync();
        try
        {
            // Lists active people in the tenant who hold a role for this establishment or one with
            // no establishment set; Dapper takes TenantId and EstablishmentId straight from the
            // device object.
            var people = await conn.QueryAsync<StaffBadge>(@"select u.id, u.display_name as DisplayName, u.username from users u
where u.tenant_id=@TenantId and u.status='active' and exists
  (select 1 from user_roles ur where ur.user_id=u.id and ur.tenant_id=@TenantId
    and (ur.establishment_id is null or ur.establishment_id=@EstablishmentId))
order by u.display_name", device);
            return people.ToList();
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    public async Task<Outcome<CaptureChallenge>> ChallengeAsync(
        CurrentUser device, CaptureRequest r)
    {
        var conn = await db.OpenConnectionAsync();
        try
        {
            // Applies the same eligibility rule as BadgesAsync, so only a person listed on this
            // device can get a challenge.
            if (!await conn.ExecuteScalarAsync<bool>(
                @"select exists(select 1 from users u join user_roles ur on ur.user_id=u.id
where u.id=@EmployeeId and u.tenant_id=@TenantId and ur.tenant_id=@TenantId and u.status='active'
and (ur.establishment_id is null or ur.establishment_id=@EstablishmentId))",
                new { r.EmployeeId, device.TenantId, device.EstablishmentId }))
                return Outcome<CaptureChallenge>.NotFound("Badge non reconnu dans cet établissement.");
            // Clears this device session's expired challenges before adding a new one; unexpired
            // ones stay until used or expired.
            await conn.ExecuteAsync(
                @"delete from attendance_capture_challenges where device_session_id=@SessionId and expires_at < now()", device);
            // The challenge expires two minutes after creation by the database clock; ClockAsync
            // must consume it within that window from the same session.
            var item = await conn.QuerySingleAsync<CaptureChallenge>(
                @"insert into attendance_capture_challenges(id,tenant_id,establishment_id,employee_id,device_session_id,expires_at)
values (@id,@TenantId,@EstablishmentId,@EmployeeId,@SessionId,now()+interval '2 minutes')
returning id, expires_at as ExpiresAt",
                new
                {
                    id=Guid.NewGuid(),
                    device.TenantId,
                    device.EstablishmentId,
                    r.EmployeeId,
                    device.SessionId
                });
            return Outcome<CaptureChallenge>.Ok(item);
        }
        finally
        {
            await conn.DisposeAsync();
        }
    }

    private static byte[]? CaptureBytes(string? value)
    {
        // At four base64 characters per three bytes, 1,500,000 bytes encode to 2,000,000
        // characters, so the two caps agree; the small extra allowance on the string length leaves
        // room for the data-URL prefix.
        const int maxBase64Length = 2_000_000;
        const int maxImageBytes = 1_500_000;
        // Only PNG data URLs are accepted; the prefix is compared ordinally, so case must match
        // exactly.
        if (value == null || value.Length > maxBase64Length + 25 ||
            !value.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
            return null;
        byte[] bytes;
        try
        {
            var base64 = value["data:image/png;base64,".Length..];
            // Invalid base64 raises FormatException, which is mapped to null instead of an error.
            bytes = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
        // The 100-byte minimum guarantees the header reads below stay inside the array. The first
        // eight bytes must equal a fixed signature and bytes 12 to 15 the IHDR chunk type, as the
        // PNG format lays out.
        if (bytes.Length < 100 || bytes.Length > maxImageBytes ||
            !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
            !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return null;
        // Width and height are the big-endian 32-bit values right after the IHDR tag, at offsets
        // 16 and 20.
        var width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
        // Each side must be 120 to 1280 pixels: 640 by 480 passes, while 100 by 100 or 1920 by
        // 1080 is rejected.
        if (width < 120 || width > 1280 || height < 120 || height > 1280) return null;
        return bytes;
    }

    public async Task<IReadOnlyList<AttendancePhoto>> PhotosAsync(CurrentUser user, Guid attendanceId)
    {
        var conn=await db.OpenConnectionAsync();
        try
        {
            // Returns photo metadata without image bytes, limited to the caller's tenant and
            // establishment, oldest capture first.
            var photos=await conn.QueryAsync<AttendancePhoto>(
                @"select id,action,captured_at as CapturedAt from attendance_photos
where attendance_id=@attendanceId and tenant_id=@TenantId and establishment_id=@EstablishmentId order by captured_at",
                new{attendanceId,user.TenantId,user.EstablishmentId});
            return photos.ToList();
        }
        finally{await conn.DisposeAsync();}
    }

    public async Task<byte[]?> PhotoAsync(CurrentUser user, Guid id)
    {
        var conn=await db.OpenConnectionAsync();
        // Returns the image bytes, or null when no photo with that id exists in the caller's
        // tenant and establishment.
        try{return await conn.ExecuteScalarAsync<byte[]?>(
            "select image from attendance_photos where id=@id and tenant_id=@TenantId and establishment_id=@EstablishmentId",
            new{id,user.TenantId,user.EstablishmentId});}
        finally{await conn.DisposeAsync();}
    }

    /// <summary>
    /// Row for the PIN check: PinHash may be null, and LockedUntil is null when the account is not
    /// locked.
    /// </summary>
    private sealed class UserRow
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = "";
        public string? PinHash { get; set; }
        public string Status { get; set; } = "";
        public DateTime? LockedUntil { get; set; }
    }

    /// <summary>
    /// The open shift found under the advisory lock; its establishment decides whether it may be
    /// closed here and its clock-in feeds the hours calculation.
    /// </summary>
    private sealed class OpenRow
    {
        public Guid Id { get; set; }
        public DateTime ClockInAt { get; set; }
        public Guid EstablishmentId { get; set; }
    }
}
