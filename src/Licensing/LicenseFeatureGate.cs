/*
 * ASP.NET Core middleware that blocks authenticated requests to features missing from the tenant's
 * plan. FeatureFor maps a path and HTTP method to a feature code, or null when the request needs
 * no feature. InvokeAsync reads the tenant and establishment ids from the "tid" and "eid" claims
 * and asks LicenseService for the current view. If that view lacks the feature, it writes a 403
 * JSON body and stops; otherwise the request continues to next. FeatureName turns codes into
 * French labels for the error message.
 */
using Microsoft.AspNetCore.Http;

namespace Melvavel.LocalApi.Licensing;

/// <summary>
/// Porte la formule du tenant : refuse les appels vers des fonctions absentes
/// du plan.
/// </summary>
public sealed class LicenseFeatureGate(RequestDelegate next)
{
    /// <summary>
    /// Checked in order, and the first match wins; StartsWithSegments compares whole,
    /// case-insensitive segments, so "/api/v1/loyalty/x" matches but "/api/v1/loyaltyx" does not.
    /// </summary>
    private static readonly (string Prefix, string Feature)[] Rules =
    {
        ("/api/v1/inventory/suppliers", "advanced_stock"),
        ("/api/v1/inventory/purchase-orders", "advanced_stock"),
        ("/api/v1/inventory/transfers", "advanced_stock"),
        ("/api/v1/loyalty", "loyalty"),
        ("/api/v1/coupons", "loyalty"),
        ("/api/v1/catalog/coupons", "loyalty"),
        ("/api/v1/settings/brand", "white_label"),
    };

    public static string? FeatureFor(PathString path, string method)
    {
        foreach (var (prefix, feature) in Rules)
            if (path.StartsWithSegments(prefix)) return feature;

        // Fidélité et recettes : on les repère d'après leur parcours.
        var p = path.Value ?? "";
        // Example: "/api/v1/customers/42/loyalty" gives "loyalty"; Contains accepts "/loyalty"
        // anywhere after the prefix.
        if (p.StartsWith("/api/v1/customers/", StringComparison.OrdinalIgnoreCase)
            && p.Contains("/loyalty", StringComparison.OrdinalIgnoreCase))
            return "loyalty";
        // Only PUT is gated here; a GET on ".../recipe" falls through to null and is let through.
        if (p.StartsWith("/api/v1/catalog/products/", StringComparison.OrdinalIgnoreCase)
            && p.EndsWith("/recipe", StringComparison.OrdinalIgnoreCase)
            && HttpMethods.IsPut(method))
            return "advanced_stock";
        return null;
    }

    public async Task InvokeAsync(HttpContext context, LicenseService licenses)
    {
        // Unauthenticated requests skip the check entirely and go straight to next.
        if (context.User.Identity?.IsAuthenticated == true)
        {
            var feature = FeatureFor(context.Request.Path, context.Request.Method);
            // If either claim is missing or not a valid Guid, the check is skipped and the request
            // proceeds.
            if (feature is not null
                && Guid.TryParse(context.User.FindFirst("tid")?.Value, out var tenantId)
                && Guid.TryParse(context.User.FindFirst("eid")?.Value, out var establishmentId))
            {
                var view = await licenses.CurrentAsync(tenantId, establishmentId);
                if (!view.Has(feature))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsJsonAsync(new
                    {
                        error = $"Fonction non incluse dans la formule {view.PlanName} : {FeatureName(feature)}.",
                        code = "feature_not_in_plan",
                        feature,
                    });
                    // Returning without calling next ends the pipeline after the 403 body.
                    return;
                }
            }
        }
        await next(context);
    }

    /// <summary>
    /// Unknown codes fall back to the raw code text.
    /// </summary>
    public static string FeatureName(string feature) => feature switch
    {
        "advanced_stock" => "stocks avancés (fournisseurs, achats, transferts, recettes)",
        "loyalty" => "fidélité et coupons",
        "multi_establishment" => "multi-établissements",
        "central_supervision" => "supervision centrale",
        "white_label" => "marque blanche",
        _ => feature,
    };
}
