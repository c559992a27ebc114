namespace Melvavel.LocalApi.Customers;

/// <summary>Corps de création / mise à jour d'un client.</summary>
public sealed record CustomerInput(
    string Name,
    string? Phone = null,
    string? Email = null,
    string? Notes = null,
    bool MarketingConsent = false,
    decimal? CreditLimit = null,
    bool IsActive = true,
    long? ExpectedVersion = null);

/// <summary>
/// Corps d'un règlement sur le compte d'un client.
/// </summary>
public sealed record SettlementRequest(
    decimal Amount,
    string Method,
    string IdempotencyKey,
    Guid? CashSessionId = null,
    decimal? AmountTendered = null,
    string? ProviderReference = null);
