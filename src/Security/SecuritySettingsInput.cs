/*
 * Holds just two SecuritySettings values, the enrolled-device flag and public host, and none of
 * the TLS fields.
 */
namespace Melvavel.LocalApi.Security;

public sealed record SecuritySettingsInput(bool RequireEnrolledDevice, string? PublicHost);
