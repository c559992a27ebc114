namespace Melvavel.LocalApi.Sync;

/// <summary>
/// Résultat d'un passage du cycle de synchronisation.
/// </summary>
public sealed record SyncRun(
    int Pushed,
    int Rejected,
    int ConfigItems,
    string? Error);
