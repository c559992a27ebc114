namespace Melvavel.LocalApi.Sync;

/// <summary>
/// Options de synchronisation machine -> centre.
/// </summary>
public sealed class SyncOptions
{
    /// <summary>
    /// Defaults to on, so the cycle runs unless configuration turns it off explicitly.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Intervalle entre deux passages du cycle, en secondes.</summary>
    public int IntervalSeconds { get; set; } = 15;
    /// <summary>
    /// Autorise une URL de centre en HTTP.
    /// </summary>
    public bool AllowHttp { get; set; }
}
