using System.Text.Json.Serialization;

namespace Melvavel.LocalApi.Cash;

/// <summary>
/// POST /api/cash/close — cierre Z: imputa las sesiones de caja cerradas NO-Z al
/// nuevo arqueo y calcula ventas / descuentos / impuestos / medios de pago.
/// Atómico. Si alguna sesión sigue abierta, rechaza con 409 (lista)
/// salvo que <c>Force</c> sea true.
/// </summary>
public sealed record ClosingRequest(bool Force = false);

/// <summary>Medio de pago agregado dentro del arqueo.</summary>
public sealed class ClosingPayment
{
    /// <summary>Código del medio: CASH | CARD | QR | CHEQUE | VOUCHER | GIFT | OTHER.</summary>
    public string Method { get; set; } = "";
    /// <summary>
    /// Count and Amount are per method, summed across all sessions in the closing.
    /// </summary>
    public int Count { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>Desglose de impuesto dentro del arqueo.</summary>
public sealed class ClosingTax
{
    public string? Label { get; set; }
    /// <summary>Tasa efectiva: 22 | 10 | 0. Null = no gravado provincial.</summary>
    public decimal? Rate { get; set; }
    public decimal Base { get; set; }
    public decimal Tax { get; set; }
}

/// <summary>
/// Shape del arqueo que consume el XPOS web (BalanceTicket). Se construye
/// desde las columnas planas de cash_closing más los desgloses jsonb.
/// </summary>
public sealed class ClosingDto
{
    public Guid? Id { get; set; }
    public int Number { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }

    public int SalesCount { get; set; }
    public decimal Gross { get; set; }
    public decimal Discounts { get; set; }
    public decimal TaxIncluded { get; set; }

    public int RefundsCount { get; set; }
    public decimal RefundsTotal { get; set; }
    public int VoidedCount { get; set; }
    public decimal VoidedTotal { get; set; }

    public decimal Net { get; set; }

    /// <summary>
    /// Starts as an empty list so a closing with no payments has no null to check.
    /// </summary>
    public List<ClosingPayment> Payments { get; set; } = [];
    /// <summary>
    /// Same as Payments: empty rather than null when there are no tax lines.
    /// </summary>
    public List<ClosingTax> Taxes { get; set; } = [];

    public decimal CumulativeTotal { get; set; }
    public string? FirstDocument { get; set; }
    public string? LastDocument { get; set; }
    public int OpenSessions { get; set; }

    /// <summary>
    /// Links this closing to the Hash of the closing before it; ChainCheck recomputes each Hash
    /// over this value, so altering either breaks the chain from that point.
    /// </summary>
    public string? PreviousHash { get; set; }
    /// <summary>
    /// Changing any field that feeds the hash makes every later closing fail the chain check.
    /// </summary>
    public string? Hash { get; set; }
    public string? ClosedByName { get; set; }
    public DateTime? CreatedAt { get; set; }

    public string? Text { get; set; }
}

/// <summary>
/// Estado de la cadena de arqueos: verifica que cada hash(n) sea la rehash
/// reproducida sobre PreviousHash(n).
/// </summary>
public sealed record ChainCheck(bool Valid, int Count, int? BrokenAt, string Message);
