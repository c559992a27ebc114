/*
 * Converts the program's domain results into HTTP responses and provides the guards that endpoints
 * call before doing any work. Each guard returns null to let the caller continue, or an error
 * response for the caller to return at once. Sale and auth results are switched on their concrete
 * type, and any other type gives a 500. The order helper publishes a live event to the caller's
 * establishment before turning the outcome into a response, and permissions are read from "perm"
 * claims.
 */
using System.Security.Claims;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Sales;
using Melvavel.LocalApi.Orders;
using Melvavel.LocalApi.Licensing;

public partial class Program {
    // Traduction d'un résultat métier en réponse HTTP (création, rejeu, rejet pour la caisse).
    internal static IResult ApiSale(SaleResult result) => result switch {
        SaleCreated c => Results.Created($"/api/v1/sales/{c.SaleId}", new {
            c.SaleId, c.DocumentNumber, c.Total, c.Currency, c.AmountPaid, c.PaymentStatus,
            c.ChangeGiven, c.Payments, c.StockWarnings, c.CustomerName, c.CustomerDebt,
            c.LoyaltyEarned, c.LoyaltyBalance, replayed = false }),
            
        SaleReplayed r => Results.Ok(new {
            r.SaleId, r.DocumentNumber, r.Total, r.Currency, r.AmountPaid, r.PaymentStatus,
            replayed = true }),
            
        SaleRejected e    => Results.BadRequest(new { error = e.Error }),
        SaleConflict e    => Results.Conflict(new { error = e.Error }),
        _                 => Results.StatusCode(500)
    };

    // ---------- Garde d'accès licence (commun POS/portail) ----------

    /// <summary>Bloque l'opération si la licence du périmètre n'autorise pas l'exploitation.</summary>
    internal static async Task<IResult?> LicenseGuard(LicenseService licenses, CurrentUser user) {
        // The licence is looked up for the caller's own tenant and establishment, as taken from
        // the user, not from request input.
        var l = await licenses.CurrentAsync(user.TenantId, user.EstablishmentId);
        // Status 402 carries a code that separates the two refusals: if the establishment is
        // covered but CanOperate is false, the code is "license_expired", otherwise
        // "establishment_not_covered".
        return l.CanOperate ? null : Results.Json(new { error = l.Message, code = l.EstablishmentCovered ? "license_expired" : "establishment_not_covered" }, statusCode: 402);
    }

    // ---------- Helpers auth ----------

    internal static IReadOnlyCollection<string> PermsOf(ClaimsPrincipal principal) =>
        principal.FindAll("perm").Select(c => c.Value).ToList();

    // ---------- Temps réel — salle + publication ----------

    /// <summary>Publie un événement de salle vers l'établissement si l'opération réussit.</summary>
    internal static async Task<IResult> ApiOrderAsync(LiveEvents live, ClaimsPrincipal principal, Outcome<OrderDetail> outcome, string type,
        Func<OrderDetail, string?>? message = null) {
        var value = outcome.Value;
        // Only a successful outcome with a value is published, so failed operations emit no event.
        if (value is not null) {
            // The target establishment comes from the principal's claims, and the message callback
            // is optional, leaving Message null when absent.
            await live.PublishAsync(CurrentUser.From(principal).EstablishmentId,
                new LiveEvent(type, value.Id, value.TableId, Message: message?.Invoke(value)));
        }
        return outcome.ToResult();
    }

    // ---------- Audit ----------

    internal static bool CanReadAudit(ClaimsPrincipal principal) => principal.HasClaim("perm", "report.read");

    /// <summary>
    /// MFA-required answers 200 with a challenge, while failures use 403 for "no_access" or
    /// "device_required" and 401 for every other code.
    /// </summary>
    internal static IResult ApiAuth(AuthResult result) => result switch {
        AuthSucceeded ok => Results.Ok(new { accessToken = ok.Login.AccessToken, expiresAt = ok.Login.ExpiresAt, user = ok.Login.User, deviceId = ok.Login.DeviceId, deviceName = ok.Login.DeviceName }),
        AuthMfaRequired m => Results.Ok(new { mfaRequired = true, challengeId = m.ChallengeId, expiresAt = m.ExpiresAt }),
        AuthFailed f => Results.Json(new { error = f.Message, code = f.Code }, statusCode: f.Code is "no_access" or "device_required" ? 403 : 401),
        _ => Results.StatusCode(500)
    };

    /// <summary>Vérifie que le locataire et l'établissement demandés correspondent à ceux du JWT.</summary>
    internal static async Task<IResult?> GuardTenant(CurrentUser user, Guid? tenantId, Guid? establishmentId, AuditWriter audit, HttpContext http) {
        // A null id means not requested and passes, so only an explicit mismatch with the JWT is
        // rejected.
        if ((tenantId is not null && tenantId != user.TenantId) || (establishmentId is not null && establishmentId != user.EstablishmentId))
        {
            // The denial is audited with the requested ids and path before the 403 is returned.
            await audit.WriteAsync("access.denied", user.TenantId, user.EstablishmentId, user.UserId, null, null,
                new { tenantId, establishmentId, path = http.Request.Path.Value }, http);
            return Results.Json(new { error = "Accès refusé : hors de votre périmètre." }, statusCode: 403);
        }
        return null;
    }
}
