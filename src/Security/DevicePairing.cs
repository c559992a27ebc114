using System;

namespace Melvavel.LocalApi.Security;

/// <summary>
/// Codigo de inscricao emitido para uma maquina ainda nao inscrita.
/// </summary>
public sealed record EnrollmentCode(
    Guid Id,
    string Code,
    string Name,
    string DeviceType,
    DateTimeOffset ExpiresAt,
    string EnrollUri);

/// <summary>Dispositivo aprovado para enrolment.</summary>
public sealed record EnrolledDevice(
    Guid DeviceId,
    string DeviceKey,
    string Name,
    string DeviceType,
    Guid EstablishmentId,
    string EstablishmentName,
    string TlsFingerprint,
    string SpkiPin);
