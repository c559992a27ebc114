/*
 * Request shapes for sale lines and discounts; optional fields default to null or zero.
 */
namespace Melvavel.LocalApi.Sales;

public sealed record SaleLine(Guid ProductId, decimal Quantity, decimal? Discount = null);
public sealed record DiscountInput(string? Kind = null, decimal Value = 0m, string? Reason = null, string? ApproverUsername = null, string? ApproverPin = null);
