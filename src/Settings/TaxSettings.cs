namespace Melvavel.LocalApi.Settings;

/// <summary>
/// Tax configuration.
/// </summary>
public sealed record TaxSettings(
    bool    Enabled = false,
    decimal Rate    = 18m,
    string  Label   = "TVA");
