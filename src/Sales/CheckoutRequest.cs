/*
 * Carries a checkout's required idempotency key; every other input, such as payments, coupon,
 * points or item ids, is optional and defaults to null.
 */
namespace Melvavel.LocalApi.Sales;

public sealed record CheckoutRequest(
    string IdempotencyKey,
    Guid? CashSessionId = null,
    List<PaymentInput>? Payments = null,
    long? ExpectedVersion = null,
    Guid? CustomerId = null,
    DiscountInput? Discount = null,
    string? CouponCode = null,
    int? RedeemPoints = null,
    List<Guid>? ItemIds = null);
