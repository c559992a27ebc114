namespace Melvavel.LocalApi.Catalog;

// Contrats d'entrée du catalogue, du domaine Catalog : produits et recettes, les champs
// absents prenant leur valeur par défaut.
public sealed record ProductInput(
    string Name,
    decimal? Price = null,
    string? Sku = null,
    Guid? CategoryId = null,
    string ProductType = "simple",
    string BaseUnit = "unit",
    bool TrackStock = true,
    string Station = "none",
    string? Description = null,
    List<string>? Barcodes = null,
    decimal? AlertThreshold = null,
    bool IsActive = true,
    long? ExpectedVersion = null
);

/// <summary>
/// Nothing here checks the sign or magnitude of Quantity. Any decimal is accepted at this level.
/// </summary>
public sealed record RecipeLineInput(Guid IngredientId, decimal Quantity);
/// <summary>
/// Lines may be null as well as empty, so consumers must handle both cases.
/// </summary>
public sealed record RecipeInput(List<RecipeLineInput>? Lines);
