/*
 * Builds a backup report from the configured backup directory by listing encrypted dump files,
 * then letting the JSON state file written by the backup service override the last-success time
 * and supply the last error. Offsite sync details come from SyncService.ReadOffsite on the same
 * directory. RequestAsync writes a marker file there, records an audit entry and returns a fresh
 * Status, which then reports Pending as true.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Sync;

namespace Melvavel.LocalApi.Security;

/// <summary>
/// Count and TotalSize cover every dump file found, while Files holds at most the 30 newest.
/// </summary>
public sealed record BackupStatus(
    bool Configured, DateTime? LastSuccessAt, string? LastError, DateTime? LastErrorAt,
    bool Pending, bool Overdue, int Count, long TotalSize, IReadOnlyList<BackupFile> Files,
    DateTime? OffsiteAt = null, string? OffsiteFile = null, string? OffsiteError = null);

/// <summary>
/// Compte rendu des sauvegardes automatiques (pg_dump chiffré par le service <c>backup</c> de docker-compose).
/// Le service écrit l'état dans <c>etat.json</c> ; on lit aussi les fichiers directement, au cas où.
/// </summary>
public sealed class BackupService
{
    private IOptions<BackupOptions> _options;
    private AuditWriter _audit;
    private const string StateFile = "etat.json";
    private const string RequestFile = ".demande";

    public BackupService(IOptions<BackupOptions> options, AuditWriter audit)
    {
        _options = options;
        _audit = audit;
    }

    public BackupStatus Status()
    {
        var path = _options.Value.Path;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return new BackupStatus(false, null, null, null, false, true, 0, 0, Array.Empty<BackupFile>());
        var dir = new DirectoryInfo(path);
        // Newest first, so the first entry's write time is the fallback last-success time if the
        // state file has none.
        var files = dir.GetFiles("melvavel-*.dump.enc").OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new BackupFile(f.Name, f.Length, f.LastWriteTimeUtc)).ToList();
        DateTime? last = files.FirstOrDefault()?.CreatedAt;
        DateTime? lastError = null;
        string? error = null;
        try
        {
            var stateFile = Path.Combine(path, StateFile);
            if (File.Exists(stateFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(stateFile));
                var root = doc.RootElement;
                // A time without an offset is read as UTC. When lastSuccess parses, it replaces
                // the file-based time.
                if (root.TryGetProperty("lastSuccess", out var ls) && ls.ValueKind == JsonValueKind.String && DateTime.TryParse(ls.GetString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                    last = parsed;
                if (root.TryGetProperty("lastError", out var le) && le.ValueKind == JsonValueKind.String && le.GetString() is { Length: > 0 } msg)
                {
                    error = msg;
                    // The error time is only looked at when a non-empty error message exists.
                    if (root.TryGetProperty("lastErrorAt", out var leAt) && DateTime.TryParse(leAt.GetString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var leParsed))
                        lastError = leParsed;
                }
            }
        }
        catch (Exception) // état corrompu : on s'appuie sur les fichiers .dump.enc
        {
        }
        // Une erreur ne s'affiche que si elle est plus récente que la dernière sauvegarde réussie.
        if (lastError is not null && last is not null && last > lastError) error = null;
        var offsite = SyncService.ReadOffsite(path);
        // Overdue example: with AlertHours 24 and a last success 30 hours ago, last is earlier
        // than now minus 24 hours, so Overdue is true.
        return new BackupStatus(true, last, error, lastError,
            Pending: File.Exists(Path.Combine(path, RequestFile)),
            Overdue: last is null || last < DateTime.UtcNow.AddHours(-_options.Value.AlertHours),
            Count: files.Count, TotalSize: files.Sum(f => f.Size), Files: files.Take(30).ToList(),
            OffsiteAt: offsite.LastSuccessAt, OffsiteFile: offsite.LastFile, OffsiteError: offsite.LastError);
    }

    /// <summary>Demande au service « backup » de lancer une sauvegarde immédiate (fichier-marqueur).</summary>
    public async Task<Outcome<BackupStatus>> RequestAsync(CurrentUser user, HttpContext? http)
    {
        var path = _options.Value.Path;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return Outcome<BackupStatus>.Fail(503, "Sauvegardes non configurées sur ce serveur (service « backup » de docker-compose).");
        // Writing again replaces any existing marker, so repeated requests leave one marker
        // holding the latest round-trip UTC time.
        await File.WriteAllTextAsync(Path.Combine(path, RequestFile), DateTime.UtcNow.ToString("O"));
        await _audit.WriteAsync("backup.requested", user.TenantId, user.EstablishmentId, user.UserId, http: http);
        // 202 because the backup itself runs later in the separate service; the returned status
        // shows the request as pending.
        return Outcome<BackupStatus>.Ok(Status(), 202);
    }
}
