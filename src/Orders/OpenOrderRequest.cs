namespace Melvavel.LocalApi.Orders;

/// <summary>Ouverture d'une commande : table éventuelle, clé d'idempotence, type, couverts et note.</summary>
public sealed record OpenOrderRequest(Guid? TableId, string IdempotencyKey, string OrderType = "dine_in", int? Guests = null, string? Note = null);
