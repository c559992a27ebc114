namespace Melvavel.LocalApi.Security;

/// <summary>Un administrateur demande un code d'appariement pour un appareil.</summary>
public sealed record EnrollmentCodeRequest(string Name, string DeviceType);

/// <summary>Une tablette/un poste présente le code et prend possession de son identité.</summary>
public sealed record EnrollRequest(string Code, string? AppVersion = null);

/// <summary>
/// Reason may be null; nothing here requires one.
/// </summary>
public sealed record RevokeDeviceRequest(string? Reason);
