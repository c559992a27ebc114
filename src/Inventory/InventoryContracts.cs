/*
 * Plain data shapes for stock movement, transfer and stock policy requests, and for the
 * establishment, transfer, balance, movement and check results. The types hold no logic: the
 * records are immutable, and the classes are settable property bags with defaults.
 */
using System.Text.Json.Serialization;

namespace Melvavel.LocalApi.Inventory;

/// <summary>
/// Reason and UnitCost are optional and default to null. Type and IdempotencyKey are free strings,
/// and nothing here checks them.
/// </summary>
public sealed record StockMovementRequest(Guid ProductId, string Type, decimal Quantity,
    string IdempotencyKey, string? Reason = null, decimal? UnitCost = null);

public sealed record TransferLine(Guid ProductId, decimal Quantity);

/// <summary>
/// Record equality compares the Lines list by reference, not by its items.
/// </summary>
public sealed record StockTransferRequest(Guid ToEstablishmentId, List<TransferLine> Lines,
    string IdempotencyKey, string? Reason = null);

public sealed class EstablishmentRef
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class TransferDto
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Direction { get; set; } = "out";
    public string FromName { get; set; } = "";
    public string ToName { get; set; } = "";
    /// <summary>
    /// Lines is one string here, not a list of TransferLine.
    /// </summary>
    public string Lines { get; set; } = "";
    public string? Reason { get; set; }
    public string? CreatedBy { get; set; }
}

public sealed record StockPolicyRequest(string NegativePolicy);

/// <summary>
/// Non-nullable strings start with fixed defaults, so a new instance never holds null there.
/// </summary>
public sealed class StockBalance
{
    public Guid ProductId { get; set; }
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    public string Unit { get; set; } = "unit";
    public string ProductType { get; set; } = "simple";
    public string? Category { get; set; }
    public decimal Quantity { get; set; }
    public decimal? AlertThreshold { get; set; }
    public decimal? LastCost { get; set; }
    /// <summary>
    /// Value is set independently; nothing here derives it from Quantity and LastCost.
    /// </summary>
    public decimal Value { get; set; }
    public string Level { get; set; } = "ok";
    public DateTime? LastMovementAt { get; set; }
}

public sealed class StockMovementDto
{
    public Guid Id { get; set; }
    public string Type { get; set; } = "";
    public decimal Quantity { get; set; }
    public string SourceType { get; set; } = "";
    public string? Reason { get; set; }
    public decimal? UnitCost { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

/// <summary>
/// Error is nullable, and Warnings must be supplied, even when empty.
/// </summary>
public sealed record StockCheck(string? Error, IReadOnlyList<string> Warnings);
