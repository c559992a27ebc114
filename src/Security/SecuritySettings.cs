/*
 * Immutable record of the security configuration: the enrolled-device requirement, the public
 * host, and the TLS port, certificate pins and expiry.
 */
using System;

namespace Melvavel.LocalApi.Security;

public sealed record SecuritySettings(
    bool RequireEnrolledDevice,
    string? PublicHost,
    bool TlsEnabled,
    int? HttpsPort,
    string? TlsFingerprint,
    string? SpkiPin,
    DateTime? TlsNotAfter);
