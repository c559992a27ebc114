using System.Collections.Generic;

namespace Melvavel.LocalApi.Settings;

/// <summary>
/// Cuerpo de <c>PUT /api/settings</c>. <see cref="ExpectedVersion"/> hace cumplir el
/// control optimista contra el <c>version</c>.
/// </summary>
public sealed record UpdateSettingsRequest(
    string Name,
    string BusinessType,
    ReceiptSettings Receipt,
    bool PreparationAutoPrint,
    long ExpectedVersion,
    TaxSettings? Tax = null);

/// <summary>Body de <c>POST /api/areas</c> y <c>POST /api/tables</c>.</summary>
public sealed record RegisterRequest(string Name, bool IsActive = true);

/// <summary>Colores de marca — formato CSS hex (<c>#1A2B3C</c>).</summary>
public sealed record BrandSettings(string Name, string Primary, string Accent);

/// <summary>Branding efectivo: marca configurada fusionada con los defaults de plataforma.</summary>
public sealed record BrandView(
    string Name,
    string Primary,
    string Accent,
    string LogoUrl,
    string[]? Modules = null);

/// <summary>Cuerpo de <c>PUT /api/settings/modules</c>.</summary>
public sealed record ModulesRequest(List<string> Modules);

/// <summary>Respuesta de <c>GET /api/v1/settings</c> y de las escrituras de parámetros.</summary>
public sealed record SettingsView(
    string Name,
    string BusinessType,
    ReceiptSettings Receipt,
    bool PreparationAutoPrint,
    long Version,
    TaxSettings Tax,
    string[] Modules,
    BrandSettings? Brand,
    string? LogoUrl);

public sealed record RegisterItem(Guid Id, string Name, bool IsActive);

public sealed class AreaItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public List<TableItem> Tables { get; set; } = [];
}

public sealed class TableItem
{
    public Guid Id { get; set; }
    public Guid AreaId { get; set; }
    public string Name { get; set; } = "";
    public int Capacity { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public string Status { get; set; } = "";
}
