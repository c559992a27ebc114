/*
 * Declares the atomic permission strings and registers one authorization policy per permission.
 * Each policy is named "perm:" followed by the permission, and requires an authenticated user
 * holding a "perm" claim with exactly that value. Endpoints opt in through RequirePermission,
 * which only maps a permission to that policy name. AddPermissionPolicies must therefore have run
 * on the authorization options for those names to exist. A constant left out of All gets no
 * policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;

namespace Melvavel.LocalApi.Auth;

/// <summary>Catalogue unique et exhaustif des permissions atomiques.</summary>
public static class Permissions
{
    // Administration
    public const string TenantManage = "tenant.manage";
    public const string EstablishmentManage = "establishment.manage";
    public const string UserManage = "user.manage";

    // Catalogue
    public const string CatalogRead = "catalog.read";
    public const string CatalogManage = "catalog.manage";

    // Ventes & paiements
    public const string SaleCreate = "sale.create";
    public const string SaleVoid = "sale.void";
    public const string SaleDiscount = "sale.discount";
    public const string PaymentRecord = "payment.record";
    public const string PaymentConfirm = "payment.confirm";

    // Caisse
    public const string CashOpen = "cash.open";
    public const string CashClose = "cash.close";
    public const string CashMovement = "cash.movement";

    // Service
    public const string OrderManage = "order.manage";
    public const string KitchenUpdate = "kitchen.update";

    // Stocks
    public const string StockRead = "stock.read";
    public const string StockManage = "stock.manage";

    // Rapports & audit
    public const string ReportRead = "report.read";
    public const string ExpenseManage = "expense.manage";
    public const string AuditRead = "audit.read";

    // Clients
    public const string CustomerRead = "customer.read";
    public const string CustomerManage = "customer.manage";
    public const string CustomerCredit = "customer.credit";

    /// <summary>
    /// All is the only source AddPermissionPolicies iterates. It currently lists each of the 23
    /// constants above once, so adding a permission means adding it here too.
    /// </summary>
    public static readonly string[] All =
    [
        TenantManage, EstablishmentManage, UserManage,
        CatalogRead, CatalogManage,
        SaleCreate, SaleVoid, SaleDiscount, PaymentRecord, PaymentConfirm,
        CashOpen, CashClose, CashMovement,
        OrderManage, KitchenUpdate, StockRead, StockManage,
        ReportRead, ExpenseManage, AuditRead,
        CustomerRead, CustomerManage, CustomerCredit,
    ];

    /// <summary>
    /// Nom de la politique exigeant la permission (clé du RequireAuthorization).
    /// </summary>
    public static string Policy(string permission) => "perm:" + permission;

    /// <summary>Enregistre une politique par permission (exigence : authentifié ET claim "perm" égal à la permission).</summary>
    public static void AddPermissionPolicies(this AuthorizationOptions options)
    {
        foreach (var permission in All)
        {
            // Passing the permission as the allowed value means a user passes if any one of their
            // "perm" claims equals it. A user therefore carries one "perm" claim per granted
            // permission. For example, policy "perm:sale.void" succeeds only for a principal with
            // a "perm" claim of "sale.void". Holding "sale.create" alone is not enough, and
            // neither is being authenticated without that claim.
            options.AddPolicy(Policy(permission), p =>
                p.RequireAuthenticatedUser().RequireClaim("perm", permission));
        }
    }

    /// <summary>Protège un endpoint par permission unique (fail-closed).</summary>
    public static TBuilder RequirePermission<TBuilder>(this TBuilder builder, string permission)
        where TBuilder : IEndpointConventionBuilder
        => builder.RequireAuthorization(Policy(permission));
}
