/*
 * Immutable request bodies for order and table-plan calls; several carry an optional
 * ExpectedVersion, and none validate their values themselves.
 */
using System;
using System.Collections.Generic;

namespace Melvavel.LocalApi.Orders;

/// <summary>Cuerpos de petición de órdenes y plano.</summary>
public sealed record OrderItemInput(Guid ProductId, decimal Quantity, string? Notes = null);
/// <summary>
/// Items may hold several products; ExpectedVersion and IdempotencyKey stay null when the caller
/// omits them.
/// </summary>
public sealed record AddItemsRequest(List<OrderItemInput> Items, long? ExpectedVersion = null, string? IdempotencyKey = null);
public sealed record OrderVersionRequest(long? ExpectedVersion = null);
public sealed record CancelRequest(string Reason, long? ExpectedVersion = null);
/// <summary>
/// Status is a free string, so this record accepts any value.
/// </summary>
public sealed record ItemStatusRequest(string Status);
public sealed record TransferRequest(Guid TableId, long? ExpectedVersion = null);
public sealed record SplitItemRequest(decimal Quantity, long? ExpectedVersion = null);
public sealed record TableStatusRequest(string Status);
public sealed record CreateAreaRequest(string Name, int SortOrder = 0);
/// <summary>
/// Omitted Capacity becomes 4 and SortOrder 0.
/// </summary>
public sealed record CreateTableRequest(Guid AreaId, string Name, int Capacity = 4, int SortOrder = 0);
