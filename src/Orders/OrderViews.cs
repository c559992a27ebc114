/*
 * Shapes the data exchanged for table service. Settable classes carry what is read back for
 * orders, order lines, floor tables, kitchen lines, reservations, deliveries and staff. Positional
 * records carry the inputs for reservations, seating, deliveries, status changes and live events.
 * Non-nullable strings start empty, so an unset value reads as an empty string rather than null.
 */
namespace Melvavel.LocalApi.Orders;

/// <summary>Commande avec ses lignes et ses totaux (hors lignes annulées).</summary>
public sealed class OrderDetail
{
    public Guid Id { get; set; }
    public string OrderNumber { get; set; } = "";
    public Guid? TableId { get; set; }
    public string? TableName { get; set; }
    public string OrderType { get; set; } = "";
    public string Status { get; set; } = "";
    public int? Guests { get; set; }
    public string? WaiterName { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// This is the row version as a long; the input records carry an optional ExpectedVersion of
    /// the same type.
    /// </summary>
    public long Version { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? SaleId { get; set; }
    public List<OrderItemDto> Items { get; set; } = [];
    public decimal Total { get; set; }
    public decimal PaidTotal { get; set; }
    public decimal RemainingTotal { get; set; }
}

public sealed class OrderItemDto
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Quantity is a decimal, so a line need not be a whole number of units.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// It starts as "none", the station value that PrintService.EnqueuePreparationAsync leaves out
    /// of preparation tickets.
    /// </summary>
    public string Station { get; set; } = "none";
    public string Status { get; set; } = "";
    public string? CancelReason { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? ReadyAt { get; set; }
    public string? AddedBy { get; set; }
    public Guid? SaleId { get; set; }
}

/// <summary>Table du plan de salle, avec sa commande ouverte et sa prochaine réservation.</summary>
public sealed class TableDto
{
    public Guid Id { get; set; }
    public Guid AreaId { get; set; }
    public string AreaName { get; set; } = "";
    public string Name { get; set; } = "";
    public int Capacity { get; set; }
    public string Status { get; set; } = "";
    public long Version { get; set; }
    /// <summary>
    /// Order fields are nullable so that a table without an order can be represented. OrderTotal,
    /// PaidTotal and the counts are not nullable and read 0 when unset.
    /// </summary>
    public Guid? OrderId { get; set; }
    public string? OrderNumber { get; set; }
    public long? OrderVersion { get; set; }
    public int? Guests { get; set; }
    public DateTime? OpenedAt { get; set; }
    public string? WaiterName { get; set; }
    public decimal OrderTotal { get; set; }
    public int ItemCount { get; set; }
    public int DraftCount { get; set; }
    public int ReadyCount { get; set; }
    public decimal PaidTotal { get; set; }
    /// <summary>
    /// Reservation fields are nullable for the same reason: a table may have no reservation
    /// attached.
    /// </summary>
    public Guid? ReservationId { get; set; }
    public string? ReservationName { get; set; }
    public DateTime? ReservationAt { get; set; }
    public int? ReservationSize { get; set; }
}

public sealed class KitchenItemDto
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = "";
    public string? TableName { get; set; }
    public string? WaiterName { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public string? Notes { get; set; }
    public string Status { get; set; } = "";
    public DateTime? SentAt { get; set; }
    public string? AddedBy { get; set; }
    /// <summary>
    /// AddedById sits beside the AddedBy text, so a kitchen line can be matched to a user by id.
    /// </summary>
    public Guid? AddedById { get; set; }
}

public sealed class ReservationDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public int PartySize { get; set; }
    /// <summary>
    /// Times read back are DateTime values, while ReservationInput takes StartsAt as a
    /// DateTimeOffset that carries its offset.
    /// </summary>
    public DateTime StartsAt { get; set; }
    public int DurationMinutes { get; set; }
    public Guid? TableId { get; set; }
    public string? TableName { get; set; }
    public int? TableCapacity { get; set; }
    public Guid? CustomerId { get; set; }
    public string Status { get; set; } = "";
    public string? Note { get; set; }
    public Guid? OrderId { get; set; }
    public string? CancelReason { get; set; }
    public string? CreatedBy { get; set; }
    public long Version { get; set; }
}

/// <summary>
/// Name, PartySize, StartsAt and DurationMinutes are required; every other parameter defaults to
/// null.
/// </summary>
public sealed record ReservationInput(string Name, int PartySize, DateTimeOffset StartsAt, int DurationMinutes,
    string? Phone = null, Guid? TableId = null, Guid? CustomerId = null, string? Note = null, long? ExpectedVersion = null);
/// <summary>
/// Reason and ExpectedVersion are optional; only the target status is required.
/// </summary>
public sealed record ReservationStatusRequest(string Status, string? Reason = null, long? ExpectedVersion = null);
/// <summary>Table où s'installent les clients ; sans elle, la table réservée.</summary>
public sealed record SeatRequest(Guid? TableId = null);

/// <summary>
/// A delivery seen together with its order: the order status, totals and line counts sit beside the
/// delivery's own status and times.
/// </summary>
public sealed class DeliveryDto
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = "";
    public string OrderStatus { get; set; } = "";
    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string? Landmark { get; set; }
    public decimal Fee { get; set; }
    public Guid? DriverId { get; set; }
    public string? DriverName { get; set; }
    public string Status { get; set; } = "";
    public string? Note { get; set; }
    public string? FailureReason { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DispatchedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public string? CreatedBy { get; set; }
    public decimal Total { get; set; }
    public decimal Remaining { get; set; }
    public int ItemCount { get; set; }
    public int ReadyCount { get; set; }
    public int PreparingCount { get; set; }
    public long Version { get; set; }
}

/// <summary>
/// IdempotencyKey comes first and has no default, and Fee defaults to 0 when not sent.
/// </summary>
public sealed record DeliveryInput(string IdempotencyKey, string CustomerName, string Phone, string Address,
    string? Landmark = null, string? Note = null, decimal Fee = 0, Guid? CustomerId = null);
/// <summary>
/// One request shape serves every delivery status change; Reason, DriverId and ExpectedVersion are
/// all optional.
/// </summary>
public sealed record DeliveryStatusRequest(string Status, string? Reason = null, Guid? DriverId = null, long? ExpectedVersion = null);

public sealed class StaffDto
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = "";
    public bool Present { get; set; }
}

/// <summary>Message « event » du hub : ce qui a changé, pour que les écrans relisent.</summary>
public sealed record LiveEvent(string Type, Guid? OrderId = null, Guid? TableId = null, string? Station = null, string? Message = null);
