namespace Melvavel.LocalApi.Sync;

/// <summary>
/// Demande d'activation de la synchronisation auprès du centre, depuis la machine.
/// </summary>
public sealed record ActivateCentralRequest(
    string CentralUrl,
    string Code,
    string? ContactName = null,
    string? Phone = null);
