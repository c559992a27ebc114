using Dapper;

namespace Melvavel.LocalApi.Customers;

// ═════════════════════════════════════════════════════
// FIDELIDAD (puntos) + CUPONES de descuento.
// ═════════════════════════════════════════════════════

// Reglas de fidelidad. PointValue = pesos de descuento por 1 punto CANJEADO.
public sealed class LoyaltyRules
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Example with the defaults: a 25000 peso sale at 1000 pesos per point earns 25 points.
    /// </summary>
    public decimal EarnPer { get; set; } = 1000m;   // pesos por 1 punto
    /// <summary>
    /// Example with the defaults: redeeming the 20-point minimum gives 20 × 25 = 500 pesos of
    /// discount.
    /// </summary>
    public decimal PointValue { get; set; } = 25m;  // pesos de descuento por punto canjeado
    public int MinRedeem { get; set; } = 20;        // canje mínimo de puntos
}

// Payload de `POST /api/loyalty/rules`.
public sealed record LoyaltyRulesInput(bool Enabled, decimal EarnPer, decimal PointValue, int MinRedeem);

/// <summary>
/// Points is a signed int, so one request type can carry either sign.
/// </summary>
public sealed record LoyaltyAdjustRequest(int Points, string Reason);

public sealed class LoyaltyMovementDto
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = "";
    public int Points { get; set; }
    public string? Reason { get; set; }
    public string? DocumentNumber { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

/// <summary>
/// ExpectedVersion null means the input carries no expected version; a value asks for an optimistic
/// concurrency check against CouponDto.Version.
/// </summary>
public sealed record CouponInput(
    string Code,
    string Kind,                  // percent | fixed
    decimal Value,
    string? Description = null,
    decimal MinAmount = 0m,
    int? MaxUses = null,
    DateOnly? ValidFrom = null,
    DateOnly? ValidTo = null,
    bool AllEstablishments = true,
    bool IsActive = true,
    long? ExpectedVersion = null);

public sealed class CouponDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public string Kind { get; set; } = "";       // percent | fixed
    public decimal Value { get; set; }
    public string? Description { get; set; }
    public decimal MinAmount { get; set; }
    public int? MaxUses { get; set; }
    public int Uses { get; set; }
    /// <summary>
    /// Held as DateTime? here while CouponInput carries DateOnly?, so each direction needs a
    /// conversion.
    /// </summary>
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public bool AllEstablishments { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Concurrency token for the stored coupon; a CouponInput whose ExpectedVersion is set is meant
    /// to be compared against this value.
    /// </summary>
    public long Version { get; set; }
}

// Resolución de un cupón en el pago: válido + el descuento monetario que
// aplica al total.
public sealed record CouponCheck(string Code, string Kind, decimal Value, decimal MinAmount, decimal Discount, string? Description);

/// <summary>Cupón resuelto y bloqueado dentro de una transacción (FOR
/// UPDATE), para el descuento determinista bajo concurrencia.</summary>
internal sealed record LockedCoupon(Guid Id, string Code, string Kind, decimal Value, decimal MinAmount);
