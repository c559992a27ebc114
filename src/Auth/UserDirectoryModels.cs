namespace Melvavel.LocalApi.Auth;

/// <summary>Un utilisateur visible dans l'établissement, avec son rôle et l'état de ses secrets.</summary>
public sealed class UserListItem
{
    public Guid Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public string RoleCode { get; set; } = "";
    public string RoleName { get; set; } = "";
    public bool AllEstablishments { get; set; }
    public bool HasPassword { get; set; }
    public bool HasPin { get; set; }
    public bool HasMfa { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime? LockedUntil { get; set; }
    public bool IsSelf { get; set; }
    public bool Editable { get; set; }
}

/// <summary>Un rôle attribuable et ses codes de permission.</summary>
public sealed class RoleItem
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Permissions { get; set; } = [];
}

public sealed record UpdateUserRequest(string DisplayName, string? RoleCode, bool IsActive);

/// <summary>Nouveau mot de passe et/ou nouveau PIN ; un champ vide garde l'ancien.</summary>
public sealed record CredentialsRequest(string? Password, string? Pin);
