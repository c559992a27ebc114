namespace Melvavel.LocalApi.Catalog;

// Options typées des médias du domaine Catalog.
public sealed class MediaOptions
{
    /// <summary>Dossier local des médias.</summary>
    public string Path { get; set; } = "/app/data/media";
    /// <summary>
    /// The limit is 2,000,000 decimal bytes, slightly under 2 MiB (2,097,152).
    /// </summary>
    public int MaxImageBytes { get; set; } = 2_000_000;
}
