namespace Melvavel.LocalApi.Sales;

/// <summary>Une vente du jour dans la liste de la caisse.</summary>
public sealed class SaleListItem
{
    public Guid Id { get; set; }
    public string DocumentNumber { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal RefundedTotal { get; set; }
    public decimal PendingTotal { get; set; }
    public string Status { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public string? CreatedByName { get; set; }
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
}

/// <summary>Détail d'une vente : en-tête, puis articles, paiements et remboursements chargés à part.</summary>
public sealed class SaleDetail
{
    public Guid Id { get; set; }
    public string DocumentNumber { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string Status { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal RefundedTotal { get; set; }
    public string? CreatedByName { get; set; }
    public Guid? CashSessionId { get; set; }
    public string? VoidReason { get; set; }
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public List<SaleItemDetail> Items { get; set; } = [];
    public List<PaymentDetail> Payments { get; set; } = [];
    public List<RefundDetail> Refunds { get; set; } = [];
}

public sealed class SaleItemDetail
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal RefundedQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}

public sealed class PaymentDetail
{
    public Guid Id { get; set; }
    public string Method { get; set; } = "";
    public decimal Amount { get; set; }
    public string Status { get; set; } = "";
    public string? ProviderReference { get; set; }
    public decimal? AmountTendered { get; set; }
    public decimal? ChangeGiven { get; set; }
    public string? FailureReason { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
}

public sealed class RefundDetail
{
    public Guid Id { get; set; }
    public string Method { get; set; } = "";
    public decimal Amount { get; set; }
    public string Status { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
}

/// <summary>
/// Remboursement d'argent ; Items (facultatif) liste les articles rendus, remis en stock.
/// CashSessionId n'est exigé que pour un remboursement en espèces.
/// </summary>
public sealed record RefundRequest(decimal Amount, string Method, string Reason, string IdempotencyKey,
    Guid? CashSessionId = null, List<RefundItemInput>? Items = null);
public sealed record RefundItemInput(Guid SaleItemId, decimal Quantity);

/// <summary>CashSessionId n'est exigé que si la vente a des paiements en espèces à rendre.</summary>
public sealed record VoidSaleRequest(string Reason, Guid? CashSessionId = null);

/// <summary>Both fields default to null so an empty body binds; Reason is required only to reject.</summary>
public sealed record PaymentDecisionRequest(string? ProviderReference = null, string? Reason = null);
