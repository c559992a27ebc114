/*
 * Immutable records carrying register state, payment totals, cash movements and session-closing
 * counts.
 */
namespace Melvavel.LocalApi.Cash;

public sealed record CashRegisterDto(Guid Id, string Name, Guid? OpenSessionId, string? OpenedByName);
public sealed record PaymentTotal(string Method, string Status, int Count, decimal Amount);
public sealed record CashMovementRequest(string Type, decimal Amount, string Reason);
/// <summary>
/// Note defaults to null, so callers may leave it out.
/// </summary>
public sealed record CloseSessionRequest(decimal CountedCash, string? Note = null);
