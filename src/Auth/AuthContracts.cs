/*
 * Defines the authenticated-user record rebuilt from token claims, plus the request and response
 * records for password, PIN and MFA-code login.
 */
namespace Melvavel.LocalApi.Auth;

public sealed record CurrentUser(Guid UserId, Guid TenantId, Guid EstablishmentId, Guid SessionId, string Name)
{
    /// <summary>
    /// Reads the "sub", "tid", "eid" and "sid" claims as GUIDs. A missing one throws
    /// InvalidOperationException through Required, and a malformed one makes Guid.Parse throw. Only
    /// "name" is optional and falls back to an empty string.
    /// </summary>
    public static CurrentUser From(System.Security.Claims.ClaimsPrincipal principal) =>
        new(Guid.Parse(Required(principal, "sub")),
            Guid.Parse(Required(principal, "tid")),
            Guid.Parse(Required(principal, "eid")),
            Guid.Parse(Required(principal, "sid")),
            principal.FindFirst("name")?.Value ?? "");

    private static string Required(System.Security.Claims.ClaimsPrincipal p, string type)
        => p.FindFirst(type)?.Value ?? throw new InvalidOperationException("Claim manquant : " + type);
}
public sealed record LoginRequest(Guid EstablishmentId, string Username, string Password);
public sealed record PinLoginRequest(Guid EstablishmentId, string Username, string Pin);
public sealed record UserInfo(Guid Id, string Username, string DisplayName, Guid TenantId, Guid EstablishmentId,
    string EstablishmentName, IReadOnlyList<string> Roles, IReadOnlyList<string> Permissions);

public sealed record MfaVerifyRequest(Guid ChallengeId, string Code);
