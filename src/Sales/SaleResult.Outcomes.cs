/*
 * Represents each possible outcome of a sale request as a record deriving from one abstract base,
 * so callers can match on the concrete type.
 */
namespace Melvavel.LocalApi.Sales;

public abstract partial record SaleResult;
/// <summary>
/// The trailing customer and loyalty values may be omitted; they then default to null, or to zero
/// for LoyaltyEarned.
/// </summary>
public sealed record SaleCreated(Guid SaleId, string DocumentNumber, decimal Total, string Currency, decimal AmountPaid,
    string PaymentStatus, decimal? ChangeGiven, IReadOnlyList<PaymentRecorded> Payments, IReadOnlyList<string> StockWarnings,
    string? CustomerName = null, decimal? CustomerDebt = null, int LoyaltyEarned = 0, int? LoyaltyBalance = null) : SaleResult;
public sealed record SaleReplayed(Guid SaleId, string DocumentNumber, decimal Total, string Currency, decimal AmountPaid, string PaymentStatus) : SaleResult;
public sealed record SaleRejected(string Error) : SaleResult;
public sealed record SaleConflict(string Error) : SaleResult;
