namespace Melvavel.LocalApi.Settings;

/// <summary>Cuerpo de <c>PUT /api/areas/{id}</c>.</summary>
public sealed record AreaUpdateRequest(string Name, int SortOrder = 0, bool IsActive = true);
