/*
 * Immutable snapshot of one cash session: register, opener, timing, cash movements, expected
 * against counted cash, sales figures and payment totals.
 */
namespace Melvavel.LocalApi.Cash;

/// <summary>
/// Record equality compares every member, but Payments uses its list's own Equals, which for
/// ordinary lists compares references, not contents.
/// </summary>
public sealed record CashSessionSummary(
    Guid Id,
    Guid CashRegisterId,
    string CashRegisterName,
    string Status,
    Guid OpenedBy,
    string OpenedByName,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    decimal OpeningFloat,
    decimal CashSales,
    decimal CashIn,
    decimal CashOut,
    decimal CashRefunds,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? Difference,
    string ClosingNote,
    int SalesCount,
    decimal SalesTotal,
    decimal UnpaidTotal,
    IReadOnlyList<PaymentTotal> Payments);
