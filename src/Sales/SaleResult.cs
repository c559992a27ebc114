namespace Melvavel.LocalApi.Sales;

/// <summary>
/// Abstract base for sale outcomes, so it is never instantiated directly; only derived records are.
/// </summary>
public abstract partial record SaleResult;
