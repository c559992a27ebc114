namespace Melvavel.LocalApi.Printing;

/// <summary>
/// Paramètres d'impression. Tout est activé par défaut, aucun réglage obligatoire.
/// Les champs restent surchargeables.
/// </summary>
public sealed class PrintingOptions
{
    /// <summary>Ticket de caisse automatique à chaque vente validée. Activé par défaut.</summary>
    public bool WorkerEnabled { get; set; } = true;

    /// <summary>
    /// Worker timings, all in milliseconds except MaxAttempts, which counts tries per print job.
    /// </summary>
    public int PollMilliseconds { get; set; } = 1000;
    public int MaxAttempts { get; set; } = 5;
    public int RetryDelayMilliseconds { get; set; } = 5000;
    public int ConnectTimeoutMilliseconds { get; set; } = 3000;

    /// <summary>Mention légale affichée sous le ticket (texte libre).</summary>
    public string LegalNotice { get; set; } = "";
}
