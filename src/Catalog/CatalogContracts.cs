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

/// <summary>Body of a category create or edit.</summary>
public sealed record CategoryInput(string Name, int SortOrder = 0, bool IsActive = true);

/// <summary>
/// CSV text of a product import: a header line (nom, sku, prix, categorie, type, poste, unite,
/// codes_barres, seuil, description), then one product per line, separated by ';', ',' or tab.
/// </summary>
public sealed record ImportRequest(string Csv);

/// <summary>One CSV line of an import: Action is create, update or error.</summary>
public sealed record ImportLine(int Line, string Name, string Action, string? Error = null);

/// <summary>Preview reports what a commit would do; a commit reports what it did.</summary>
public sealed record ImportResult(bool Preview, int Created, int Updated, int Rejected, List<ImportLine> Lines);

/// <summary>A product as the till sees it at the current site.</summary>
public sealed class PosProduct
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public string? Sku { get; set; }
    public string? Category { get; set; }
    public Guid? CategoryId { get; set; }
    public string Station { get; set; } = "none";
    public bool TrackStock { get; set; }
    /// <summary>Null when stock is not tracked.</summary>
    public decimal? Stock { get; set; }
    /// <summary>none, out, low or ok.</summary>
    public string StockLevel { get; set; } = "none";
    public string? ImageUrl { get; set; }
    /// <summary>Space-separated barcodes.</summary>
    public string? Barcodes { get; set; }
    public decimal? PromoPrice { get; set; }
    public string? PromoName { get; set; }
}

/// <summary>A product as the back office edits it; Price is null when the site does not sell it.</summary>
public sealed class AdminProduct
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    public Guid? CategoryId { get; set; }
    public string? Category { get; set; }
    public string ProductType { get; set; } = "simple";
    public string BaseUnit { get; set; } = "unit";
    public bool TrackStock { get; set; }
    public string Station { get; set; } = "none";
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public decimal? Price { get; set; }
    public decimal? AlertThreshold { get; set; }
    /// <summary>Space-separated barcodes.</summary>
    public string? Barcodes { get; set; }
    public string? ImageUrl { get; set; }
    public decimal? LastCost { get; set; }
    public int RecipeLines { get; set; }
    public long Version { get; set; }
}

public sealed class PriceChange
{
    /// <summary>Null for the first price.</summary>
    public decimal? OldPrice { get; set; }
    public decimal NewPrice { get; set; }
    public DateTime ChangedAt { get; set; }
    public string? ChangedBy { get; set; }
}

public sealed class RecipeLineDto
{
    public Guid IngredientId { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "unit";
    public decimal Quantity { get; set; }
    public decimal? LastCost { get; set; }
    /// <summary>Quantity × last cost, rounded to 2 decimals (0 without a cost).</summary>
    public decimal Cost { get; set; }
}

public sealed class CategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public int ProductCount { get; set; }
}
