/*
 * Holds an optional public key and a trial length that defaults to thirty days.
 */
using System.ComponentModel.DataAnnotations;

namespace Melvavel.LocalApi.Licensing;

public sealed class LicensingOptions
{
    public string? PublicKey { get; set; }
    public int TrialDays { get; set; } = 30;
}
