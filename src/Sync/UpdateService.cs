/*
 * Keeps a local folder of software packages fetched from a central server, checks their size and
 * SHA-256, and hands them to machines on the network. CheckAsync asks the central server for the
 * published releases and downloads the highest allowed version of each component. It writes the
 * package file and then a per-component manifest. Downloaded reads those manifests back, and the
 * status, news, latest and file methods are all built on it. A server install is requested by
 * writing a marker file into the same folder, and StatusAsync reads the result file found next to
 * it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Melvavel.LocalApi.Sync;

/// <summary>
/// Mises à jour logicielles : les paquets publiés par le centre sont téléchargés dans <c>Updates:Path</c>
/// (fichier + manifeste <c>{composant}.manifest.json</c>), vérifiés (taille, SHA-256) puis servis aux postes du
/// réseau. L'installation du serveur est faite par un programme extérieur : la demande est un fichier-marqueur
/// qu'il lit, et il y dépose son compte rendu.
/// </summary>
public sealed class UpdateService(IOptions<UpdateOptions> options, CentralHttp http)
{
    /// <summary>
    /// A marker file whose presence alone signals the request; RequestServerInstallAsync writes the
    /// current UTC time into it.
    /// </summary>
    private const string InstallMarker = "installer-serveur.demande";
    private const string ResultFile = "installer-serveur.resultat.json";
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names for both manifests and the
    /// central server's release list.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Null when the path is empty or the directory does not exist yet, so every reader treats a
    /// missing folder as having no updates.
    /// </summary>
    private string? Folder => options.Value.Path is { Length: > 0 } p && Directory.Exists(p) ? p : null;

    /// <summary>
    /// Three version fields, for example "1.4.2". This falls back to "dev" when the assembly has no
    /// version.
    /// </summary>
    private static string ServerVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "dev";

    private List<SoftwareUpdate> Downloaded()
    {
        // Only manifests whose package file is still present are returned. A manifest that cannot
        // be read or parsed is skipped silently.
        if (Folder is not { } dir) return [];
        var list = new List<SoftwareUpdate>();
        foreach (var f in Directory.GetFiles(dir, "*.manifest.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<SoftwareUpdate>(File.ReadAllText(f), Json) is { } u && File.Exists(Path.Combine(dir, u.FileName)))
                    list.Add(u);
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        return list;
    }

    /// <summary>
    /// A version that cannot be parsed is never newer. If the server's own version cannot be parsed
    /// (such as "dev"), any parseable version counts as newer. Example: "1.10.0" against "1.9.3"
    /// gives true, because Version compares the numbers and not the text.
    /// </summary>
    private static bool Newer(string version) =>
        Version.TryParse(version, out var v) && (!Version.TryParse(ServerVersion, out var current) || v > current);

    public Task<UpdateStatus> StatusAsync()
    {
        var available = Downloaded();
        JsonElement? last = null;
        if (Folder is { } dir && File.Exists(Path.Combine(dir, ResultFile)))
        {
            // Clone lets the element outlive the parsed document. An unreadable result file leaves
            // LastServerResult null.
            try { last = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, ResultFile))).RootElement.Clone(); }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        var o = options.Value;
        // AutoWindow with NightStartHour 22 and NightEndHour 5 reads "22:00–05:00".
        return Task.FromResult(new UpdateStatus(ServerVersion, Folder is not null, available,
            ServerPending: available.Any(u => u.Component == "server" && Newer(u.Version)),
            ServerInstallRequested: Folder is { } d && File.Exists(Path.Combine(d, InstallMarker)),
            LastServerResult: last,
            AutoWindow: $"{o.NightStartHour:00}:00–{o.NightEndHour:00}:00"));
    }

    /// <summary>Dépose la demande d'installation pour le programme de mise à jour ; false s'il n'y a rien de neuf.</summary>
    public async Task<bool> RequestServerInstallAsync()
    {
        // ServerPending can only be true when Downloaded found a manifest, and that requires
        // Folder to be non-null, which the next line relies on.
        if (!(await StatusAsync()).ServerPending) return false;
        await File.WriteAllTextAsync(Path.Combine(Folder!, InstallMarker), DateTime.UtcNow.ToString("O"));
        return true;
    }

    /// <summary>
    /// Lists newest downloads first and exposes only the component, version, notes and download
    /// time.
    /// </summary>
    public Task<List<object>> NewsAsync() =>
        Task.FromResult(Downloaded().OrderByDescending(u => u.DownloadedAt)
            .Select(u => (object)new { u.Component, u.Version, u.Notes, u.DownloadedAt }).ToList());

    /// <summary>
    /// Manifests are written one per component name, so the first match is normally the only one
    /// for that component.
    /// </summary>
    public Task<SoftwareUpdate?> LatestAsync(string component) =>
        Task.FromResult(Downloaded().FirstOrDefault(u => u.Component == component));

    /// <summary>
    /// Range processing lets a client resume a partial download of a large package.
    /// </summary>
    public async Task<IResult> FileAsync(string component) =>
        await LatestAsync(component) is { } u
            ? Results.File(Path.GetFullPath(Path.Combine(Folder!, u.FileName)), "application/octet-stream", u.FileName, enableRangeProcessing: true)
            : Results.NotFound(new { error = "Aucune mise à jour disponible." });

    /// <summary>
    /// Lit les versions publiées par le centre et télécharge, par composant, la plus haute si elle manque. Un fichier
    /// dont la taille ou le SHA-256 diffère de la publication est supprimé et refusé (InvalidDataException). Les
    /// versions publiées après la fin du droit aux mises à jour de la licence ne sont pas téléchargées.
    /// </summary>
    public async Task CheckAsync(string centralUrl, string token, DateTimeOffset? updatesUntil, CancellationToken ct)
    {
        // Uses the configured path directly rather than Folder, because the directory may not
        // exist yet and is created here.
        if (options.Value.Path is not { Length: > 0 } dir) return;
        Directory.CreateDirectory(dir);
        using var listRequest = Request(HttpMethod.Get, centralUrl + "/api/releases", token);
        using var res = await http.Client().SendAsync(listRequest, ct);
        await SyncService.EnsureAsync(res, ct);
        var releases = await res.Content.ReadFromJsonAsync<List<ReleaseInfo>>(Json, ct) ?? [];
        var known = Downloaded();
        // Releases published after updatesUntil are dropped, but releases with no publish date are
        // kept. Within each component the highest parsed version wins, and an unparseable version
        // compares as 0.0.
        foreach (var r in releases
                     .Where(r => updatesUntil is not { } until || r.PublishedAt is not { } at || at.ToUniversalTime() <= until.UtcDateTime)
                     .GroupBy(r => r.Component).Select(g => g.MaxBy(r => Version.TryParse(r.Version, out var v) ? v : new Version())!))
        {
            // A release already described by a manifest is not downloaded again.
            if (known.Any(u => u.ReleaseId == r.Id)) continue;
            // Keeps only the last segment of the published name, so the file is placed directly in
            // the updates folder.
            var name = Path.GetFileName(r.FileName);
            var part = Path.Combine(dir, name + ".part");
            using var fileRequest = Request(HttpMethod.Get, $"{centralUrl}/api/releases/{r.Id}/file", token);
            // ResponseHeadersRead streams the body to disk instead of buffering the whole package
            // in memory.
            using var fileResponse = await http.Large().SendAsync(fileRequest, HttpCompletionOption.ResponseHeadersRead, ct);
            await SyncService.EnsureAsync(fileResponse, ct);
            byte[] hash;
            long size;
            await using (var output = File.Create(part))
            {
                // The file is written under a ".part" name, so Downloaded never treats a partial
                // download as a package.
                await (await fileResponse.Content.ReadAsStreamAsync(ct)).CopyToAsync(output, ct);
                size = output.Length;
                // The stream is rewound so the hash covers exactly the bytes that were written.
                output.Position = 0;
                hash = await SHA256.HashDataAsync(output, ct);
            }
            if (size != r.Size || !Convert.ToHexString(hash).Equals(r.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                // Throwing stops the loop, so components later in the list are not checked on this
                // run.
                throw new InvalidDataException($"Mise à jour {r.Component} {r.Version} refusée : taille ou empreinte SHA-256 différente de la publication.");
            }
            File.Move(part, Path.Combine(dir, name), overwrite: true);
            // Package files from earlier versions of the same component are removed. A file with
            // the same name was already overwritten by the move.
            foreach (var old in known.Where(u => u.Component == r.Component && u.FileName != name))
                File.Delete(Path.Combine(dir, old.FileName));
            var manifest = new SoftwareUpdate
            {
                Component = r.Component, Version = r.Version, FileName = name, Size = size, Sha256 = r.Sha256.ToLowerInvariant(),
                Notes = r.Notes, ReleaseId = r.Id, DownloadedAt = DateTime.UtcNow,
            };
            // The manifest is written last, so a package becomes visible only after its file is in
            // its final place.
            await File.WriteAllTextAsync(Path.Combine(dir, r.Component + ".manifest.json"), JsonSerializer.Serialize(manifest, Json), ct);
        }
    }

    internal static HttpRequestMessage Request(HttpMethod method, string url, string token)
    {
        var req = new HttpRequestMessage(method, url);
        // Every call to the central server carries the licence token as a Bearer credential.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }
}
