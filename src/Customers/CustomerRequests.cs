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

/// <summary>
/// Debt, sales count, total spent and last visit cover the current establishment; LoyaltyPoints
/// is the whole balance.
/// </summary>
public sealed class CustomerDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }
    public bool MarketingConsent { get; set; }
    public DateTime? ConsentAt { get; set; }
    /// <summary>Null means no credit at all.</summary>
    public decimal? CreditLimit { get; set; }
    public bool IsActive { get; set; }
    public long Version { get; set; }
    public decimal Debt { get; set; }
    public int SalesCount { get; set; }
    public decimal TotalSpent { get; set; }
    public DateTime? LastVisitAt { get; set; }
    public int LoyaltyPoints { get; set; }
}

public sealed class CustomerSaleDto
{
    public Guid Id { get; set; }
    public string DocumentNumber { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public decimal Total { get; set; }
    public decimal Due { get; set; }
    public string Status { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
}

public sealed class SettlementDto
{
    public Guid Id { get; set; }
    public string Method { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal? ChangeGiven { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

public sealed class CustomerDetail
{
    public CustomerDto Customer { get; set; } = new();
    public List<CustomerSaleDto> Sales { get; set; } = [];
    public List<SettlementDto> Settlements { get; set; } = [];
}

/// <summary>Debt is the customer's remaining debt when the settlement is read.</summary>
public sealed record SettlementResult(Guid Id, Guid CustomerId, string Method, decimal Amount, decimal? ChangeGiven,
    decimal Debt, int SalesSettled, bool Replay);
