namespace Melvavel.LocalApi.Auth;

/// <summary>Options JWT (liées depuis "Auth" en config).</summary>
public sealed class AuthOptions
{
    /// <summary>Identité de démonstration hors-ligne.</summary>
    public string? DemoPassword { get; set; }
    public string? DemoPin { get; set; }
    /// <summary>
    /// Empty by default, so the signing key must be supplied through the Auth configuration
    /// section; the issuer and audience defaults apply only when configuration leaves them unset.
    /// </summary>
    public string SigningKey { get; set; } = "";
    public string Issuer { get; set; } = "melvavel-local";
    public string Audience { get; set; } = "melvavel-local-api";
    public int SessionHours { get; set; } = 12;
    /// <summary>Nombre d'échecs consécutifs avant verrouillage temporaire du compte.</summary>
    public int MaxFailedAttempts { get; set; } = 5;
    /// <summary>Durée de verrouillage (minutes) après dépassement du seuil d'échecs.</summary>
    public int LockoutMinutes { get; set; } = 15;
}
