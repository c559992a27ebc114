/*
 * Carries a new sale's idempotency key and line items with nullable tenant and establishment ids;
 * payments, order link (id, version, item ids), customer, discount, coupon and points default to
 * null.
 */
namespace Melvavel.LocalApi.Sales;

public sealed record CreateSaleRequest(
    Guid? TenantId,
    Guid? EstablishmentId,
    string IdempotencyKey,
    List<SaleLine> Items,
    Guid? CashSessionId = null,
    List<PaymentInput>? Payments = null,
    Guid? OrderId = null,
    long? OrderVersion = null,
    Guid? CustomerId = null,
    DiscountInput? Discount = null,
    string? CouponCode = null,
    int? RedeemPoints = null,
    List<Guid>? OrderItemIds = null);
