/*
 * Request body for recording one payment on a sale.
 */
namespace Melvavel.LocalApi.Sales;

public sealed record RecordPaymentRequest(Guid SaleId, string Method, decimal Amount,
    string IdempotencyKey, Guid? CashSessionId = null,
    decimal? AmountTendered = null, string? ProviderReference = null);
