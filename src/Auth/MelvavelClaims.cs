namespace Melvavel.LocalApi.Auth;

/// <summary>Custom JWT claim names used by the local API.</summary>
public static class MelvavelClaims
{
    public const string UserId = "sub";        // users.id
    public const string Tenant = "tid";        // tenant id
    public const string Establishment = "eid"; // establishment id
    public const string Session = "sid";       // auth_sessions.id
    public const string Name = "name";         // display name
    /// <summary>
    /// Code from roles.code, not the display name.
    /// </summary>
    public const string Role = "role";         // role code
    /// <summary>
    /// One claim per permission code, so a token carries several.
    /// </summary>
    public const string Permission = "perm";   // repeated permission code
}
