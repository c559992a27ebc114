namespace Melvavel.LocalApi.Security;

/// <summary>
/// État TLS optionnel de l'API LAN. L'empreinte est affichée au démarrage ; les caisses l'épinglent.
/// Les certificats auto-signés sont volontaires : c'est le LAN, pas Internet — aucun CA à gérer.
/// </summary>
public sealed record TlsInfo(bool Enabled, int? HttpsPort, string? Fingerprint, string? SpkiPin, string? PublicHost, DateTime? NotAfter)
{
    /// <summary>
    /// A shared instance with every field null, used when the encrypted local connection is
    /// switched off.
    /// </summary>
    public static readonly TlsInfo Disabled = new(false, null, null, null, null, null);
}
