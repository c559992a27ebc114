/*
 * Links each tenant to a central server and runs sync passes against it. A pass is serialized by a
 * process-wide semaphore and takes every active central_link row, or one tenant's. For each, it
 * pushes pending outbox events in batches, pulls the licence and remote commands and reports their
 * outcomes, sends changed catalogue snapshots, uploads the newest backup, and checks for updates
 * once the last check is old enough. A failure skips that tenant's remaining steps and is stored
 * on its link. Authenticated calls go through Request and SendAsync with the link's token, and
 * EnsureAsync turns a failed response into a CentralException whose status separates a 4xx from
 * other failures.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Options;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Licensing;
using Melvavel.LocalApi.Security;

namespace Melvavel.LocalApi.Sync;

/// <summary>État de la copie hors site de la dernière sauvegarde (fichier <c>hors-site.json</c> du dossier des sauvegardes).</summary>
public sealed record OffsiteState(DateTime? LastSuccessAt, string? LastFile, string? LastError);

/// <summary>
/// Liaison au serveur central, une par locataire (<c>central_link</c>). Un passage pousse les événements de
/// <c>sync_outbox</c>, applique les commandes à distance dans l'ordre de leur numéro et en rend compte, envoie le
/// catalogue quand son empreinte change, copie la dernière sauvegarde hors site et, toutes les
/// <c>Updates:CheckMinutes</c>, cherche les mises à jour. Chemins et corps des appels : stubs/central/central.py.
/// </summary>
public sealed class SyncService(NpgsqlDataSource ds, CentralHttp http, IOptions<SyncOptions> options,
    IOptions<UpdateOptions> updateOptions, IOptions<BackupOptions> backups, RemoteCommandService remote,
    UpdateService updates, LicenseService licenses, AuditWriter audit)
{
    /// <summary>
    /// Request bodies that are relayed unchanged to the central server by CheckPromoAsync and
    /// DeclarePaymentAsync.
    /// </summary>
    public sealed record PromoCheck(string Code);
    public sealed record PaymentDeclaration(decimal Amount, string Method, string? Reference = null, string? Note = null);

    /// <summary>
    /// One active central_link row: where to call, with which token, and when updates were last
    /// checked.
    /// </summary>
    private sealed record Link(Guid TenantId, string CentralUrl, string Token, DateTime? LastUpdateCheckAt);
    /// <summary>
    /// Payload is read as text and parsed back into JSON only when the batch is sent.
    /// </summary>
    private sealed record Outbox(Guid EventId, Guid? EstablishmentId, string EventType, string AggregateType,
        Guid AggregateId, long AggregateVersion, string Payload, DateTime CreatedAt);
    private sealed record Rejection(Guid EventId, string? Error);
    /// <summary>
    /// Either list may be absent from the answer; PushAsync treats a missing list as empty.
    /// </summary>
    private sealed record PushAnswer(List<Guid>? Accepted, List<Rejection>? Rejected);
    private sealed record ActivateAnswer(Guid SiteId, string? Token);

    /// <summary>Refus du centre : le code HTTP dit si la faute est de notre côté (4xx) ou du sien.</summary>
    private sealed class CentralException(int status, string message) : Exception(message)
    {
        /// <summary>
        /// HTTP status from the central server. Callers test 400–499 to tell our fault from the
        /// center's.
        /// </summary>
        public int Status => status;
    }

    private const string OffsiteFile = "hors-site.json";
    private const string NotLinked = "Reliez d'abord ce serveur au serveur central (Paramètres → Serveur central).";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for every body sent or read
    /// here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so it is shared by every instance of this service in the process. Its single permit
    /// allows one pass at a time.
    /// </summary>
    private static readonly SemaphoreSlim OnePass = new(1, 1);

    /// <summary>
    /// The select from (select 1) left join always yields exactly one row, so QuerySingleAsync does
    /// not throw for an unlinked tenant; Configured is then false and the link columns are null.
    /// SentToday counts from midnight in the database's time.
    /// </summary>
    public async Task<SyncStatus> StatusAsync(CurrentUser user)
    {
        await using var db = await ds.OpenConnectionAsync();
        return await db.QuerySingleAsync<SyncStatus>("""
select coalesce(l.status = 'active', false) as Configured, l.central_url as CentralUrl, l.site_id as SiteId, l.status as Status,
       l.activated_at as ActivatedAt, l.last_push_at as LastPushAt, l.last_pull_at as LastPullAt,
       l.last_error as LastError, l.last_error_at as LastErrorAt,
       (select count(*)::int from sync_outbox where tenant_id = @TenantId and status = 'pending') as Pending,
       (select count(*)::int from sync_outbox where tenant_id = @TenantId and status = 'failed') as Failed,
       (select count(*)::int from sync_outbox where tenant_id = @TenantId and status = 'sent' and sent_at >= date_trunc('day', now())) as SentToday,
       (select min(created_at) from sync_outbox where tenant_id = @TenantId and status = 'pending') as OldestPendingAt
from (select 1) x left join central_link l on l.tenant_id = @TenantId
""", new { user.TenantId });
    }

    /// <summary>Relie le locataire au centre avec un code d'activation ; HTTPS exigé sauf Sync:AllowHttp.</summary>
    public async Task<Outcome<SyncStatus>> ActivateAsync(CurrentUser user, ActivateCentralRequest request, HttpContext? httpContext)
    {
        // Only absolute http or https addresses are accepted; plain http also needs
        // Sync:AllowHttp.
        if (!Uri.TryCreate(request.CentralUrl?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            return Outcome<SyncStatus>.BadRequest("Adresse du serveur central invalide (https://…).");
        if (uri.Scheme == "http" && !options.Value.AllowHttp)
            return Outcome<SyncStatus>.BadRequest("Le serveur central doit être joint en HTTPS.");
        if (string.IsNullOrWhiteSpace(request.Code)) return Outcome<SyncStatus>.BadRequest("Code d'activation obligatoire.");
        // GetLeftPart(Path) drops the query and fragment, and TrimEnd removes a trailing slash, so
        // appending "/api/…" never yields a double slash.
        var url = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');

        await using var db = await ds.OpenConnectionAsync();
        // The tenant's establishments, ordered by name, are sent so the center can register them
        // with the site.
        var establishments = (await db.QueryAsync<(Guid Id, string Name)>(
            "select id, name from establishments where tenant_id = @TenantId order by name", new { user.TenantId }))
            .Select(e => new { id = e.Id, name = e.Name }).ToList();
        ActivateAnswer? answer;
        try
        {
            // No link or token exists yet, so this calls the client directly and checks the
            // response with EnsureAsync instead of SendAsync.
            using var res = await http.Client().PostAsJsonAsync(url + "/api/activate", new
            {
                code = request.Code.Trim(), request.ContactName, request.Phone, tenantId = user.TenantId, establishments,
            }, Json);
            // A 4xx from the center becomes a 400 for the caller; any other status becomes a 502.
            await EnsureAsync(res, default);
            answer = await res.Content.ReadFromJsonAsync<ActivateAnswer>(Json);
        }
        catch (CentralException ex) { return Outcome<SyncStatus>.Fail(ex.Status is >= 400 and < 500 ? 400 : 502, ex.Message); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network failures, timeouts and unreadable JSON are all reported as an unreachable
            // center.
            return Outcome<SyncStatus>.Fail(502, "Serveur central injoignable : " + ex.Message);
        }
        // A null answer or an empty token is treated as an incomplete response, and nothing is
        // stored.
        if (answer is not { Token.Length: > 0 }) return Outcome<SyncStatus>.Fail(502, "Réponse du serveur central incomplète.");

        // Upserts on tenant_id. Reactivating an existing link clears its errors and resets
        // last_update_check_at, so the next pass checks for updates at once.
        await db.ExecuteAsync("""
insert into central_link(tenant_id, central_url, site_id, token, status)
values (@TenantId, @url, @SiteId, @Token, 'active')
on conflict (tenant_id) do update set central_url = excluded.central_url, site_id = excluded.site_id, token = excluded.token,
  status = 'active', activated_at = now(),
  last_error = null, last_error_at = null, last_update_check_at = null
""", new { user.TenantId, url, answer.SiteId, answer.Token });
        await audit.WriteAsync("sync.activated", user.TenantId, user.EstablishmentId, user.UserId, "central_link", answer.SiteId,
            new { centralUrl = url }, httpContext);
        return Outcome<SyncStatus>.Ok(await StatusAsync(user));
    }

    public async Task<Outcome<SyncStatus>> DisableAsync(CurrentUser user, HttpContext? httpContext)
    {
        // The connection is closed by this block before the audit entry is written and the status
        // is read.
        await using (var db = await ds.OpenConnectionAsync())
        {
            // Only an active link is disabled. When no row matches, whether there is no link or it
            // is already disabled, the result is 404.
            var rows = await db.ExecuteAsync(
                "update central_link set status = 'disabled' where tenant_id = @TenantId and status = 'active'", new { user.TenantId });
            if (rows == 0) return Outcome<SyncStatus>.NotFound("Ce serveur n'est pas relié au serveur central.");
        }
        await audit.WriteAsync("sync.disabled", user.TenantId, user.EstablishmentId, user.UserId, "central_link", null, null, httpContext);
        return Outcome<SyncStatus>.Ok(await StatusAsync(user));
    }

    /// <summary>Remet en attente les événements refusés ; le prochain passage connecté les renvoie.</summary>
    public async Task<int> RetryFailedAsync(CurrentUser user)
    {
        await using var db = await ds.OpenConnectionAsync();
        // Returns the number of events moved back to pending.
        return await db.ExecuteAsync(
            "update sync_outbox set status = 'pending' where tenant_id = @TenantId and status = 'failed'", new { user.TenantId });
    }

    /// <summary>
    /// Un passage pour un locataire, ou pour chaque locataire relié quand tenantId est null. Un seul passage à la
    /// fois dans le processus : RemoteCommandService tient une commande restée 'applying' pour interrompue.
    /// </summary>
    public async Task<SyncRun> RunOnceAsync(Guid? tenantId = null, CancellationToken stoppingToken = default)
    {
        // Waits for the single permit. A cancelled token throws here without running a pass.
        await OnePass.WaitAsync(stoppingToken);
        try { return await PassOnceAsync(tenantId, stoppingToken); }
        finally { OnePass.Release(); }
    }

    private async Task<SyncRun> PassOnceAsync(Guid? tenantId, CancellationToken stoppingToken)
    {
        var links = await LinksAsync(tenantId);
        // With no active link, the message is reported only when a specific tenant was asked for;
        // a pass over all tenants simply does nothing.
        if (links.Count == 0) return new SyncRun(0, 0, 0, tenantId is null ? null : NotLinked);
        int pushed = 0, rejected = 0, items = 0;
        string? error = null;
        // Links are processed in activation order, and the steps run in the fixed order below.
        foreach (var link in links)
        {
            try
            {
                // Each step throws on failure, which skips the rest of this tenant's steps. The
                // pass then continues with the next link.
                var (p, r) = await PushAsync(link, stoppingToken);
                pushed += p;
                rejected += r;
                items += await PullAsync(link, stoppingToken);
                await SnapshotAsync(link, stoppingToken);
                await OffsiteAsync(link, stoppingToken);
                // Checks when the link has never checked, or when the last check is older than
                // CheckMinutes. For example, with 60 minutes, a check made 90 minutes ago triggers
                // a new one.
                if (link.LastUpdateCheckAt is not { } at || at < DateTime.UtcNow.AddMinutes(-updateOptions.Value.CheckMinutes))
                    await UpdatesAsync(link, stoppingToken);
                // A fully successful pass clears the link's stored error.
                await SetErrorAsync(link.TenantId, null);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // Only the first error message is returned, but each tenant's own error is stored.
                // When the stop token is cancelled, the filter lets the exception propagate.
                error ??= ex.Message;
                await SetErrorAsync(link.TenantId, ex.Message);
            }
        }
        return new SyncRun(pushed, rejected, items, error);
    }

    /// <summary>Cherche et télécharge les mises à jour maintenant ; false si aucun locataire n'est relié.</summary>
    public async Task<bool> CheckUpdatesNowAsync()
    {
        // Uses the first active link in activation order. A failed check is recorded on the link,
        // and the method still returns true.
        if ((await LinksAsync(null)).FirstOrDefault() is not { } link) return false;
        try { await UpdatesAsync(link, default); }
        catch (Exception ex) { await SetErrorAsync(link.TenantId, ex.Message); }
        return true;
    }

    /// <summary>
    /// These pass-through calls relay the central response to the operator unchanged.
    /// </summary>
    public Task<IResult> BillingAsync(CurrentUser user, CancellationToken ct) => PassAsync(user, HttpMethod.Get, "/api/billing", null, ct);
    public Task<IResult> CheckPromoAsync(CurrentUser user, PromoCheck request, CancellationToken ct) => PassAsync(user, HttpMethod.Post, "/api/promo", request, ct);
    public Task<IResult> DeclarePaymentAsync(CurrentUser user, PaymentDeclaration request, CancellationToken ct) => PassAsync(user, HttpMethod.Post, "/api/payments", request, ct);

    /// <summary>Lit l'état de la copie hors site ; ne lève jamais (fichier absent ou illisible : état vide).</summary>
    public static OffsiteState ReadOffsite(string backupsPath)
    {
        // Any read or parse failure, a missing file included, returns an empty state.
        try { return JsonSerializer.Deserialize<OffsiteState>(File.ReadAllText(Path.Combine(backupsPath, OffsiteFile)), Json) ?? new(null, null, null); }
        catch (Exception) { return new(null, null, null); }
    }

    private async Task<List<Link>> LinksAsync(Guid? tenantId)
    {
        await using var db = await ds.OpenConnectionAsync();
        // Casting @tenantId to uuid lets a null parameter select every active link.
        return (await db.QueryAsync<Link>("""
select tenant_id as TenantId, central_url as CentralUrl, token as Token, last_update_check_at as LastUpdateCheckAt
from central_link where status = 'active' and (@tenantId::uuid is null or tenant_id = @tenantId) order by activated_at
""", new { tenantId })).ToList();
    }

    private async Task SetErrorAsync(Guid tenantId, string? error)
    {
        await using var db = await ds.OpenConnectionAsync();
        // Messages are cut to 500 characters. A null error clears both the message and its
        // timestamp.
        await db.ExecuteAsync(
            "update central_link set last_error = left(@error, 500), last_error_at = case when @error::text is null then null else now() end where tenant_id = @tenantId",
            new { tenantId, error });
    }

    /// <summary>
    /// Pousse les événements en attente par lots, dans l'ordre d'écriture. Accepté : 'sent' ; refusé un par un ou lot
    /// refusé par le centre (4xx : identifiants, session) : 'failed' ; centre injoignable ou en panne : reste en attente.
    /// </summary>
    private async Task<(int Pushed, int Rejected)> PushAsync(Link link, CancellationToken ct)
    {
        // Reads pending events in seq order, 100 at a time, until none are left or the center
        // stops acknowledging.
        int pushed = 0, rejected = 0;
        await using var db = await ds.OpenConnectionAsync(ct);
        while (true)
        {
            var batch = (await db.QueryAsync<Outbox>("""
select event_id as EventId, establishment_id as EstablishmentId, event_type as EventType, aggregate_type as AggregateType,
       aggregate_id as AggregateId, aggregate_version as AggregateVersion, payload::text as Payload, created_at as CreatedAt
from sync_outbox where tenant_id = @TenantId and status = 'pending' order by seq limit 100
""", new { link.TenantId })).ToList();
            if (batch.Count == 0) return (pushed, rejected);
            var ids = batch.Select(e => e.EventId).ToArray();
            PushAnswer answer;
            try
            {
                // SendAsync throws a CentralException on any non-success status, so the answer
                // below comes only from a successful response.
                using var res = await SendAsync(link, HttpMethod.Post, "/api/events", new
                {
                    events = batch.Select(e => new
                    {
                        e.EventId, e.EstablishmentId, e.EventType, e.AggregateType, e.AggregateId, e.AggregateVersion,
                        payload = JsonDocument.Parse(e.Payload).RootElement, e.CreatedAt,
                    }),
                }, ct);
                answer = await res.Content.ReadFromJsonAsync<PushAnswer>(Json, ct) ?? new(null, null);
            }
            catch (Exception ex) when (ex is CentralException or HttpRequestException or TaskCanceledException or JsonException)
            {
                // Every event of the batch gets one more attempt and the error message. Only a 4xx
                // CentralException marks them failed; transport errors and 5xx leave them pending.
                // The rethrow ends this tenant's pass.
                await db.ExecuteAsync("""
update sync_outbox set attempts = attempts + 1, last_error = left(@Message, 500),
  status = case when @failed then 'failed' else status end
where event_id = any(@ids)
""", new { ex.Message, failed = ex is CentralException { Status: >= 400 and < 500 }, ids });
                throw;
            }
            // Only ids from this batch count, so an answer naming other events changes nothing.
            var accepted = (answer.Accepted ?? []).Intersect(ids).ToArray();
            var refused = (answer.Rejected ?? []).Where(r => ids.Contains(r.EventId)).ToList();
            await db.ExecuteAsync(
                "update sync_outbox set status = 'sent', sent_at = now(), attempts = attempts + 1, last_error = null where event_id = any(@accepted)",
                new { accepted });
            // unnest pairs each refused id with its message, falling back to a generic one when
            // the center gives none.
            await db.ExecuteAsync("""
update sync_outbox o set status = 'failed', attempts = attempts + 1, last_error = left(r.error, 500)
from unnest(@rid, @rerror) as r(id, error) where o.event_id = r.id
""", new { rid = refused.Select(r => r.EventId).ToArray(), rerror = refused.Select(r => r.Error ?? "Refusé par le serveur central.").ToArray() });
            await db.ExecuteAsync("update central_link set last_push_at = now() where tenant_id = @TenantId", new { link.TenantId });
            // Events in the batch that the answer neither accepts nor refuses stay pending, with
            // no attempt counted.
            pushed += accepted.Length;
            rejected += refused.Count;
            // Un lot dont le centre ne dit rien reste en attente : on s'arrête plutôt que de le renvoyer en boucle.
            if (accepted.Length + refused.Count == 0) return (pushed, rejected);
        }
    }

    /// <summary>
    /// Relève la configuration (licence) et les commandes à distance, applique celles-ci dans l'ordre de leur numéro,
    /// puis rend compte de chaque issue non encore relevée ; celles que le centre a prises sont marquées. Renvoie le
    /// nombre d'éléments reçus.
    /// </summary>
    private async Task<int> PullAsync(Link link, CancellationToken ct)
    {
        // A failed pull throws before any licence or command is handled.
        using var res = await SendAsync(link, HttpMethod.Get, "/api/pull", null, ct);
        using var doc = await JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
        await using var db = await ds.OpenConnectionAsync(ct);
        var items = 0;
        // La licence signée envoyée par le centre est rangée telle quelle : LicenseService vérifie sa signature à la lecture.
        if (doc.RootElement.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object
            && lic.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.String
            && lic.TryGetProperty("signature", out var signature) && signature.ValueKind == JsonValueKind.String)
        {
            // Only stored when the licence object has string payload and signature fields;
            // otherwise the stored licence is left as it is.
            await db.ExecuteAsync("""
insert into licenses(tenant_id, payload, signature) values (@TenantId, @payload, @signature)
on conflict (tenant_id) do update set payload = excluded.payload, signature = excluded.signature
""", new { link.TenantId, payload = payload.GetString(), signature = signature.GetString() });
            items++;
        }
        // Returns Guid.Empty for a missing, non-string or unparsable value. Commands without a
        // valid id are dropped below.
        static Guid Id(JsonElement c, string k) =>
            c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String && v.TryGetGuid(out var g) ? g : Guid.Empty;
        // A missing "commands" property throws and fails the pass. A missing or non-integer seq
        // becomes long.MaxValue, so such commands run last; OrderBy is stable, so equal seq values
        // keep the center's order.
        var commands = doc.RootElement.GetProperty("commands").EnumerateArray()
            .Where(c => Id(c, "id") != Guid.Empty)
            .Select(c => new RemoteCommand(Id(c, "id"),
                c.TryGetProperty("seq", out var s) && s.TryGetInt64(out var seq) ? seq : long.MaxValue,
                Id(c, "establishmentId"),
                c.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString()! : "",
                c.TryGetProperty("payload", out var p) ? p : default,
                c.TryGetProperty("createdBy", out var by) && by.ValueKind == JsonValueKind.String ? by.GetString()! : ""))
            .OrderBy(c => c.Seq).ToList();
        var outcomes = new Dictionary<Guid, (bool Ok, string Message)>();
        // Commands are applied one at a time in seq order. A duplicate id keeps only its last
        // outcome.
        foreach (var cmd in commands) outcomes[cmd.Id] = await remote.ApplyAsync(link.TenantId, cmd);

        // Adds earlier outcomes not yet reported, skipping commands still marked 'applying'.
        // TryAdd keeps the outcome just produced when the same id appears in both.
        foreach (var r in await db.QueryAsync<(Guid Id, bool Ok, string Message)>("""
select id, status = 'applied', coalesce(result, '') from remote_commands
where tenant_id = @TenantId and reported_at is null and status <> 'applying'
""", new { link.TenantId }))
            outcomes.TryAdd(r.Id, (r.Ok, r.Message));
        // Only ids the center lists as taken are marked reported. The rest stay unreported and are
        // sent again on the next pass by the query above.
        if (outcomes.Count > 0)
        {
            using var sent = await SendAsync(link, HttpMethod.Post, "/api/commands/results",
                new { results = outcomes.Select(o => new { id = o.Key, ok = o.Value.Ok, message = o.Value.Message }) }, ct);
            using var taken = await JsonDocument.ParseAsync(await sent.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            foreach (var id in taken.RootElement.GetProperty("taken").EnumerateArray())
                if (id.TryGetGuid(out var g)) await remote.MarkReportedAsync(g);
        }
        await db.ExecuteAsync("update central_link set last_pull_at = now() where tenant_id = @TenantId", new { link.TenantId });
        // The count is the stored licence, 0 or 1, plus the commands received, whether they
        // succeeded or not.
        return items + commands.Count;
    }

    /// <summary>Envoie le catalogue de chaque établissement dont l'empreinte a changé depuis le dernier envoi.</summary>
    private async Task SnapshotAsync(Link link, CancellationToken ct)
    {
        await using var db = await ds.OpenConnectionAsync(ct);
        // Only active establishments are sent.
        foreach (var establishmentId in await db.QueryAsync<Guid>(
                     "select id from establishments where tenant_id = @TenantId and status = 'active'", new { link.TenantId }))
        {
            var (data, fingerprint) = await remote.SnapshotAsync(link.TenantId, establishmentId);
            // The comparison is on the fingerprint alone. A missing stored row reads as null,
            // which differs from any fingerprint, so a first snapshot is always sent.
            if (await db.ExecuteScalarAsync<string?>("select fingerprint from catalog_snapshots where establishment_id = @establishmentId",
                    new { establishmentId }) == fingerprint) continue;
            using var res = await SendAsync(link, HttpMethod.Post, "/api/catalogue", new { establishmentId, fingerprint, data }, ct);
            // The fingerprint is recorded only after SendAsync succeeded, so a failed send is
            // retried on the next pass.
            await db.ExecuteAsync("""
insert into catalog_snapshots(establishment_id, fingerprint) values (@establishmentId, @fingerprint)
on conflict (establishment_id) do update set fingerprint = excluded.fingerprint
""", new { establishmentId, fingerprint });
        }
    }

    /// <summary>Copie hors site la dernière sauvegarde chiffrée pas encore copiée, et note l'issue.</summary>
    private async Task OffsiteAsync(Link link, CancellationToken ct)
    {
        // Does nothing when no backup folder is configured or it does not exist.
        if (backups.Value.Path is not { Length: > 0 } path || !Directory.Exists(path)) return;
        var newest = new DirectoryInfo(path).GetFiles("melvavel-*.dump.enc").MaxBy(f => f.LastWriteTimeUtc);
        var state = ReadOffsite(path);
        // The newest backup is picked by last write time and compared by name with the last one
        // copied, so an unchanged newest file is not sent again.
        if (newest is null || newest.Name == state.LastFile) return;
        try
        {
            await using var file = newest.OpenRead();
            // Uses the large-transfer client and streams the file as the PUT body instead of
            // loading it into memory.
            using var req = UpdateService.Request(HttpMethod.Put, $"{link.CentralUrl}/api/backups/{Uri.EscapeDataString(newest.Name)}", link.Token);
            req.Content = new StreamContent(file);
            using var res = await http.Large().SendAsync(req, ct);
            await EnsureAsync(res, ct);
            // A success records the time and the file name and clears the error.
            state = new(DateTime.UtcNow, newest.Name, null);
        }
        catch (Exception ex) when (ex is CentralException or HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // On failure, the last success time and file are kept and only the error changes; the
            // file name still differs, so the next pass tries again. When ct is cancelled, the
            // filter does not match, and neither do other exception types, so the state file is
            // left unwritten.
            state = state with { LastError = $"{newest.Name} : {ex.Message}" };
        }
        await File.WriteAllTextAsync(Path.Combine(path, OffsiteFile), JsonSerializer.Serialize(state, Json), ct);
    }

    /// <summary>Vérification des mises à jour, dans la limite du droit aux mises à jour de la licence.</summary>
    private async Task UpdatesAsync(Link link, CancellationToken ct)
    {
        await using var db = await ds.OpenConnectionAsync(ct);
        // The check time is stamped before the check runs, so a failing check is not retried until
        // CheckMinutes have passed.
        await db.ExecuteAsync("update central_link set last_update_check_at = now() where tenant_id = @TenantId", new { link.TenantId });
        // The licence is read through the tenant's oldest establishment. A tenant without
        // establishments skips the check after the stamp.
        var establishmentId = await db.ExecuteScalarAsync<Guid?>(
            "select id from establishments where tenant_id = @TenantId order by created_at limit 1", new { link.TenantId });
        if (establishmentId is null) return;
        var license = await licenses.CurrentAsync(link.TenantId, establishmentId.Value);
        await updates.CheckAsync(link.CentralUrl, link.Token, license.UpdatesUntil, ct);
    }

    private async Task<IResult> PassAsync(CurrentUser user, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Returns 409 with the standard message when the tenant has no active link.
        if ((await LinksAsync(user.TenantId)).FirstOrDefault() is not { } link)
            return Results.Json(new { error = NotLinked }, statusCode: 409);
        try
        {
            using var req = Request(link, method, path, body);
            using var res = await http.Client().SendAsync(req, ct);
            // The center's body and status code are relayed as they are, always labelled as JSON.
            return Results.Content(await res.Content.ReadAsStringAsync(ct), "application/json", Encoding.UTF8, (int)res.StatusCode);
        }
        catch (HttpRequestException ex) { return Results.Json(new { error = "Serveur central injoignable : " + ex.Message }, statusCode: 502); }
    }

    private static HttpRequestMessage Request(Link link, HttpMethod method, string path, object? body)
    {
        // The link's token goes on the request through UpdateService.Request, the same helper the
        // backup upload uses.
        var req = UpdateService.Request(method, link.CentralUrl + path, link.Token);
        // Bodies are serialized with the web options; a null body sends no content.
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        return req;
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it. On a failed status, EnsureAsync
    /// disposes it and throws instead.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Link link, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = Request(link, method, path, body);
        var res = await http.Client().SendAsync(req, ct);
        await EnsureAsync(res, ct);
        return res;
    }

    /// <summary>Une réponse en échec devient une CentralException portant le message { error } du centre.</summary>
    internal static async Task EnsureAsync(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        var text = await res.Content.ReadAsStringAsync(ct);
        string? error = null;
        // Falls back to "HTTP <status>" when the body is not JSON, has no error property, or that
        // property is not a string. For example, a 404 with {"error":"x"} gives "Serveur central :
        // x", and an empty 503 gives "Serveur central : HTTP 503".
        try { error = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString(); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        res.Dispose();
        throw new CentralException((int)res.StatusCode, "Serveur central : " + (error ?? $"HTTP {(int)res.StatusCode}"));
    }
}
