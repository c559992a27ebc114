using System;

namespace Melvavel.LocalApi.Security;

/// <summary>Identidade de uma máquina autorizada. Nunca guarda o segredo — só o seu hash.</summary>
public sealed class DeviceIdentity
{
    /// <summary>
    /// Identifies the authorised device; the listing shape below keeps the same Id.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string DeviceType { get; set; } = "";
    /// <summary>
    /// Set by null! so the property is declared non-null without a default value; it holds only the
    /// hash of the device secret, and readers get null until a hash is assigned.
    /// </summary>
    public string SecretHash { get; set; } = null!;
}

/// <summary>
/// Dispositivo listável (sem o segredo).
/// </summary>
public sealed class DeviceDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string DeviceType { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public string? LastIp { get; set; }
    public string? AppVersion { get; set; }
    public string? EnrolledBy { get; set; }
    public DateTime? RevokedAt { get; set; }
    public string? RevokeReason { get; set; }
    /// <summary>
    /// Counted per device and sent with the listing; IsCurrent marks the device making the request.
    /// </summary>
    public int ActiveSessions { get; set; }
    public bool IsCurrent { get; set; }
}
