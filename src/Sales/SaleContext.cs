/*
 * Holds the tenant, establishment and user ids for a sale; CanDiscount defaults to false.
 */
namespace Melvavel.LocalApi.Sales;

public sealed record SaleContext(
    Guid TenantId,
    Guid EstablishmentId,
    Guid UserId,
    bool CanDiscount = false);
