/*
 * Defines the request records and response shapes for suppliers and purchase orders. The input
 * records carry what a caller sends, including an optional ExpectedVersion that defaults to null.
 * The DTO classes have settable properties, each exposing a Version, for returning supplier and
 * order rows along with their per-line detail.
 */
using Dapper;
using Npgsql;

namespace Melvavel.LocalApi.Inventory;

/// <summary>
/// Fournisseurs et commandes d'achat.
/// </summary>
public sealed record SupplierInput(
    string Name,
    string? ContactName = null,
    string? Phone = null,
    string? Email = null,
    string? Notes = null,
    bool IsActive = true,
    long? ExpectedVersion = null);

/// <summary>
/// Quantity and UnitCost are plain decimals, and nothing in this record checks their sign or range.
/// </summary>
public sealed record PurchaseLineInput(Guid ProductId, decimal Quantity, decimal UnitCost);

/// <summary>
/// ExpectedOn arrives as a string but PurchaseOrderDto.ExpectedOn is a nullable DateTime, so the
/// value enters as text and leaves as a date.
/// </summary>
public sealed record PurchaseOrderInput(
    Guid SupplierId,
    List<PurchaseLineInput> Lines,
    string? ExpectedOn = null,
    string? Notes = null,
    long? ExpectedVersion = null);

/// <summary>Quantité réellement reçue par ligne.</summary>
public sealed record ReceiveLineInput(Guid ProductId, decimal Quantity, decimal? UnitCost = null);

/// <summary>
/// Both IdempotencyKey and Lines are nullable with no default, so each must be passed, possibly as
/// null; a null Lines differs from an empty list.
/// </summary>
public sealed record ReceiveInput(
    string? IdempotencyKey,
    List<ReceiveLineInput>? Lines);

/// <summary>
/// Carries only an optional version, which defaults to null.
/// </summary>
public sealed record PurchaseActionInput(long? ExpectedVersion = null);

public sealed class SupplierDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? ContactName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; }
    public int OpenOrders { get; set; }
    public long Version { get; set; }
}

public sealed class PurchaseLineDto
{
    public Guid ProductId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Unit defaults to the text "unit" when nothing sets it.
    /// </summary>
    public string Unit { get; set; } = "unit";
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public decimal LineTotal { get; set; }
}

public sealed class PurchaseOrderDto
{
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    /// <summary>
    /// Status defaults to "draft" until it is set.
    /// </summary>
    public string Status { get; set; } = "draft";
    public DateTime? ExpectedOn { get; set; }
    public string? Notes { get; set; }
    public decimal Total { get; set; }
    public int LineCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long Version { get; set; }
    /// <summary>
    /// Lines is nullable and never initialised, so it stays null unless filled; LineCount and Total
    /// are separate values that remain set either way.
    /// </summary>
    public List<PurchaseLineDto>? Lines { get; set; }
}
