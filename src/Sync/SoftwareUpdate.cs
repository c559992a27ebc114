using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Melvavel.LocalApi.Sync;

/// <summary>
/// Options de l'auto-mise à jour du serveur : dossier, fréquence de vérification
/// et plage horaire nocturne.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>
    /// Update folder; it may be null.
    /// </summary>
    public string? Path { get; set; }
    public int CheckMinutes { get; set; } = 60;
    /// <summary>
    /// Hours bounding the nightly install window; the defaults give 2 to 5.
    /// </summary>
    public int NightStartHour { get; set; } = 2;
    public int NightEndHour { get; set; } = 5;
}

/// <summary>Une mise à jour logicielle publiée par le cloud.</summary>
public sealed record ReleaseInfo(
    Guid Id, string Component, string Version, string FileName,
    long Size, string Sha256, string? Signature, string? Notes, DateTime? PublishedAt);

/// <summary>Une mise à jour logicielle du serveur (archive téléchargée).</summary>
public sealed class SoftwareUpdate
{
    public string Component { get; set; } = "";
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string? Notes { get; set; }
    public Guid ReleaseId { get; set; }
    public DateTime DownloadedAt { get; set; }
}

/// <summary>État des mises à jour logicielles du serveur.</summary>
public sealed record UpdateStatus(
    string ServerVersion,
    bool UpdatesFolder,
    List<SoftwareUpdate> Available,
    bool ServerPending,
    bool ServerInstallRequested,
    JsonElement? LastServerResult,
    string AutoWindow);
