namespace Melvavel.LocalApi.Settings;

/// <summary>Cuerpo de <c>PUT /api/areas/{id}</c>.</summary>
public sealed record AreaUpdateRequest(string Name, int SortOrder = 0, bool IsActive = true);

/// <summary>Cuerpo de <c>PUT /api/v1/settings/tables/{id}</c>.</summary>
public sealed record TableUpdateRequest(Guid AreaId, string Name, int Capacity = 4, int SortOrder = 0, bool IsActive = true);
