/*
 * Immutable record pairing a command's sequence, kind and creator with a raw JSON payload.
 */
using System.Text.Json;

namespace Melvavel.LocalApi.Sync;

public sealed record RemoteCommand(
    Guid Id, long Seq, Guid EstablishmentId,
    string Kind, JsonElement Payload, string CreatedBy);
