/*
 * Immutable record carrying a license's state, plan, feature list, validity and grace dates and
 * operating flags, with two helpers that derive answers from the feature list and billing period.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvavel.LocalApi.Licensing;

public sealed record LicenseView(
    string State,
    string Source,
    string? Plan,
    string? PlanName,
    IReadOnlyList<string> Features,
    int? MaxEstablishments,
    bool EstablishmentCovered,
    string? BillingPeriod,
    DateTimeOffset ValidFrom,
    DateTimeOffset ValidUntil,
    DateTimeOffset GraceUntil,
    int DaysLeft,
    bool CanOperate,
    bool ClockIssue,
    bool TrustPinned,
    Guid? LicenseId,
    DateTimeOffset? IssuedAt,
    string? Message,
    string? Warning,
    DateTimeOffset? UpdatesUntil = null)
{
    /// <summary>
    /// Exact, case-sensitive string match against Features, so an empty list makes every check
    /// false.
    /// </summary>
    public bool Has(string feature) => Features.Contains(feature);
    /// <summary>
    /// Only the exact lowercase value counts, and a null BillingPeriod yields false.
    /// </summary>
    public bool Lifetime => BillingPeriod == "lifetime";
}
