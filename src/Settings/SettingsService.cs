/*
 * Stores one establishment's settings as a JSON document in establishment_settings, and manages
 * its cash registers, dining areas and tables, each scoped by the caller's tenant and
 * establishment. Every settings write goes through PatchAsync, which creates the settings row if
 * needed, merges top-level keys into the stored jsonb and increments its version. LoadAsync reads
 * and row-locks that document, and ViewAsync turns it into the returned view with defaults filled
 * in. The write methods run the patch, the audit entry and the view read in one transaction, so
 * the returned view already carries the new version. The logo file is kept per tenant under the
 * media folder and served back by GetLogoAsync.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Licensing;

namespace Melvavel.LocalApi.Settings;

/// <summary>
/// Paramètres de l'établissement. Tout est rangé dans <c>establishment_settings.settings</c> (clés camelCase :
/// businessType, preparationAutoPrint, receipt, tax, modules, brand, logo), sauf le nom (<c>establishments.name</c>).
/// Chaque écriture fusionne ses clés et incrémente <c>version</c>.
/// </summary>
public sealed partial class SettingsService(NpgsqlDataSource dataSource, IOptions<MediaOptions> media)
{
    /// <summary>
    /// Platform brand values that BrandAsync returns when the licence lacks white_label or no brand
    /// is stored.
    /// </summary>
    private const string DefaultBrandName = "Melvavel";
    private const string DefaultPrimary = "#1F4E79";
    private const string DefaultAccent = "#F2A900";

    /// <summary>
    /// Runs without a transaction. LoadAsync still inserts the settings row when it is missing, so
    /// a first read creates an empty document, and its row lock lasts only for that one statement.
    /// </summary>
    public async Task<SettingsView> GetAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return await ViewAsync(db, null, user);
    }

    /// <summary>
    /// Validates the name and the optional tax first. Then, in one transaction, it locks the
    /// settings row, merges the patch with a version check, renames the establishment, audits and
    /// reads the view back.
    /// </summary>
    public async Task<Outcome<SettingsView>> UpdateAsync(CurrentUser user, UpdateSettingsRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 200)
            return Outcome<SettingsView>.BadRequest("Nom de l'établissement obligatoire.");
        // The bounds are inclusive: a rate of 0 or 100 is accepted, and -1 or 100.5 is refused.
        // The label must be non-blank and at most 20 characters.
        if (r.Tax is { } t && (t.Rate is < 0 or > 100 || string.IsNullOrWhiteSpace(t.Label) || t.Label.Length > 20))
            return Outcome<SettingsView>.BadRequest("Taxe invalide : taux de 0 à 100 et libellé obligatoire.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // LoadAsync locks the settings row (for update), so a concurrent writer waits here until
        // this transaction ends. The receipt values merged below are therefore the current ones.
        var (old, _, _) = await LoadAsync(db, tx, user);
        // Receipt fields left null keep their stored value.
        var o = old.Receipt ?? new ReceiptSettings();
        // The merge replaces whole top-level values, so receipt is rebuilt field by field from the
        // old and new values. For example, a request carrying only Phone keeps the stored address,
        // footer and template. businessType is written as sent: a null is stored as a JSON null,
        // which the view shows as an empty string.
        var patch = new Dictionary<string, object?>
        {
            ["businessType"] = r.BusinessType?.Trim(),
            ["preparationAutoPrint"] = r.PreparationAutoPrint,
            ["receipt"] = new ReceiptSettings(r.Receipt?.Address ?? o.Address, r.Receipt?.Phone ?? o.Phone,
                r.Receipt?.Footer ?? o.Footer, r.Receipt?.Template ?? o.Template),
        };
        // Tax is only replaced when it is given, so leaving it out keeps the stored rate and
        // label.
        if (r.Tax is not null) patch["tax"] = r.Tax;
        // When ExpectedVersion is set, the update matches only if the stored version still equals
        // it. For example, a client loads version 7, another write makes it 8, this update touches
        // no row and the caller gets a conflict. A null ExpectedVersion merges unconditionally.
        if (!await PatchAsync(db, tx, user, patch, r.ExpectedVersion))
            return Outcome<SettingsView>.Conflict("Les paramètres ont été modifiés entre-temps : rechargez-les.");
        // The name lives in establishments, outside the JSON document, and the update is scoped by
        // tenant as well.
        await db.ExecuteAsync("update establishments set name = @name where id = @EstablishmentId and tenant_id = @TenantId",
            new { name = r.Name.Trim(), user.EstablishmentId, user.TenantId }, tx);
        await AuditWriter.WriteAsync(db, tx, "settings.update", user.TenantId, user.EstablishmentId, user.UserId,
            "establishment", user.EstablishmentId, new { r.Name, r.BusinessType, r.Tax });
        // The view is read inside the transaction, so it carries the incremented version and the
        // new name before the commit.
        var view = await ViewAsync(db, tx, user);
        await tx.CommitAsync();
        return Outcome<SettingsView>.Ok(view);
    }

    /// <summary>
    /// Stores the logo in the media folder, with the client-made ESC/POS raster (GS v 0: rasterWidthBytes
    /// bytes per row, rasterHeight rows, base64) that thermal printers print.
    /// </summary>
    public async Task<Outcome<SettingsView>> SaveLogoAsync(CurrentUser user, IFormFile file, string? raster,
        int rasterWidthBytes, int rasterHeight)
    {
        // The size is checked against the configured limit before the upload is buffered in
        // memory.
        if (file is null || file.Length == 0 || file.Length > media.Value.MaxImageBytes)
            return Outcome<SettingsView>.BadRequest("Image absente ou trop lourde.");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        var bytes = buffer.ToArray();
        // The format is judged from the file's bytes, not its name or declared type. The detected
        // value is then used as the stored file's extension.
        var extension = CatalogService.DetectImage(bytes);
        if (extension is null) return Outcome<SettingsView>.BadRequest("Format accepté : PNG, JPEG ou WEBP.");

        // Each establishment has one fixed file name in a per-tenant folder. Any earlier logo with
        // a different extension is deleted first, so only one logo file remains.
        var name = "logo-" + user.EstablishmentId.ToString("N");
        var directory = Path.Combine(media.Value.Path, user.TenantId.ToString("N"));
        Directory.CreateDirectory(directory);
        foreach (var old in Directory.EnumerateFiles(directory, name + ".*")) File.Delete(old);
        var relative = Path.Combine(user.TenantId.ToString("N"), name + extension);
        await File.WriteAllBytesAsync(Path.Combine(media.Value.Path, relative), bytes);

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // No expected version is passed, so a logo upload always merges. The stored logo object
        // keeps the relative path together with the raster data used for printing.
        await PatchAsync(db, tx, user, new { logo = new LogoStored(relative, raster, rasterWidthBytes, rasterHeight) });
        // The audit entry records only the image size and extension, not the image itself.
        await AuditWriter.WriteAsync(db, tx, "settings.logo", user.TenantId, user.EstablishmentId, user.UserId,
            "establishment", user.EstablishmentId, new { size = bytes.Length, extension });
        var view = await ViewAsync(db, tx, user);
        await tx.CommitAsync();
        return Outcome<SettingsView>.Ok(view);
    }

    /// <summary>
    /// Deletes the stored file when it exists, then stores a null logo, so LogoUrl returns null
    /// from then on.
    /// </summary>
    public async Task<SettingsView> DeleteLogoAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        var (old, _, _) = await LoadAsync(db, tx, user);
        // When no path is stored or the file is already gone, only the settings change.
        if (old.Logo?.Path is { } path && File.Exists(Path.Combine(media.Value.Path, path)))
            File.Delete(Path.Combine(media.Value.Path, path));
        await PatchAsync(db, tx, user, new { logo = (LogoStored?)null });
        var view = await ViewAsync(db, tx, user);
        await tx.CommitAsync();
        return view;
    }

    public async Task<Outcome<SettingsView>> UpdateModulesAsync(CurrentUser user, ModulesRequest r)
    {
        // A null list becomes empty and null entries become "". Names are trimmed before Distinct,
        // so " bar" and "bar" count once. A single empty or over-long name refuses the whole
        // request.
        var modules = (r.Modules ?? []).Select(m => m?.Trim() ?? "").Distinct().ToArray();
        if (modules.Any(m => m.Length is 0 or > 50))
            return Outcome<SettingsView>.BadRequest("Nom de module invalide.");
        return await WriteAsync(user, new { modules }, "settings.modules");
    }

    /// <summary>Colours as CSS hex; the feature gate already refuses this path without white_label.</summary>
    public async Task<Outcome<SettingsView>> UpdateBrandAsync(CurrentUser user, BrandSettings r)
    {
        // Hex() requires exactly '#' followed by six hex digits. "#1F4E79" passes, while "#FFF"
        // and "1F4E79" fail. A null colour is tested as an empty string and fails.
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 100 || !Hex().IsMatch(r.Primary ?? "") || !Hex().IsMatch(r.Accent ?? ""))
            return Outcome<SettingsView>.BadRequest("Marque invalide : nom obligatoire, couleurs au format #1A2B3C.");
        // The whole brand record, with its name trimmed, replaces the previously stored brand.
        return await WriteAsync(user, new { brand = r with { Name = r.Name.Trim() } }, "settings.brand");
    }

    /// <summary>Public brand: the configured one only while the licence carries white_label, else the platform's.</summary>
    public async Task<BrandView?> BrandAsync(Guid establishmentId, LicenseService licenses)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var row = await db.QuerySingleOrDefaultAsync<SettingsRow>("""
            select e.tenant_id as TenantId, e.name as Name, s.settings::text as Settings, s.version as Version
            from establishments e left join establishment_settings s on s.establishment_id = e.id where e.id = @establishmentId
            """, new { establishmentId });
        if (row is null) return null;
        // A missing settings document parses to empty settings.
        var stored = Parse(row.Settings);
        var license = await licenses.CurrentAsync(row.TenantId, establishmentId);
        var brand = license.Has("white_label") ? stored.Brand : null;
        // Name and colours fall back to the platform defaults when no licensed brand applies. The
        // logo URL becomes "" when none is stored. Modules are returned whatever the licence says.
        return new BrandView(brand?.Name ?? DefaultBrandName, brand?.Primary ?? DefaultPrimary, brand?.Accent ?? DefaultAccent,
            LogoUrl(establishmentId, stored, row.Version) ?? "", stored.Modules);
    }

    /// <summary>
    /// Reads only the logo path from the JSON. It is null when there is no settings row, no logo
    /// key or a null logo, and each of these gives 404.
    /// </summary>
    public async Task<IResult> GetLogoAsync(Guid establishmentId)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var relative = await db.QuerySingleOrDefaultAsync<string?>(
            "select settings -> 'logo' ->> 'path' from establishment_settings where establishment_id = @establishmentId",
            new { establishmentId });
        if (relative is null) return Results.NotFound();
        // The resolved path must stay under the media root.
        var path = Path.GetFullPath(Path.Combine(media.Value.Path, relative));
        // GetFullPath resolves ".." segments, so a stored path that climbs out of the media root
        // fails the prefix test and returns 404, as does a missing file.
        if (!path.StartsWith(Path.GetFullPath(media.Value.Path), StringComparison.Ordinal) || !File.Exists(path))
            return Results.NotFound();
        // Any extension other than .png or .webp is served as JPEG.
        var type = Path.GetExtension(path) switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
        // Passing the file's last write time lets ASP.NET Core answer conditional requests for
        // unchanged files.
        return Results.File(path, type, lastModified: File.GetLastWriteTimeUtc(path));
    }

    /// <summary>
    /// Sample receipt as plain text, laid out as a printed one (Ticket.ToText): 48 columns on 80 mm paper, 32 on
    /// 58 mm. The template, when given, is the header with {name}, {address} and {phone} placeholders.
    /// </summary>
    public static Outcome<string> Preview(CurrentUser user, ReceiptPreviewRequest r)
    {
        // Any other paper width is refused before the sample is built.
        if (r.PaperWidth is not (58 or 80)) return Outcome<string>.BadRequest("Largeur de papier : 58 ou 80 mm.");
        // Fixed sample: 2 × 1500 = 3000 and 1 × 1500 = 1500, for a total of 4500. The date uses
        // the server's local time. A null or blank footer produces no footer line.
        var sample = new Printing.Ticket
        {
            Title = r.Name ?? "", Number = "000001", Date = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
            Lines = [new("Article", 2, 1500, 3000), new("Autre article", 1, 1500, 1500)],
            Totals = [new("TOTAL", 4500)],
            Footer = [.. new[] { r.Footer }.OfType<string>().Where(s => s.Trim() != "")],
        };
        // Address, phone and the optional template shape the header, placed under the title taken
        // from the requested name.
        sample.SetHead(r.Address, r.Phone, r.Template);
        return Outcome<string>.Ok(sample.ToText(Printing.Ticket.Columns(r.PaperWidth)));
    }

    /// <summary>
    /// Lists all registers of the establishment, inactive ones included, ordered by name.
    /// </summary>
    public async Task<IReadOnlyList<RegisterItem>> RegistersAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        return (await db.QueryAsync<RegisterItem>("""
            select id as Id, name as Name, is_active as IsActive from cash_registers
            where tenant_id = @TenantId and establishment_id = @EstablishmentId order by name
            """, new { user.TenantId, user.EstablishmentId })).ToList();
    }

    /// <summary>Creates a register (201) when <paramref name="id"/> is null, else renames or (de)activates it.</summary>
    public async Task<Outcome<RegisterItem>> SaveRegisterAsync(CurrentUser user, Guid? id, RegisterRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 100)
            return Outcome<RegisterItem>.BadRequest("Nom de caisse obligatoire.");
        await using var db = await dataSource.OpenConnectionAsync();
        // With a null id this inserts a row with a fresh Guid; otherwise it updates within the
        // caller's tenant and establishment. Both statements return the row, so a null result can
        // only come from an update that matched nothing.
        var row = await db.QuerySingleOrDefaultAsync<RegisterItem>(id is null
            ? """
              insert into cash_registers(id, tenant_id, establishment_id, name, is_active)
              values (@newId, @TenantId, @EstablishmentId, @name, @IsActive)
              returning id as Id, name as Name, is_active as IsActive
              """
            : """
              update cash_registers set name = @name, is_active = @IsActive
              where id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId
              returning id as Id, name as Name, is_active as IsActive
              """,
            new { id, newId = Guid.NewGuid(), user.TenantId, user.EstablishmentId, name = r.Name.Trim(), r.IsActive });
        // Returns 201 for a creation and 200 for an update.
        return row is null ? Outcome<RegisterItem>.NotFound("Caisse introuvable.")
            : Outcome<RegisterItem>.Ok(row, id is null ? 201 : 200);
    }

    /// <summary>Every area with its tables, inactive ones included.</summary>
    public async Task<IReadOnlyList<AreaItem>> AreasAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var areas = (await db.QueryAsync<AreaItem>("""
            select id as Id, name as Name, sort_order as SortOrder, is_active as IsActive from dining_areas
            where tenant_id = @TenantId and establishment_id = @EstablishmentId order by sort_order, name
            """, new { user.TenantId, user.EstablishmentId })).ToList();
        // Tables are grouped by area id. A lookup returns an empty sequence for a missing key, so
        // an area without tables gets an empty list, never null. Tables whose area is not among
        // the loaded areas are not returned.
        var tables = (await db.QueryAsync<TableItem>($"""
            select {TableColumns} from dining_tables
            where tenant_id = @TenantId and establishment_id = @EstablishmentId order by sort_order, name
            """, new { user.TenantId, user.EstablishmentId })).ToLookup(t => t.AreaId);
        foreach (var area in areas) area.Tables = tables[area.Id].ToList();
        return areas;
    }

    public async Task<Outcome<AreaItem>> UpdateAreaAsync(CurrentUser user, Guid id, AreaUpdateRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 100) return Outcome<AreaItem>.BadRequest("Nom de salle obligatoire.");
        await using var db = await dataSource.OpenConnectionAsync();
        // Unlike tables, areas have no version increment here.
        var area = await db.QuerySingleOrDefaultAsync<AreaItem>("""
            update dining_areas set name = @name, sort_order = @SortOrder, is_active = @IsActive
            where id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId
            returning id as Id, name as Name, sort_order as SortOrder, is_active as IsActive
            """, new { id, name = r.Name.Trim(), r.SortOrder, r.IsActive, user.TenantId, user.EstablishmentId });
        return area is null ? Outcome<AreaItem>.NotFound("Salle introuvable.") : Outcome<AreaItem>.Ok(area);
    }

    public async Task<Outcome<TableItem>> UpdateTableAsync(CurrentUser user, Guid id, TableUpdateRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 50) return Outcome<TableItem>.BadRequest("Nom de table obligatoire.");
        // Capacity must be from 1 to 100 inclusive.
        if (r.Capacity is < 1 or > 100) return Outcome<TableItem>.BadRequest("Capacité invalide.");
        await using var db = await dataSource.OpenConnectionAsync();
        try
        {
            // Every update increments the table's version. The table may also move to another area
            // through AreaId.
            var table = await db.QuerySingleOrDefaultAsync<TableItem>($"""
                update dining_tables set area_id = @AreaId, name = @name, capacity = @Capacity, sort_order = @SortOrder,
                  is_active = @IsActive, version = version + 1
                where id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId
                returning {TableColumns}
                """, new { id, r.AreaId, name = r.Name.Trim(), r.Capacity, r.SortOrder, r.IsActive, user.TenantId, user.EstablishmentId });
            return table is null ? Outcome<TableItem>.NotFound("Table introuvable.") : Outcome<TableItem>.Ok(table);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A unique constraint in the database turns a duplicate table name into a conflict
            // rather than an error.
            return Outcome<TableItem>.Conflict("Une table porte déjà ce nom.");
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.ForeignKeyViolation)
        {
            // The foreign key on area_id rejects an AreaId that names no area.
            return Outcome<TableItem>.BadRequest("Salle inconnue.");
        }
    }

    /// <summary>True when the table is deleted; false when orders or reservations still reference it, so it is only deactivated.</summary>
    public async Task<Outcome<bool>> DeleteTableAsync(CurrentUser user, Guid id)
    {
        // Deletion is tried first. A foreign key violation, raised when other rows still reference
        // the table, falls back to deactivating it.
        await using var db = await dataSource.OpenConnectionAsync();
        var scope = new { id, user.TenantId, user.EstablishmentId };
        try
        {
            // Exactly one deleted row gives true; zero rows means the id is not in this
            // establishment.
            return await db.ExecuteAsync(
                    "delete from dining_tables where id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId", scope) == 1
                ? Outcome<bool>.Ok(true) : Outcome<bool>.NotFound("Table introuvable.");
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.ForeignKeyViolation)
        {
            // Deactivation also increments the version, like any other table change.
            await db.ExecuteAsync(
                "update dining_tables set is_active = false, version = version + 1 where id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId",
                scope);
            return Outcome<bool>.Ok(false);
        }
    }

    /// <summary>Deletes the area and its tables; when one of them is still referenced, deactivates them all instead (false).</summary>
    public async Task<Outcome<bool>> DeleteAreaAsync(CurrentUser user, Guid id)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        var scope = new { id, user.TenantId, user.EstablishmentId };
        try
        {
            // The transaction is declared inside the try block, so it is disposed, rolling back
            // the partial delete, before the catch runs. The deactivation below then runs without
            // it.
            await using var tx = await db.BeginTransactionAsync();
            await db.ExecuteAsync(
                "delete from dining_tables where area_id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId", scope, tx);
            // The tables are deleted before the area. When the area is not found, the method
            // returns without committing, and disposing the transaction rolls back the table
            // delete.
            if (await db.ExecuteAsync(
                    "delete from dining_areas where id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId", scope, tx) != 1)
                return Outcome<bool>.NotFound("Salle introuvable.");
            await tx.CommitAsync();
            return Outcome<bool>.Ok(true);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.ForeignKeyViolation)
        {
            // Both statements run in one command. The area is only flagged inactive, while its
            // tables are also given a version increment.
            await db.ExecuteAsync("""
                update dining_areas set is_active = false where id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId;
                update dining_tables set is_active = false, version = version + 1
                where area_id = @id and tenant_id = @TenantId and establishment_id = @EstablishmentId;
                """, scope);
            return Outcome<bool>.Ok(false);
        }
    }

    // ---------- helpers

    private const string TableColumns =
        "id as Id, area_id as AreaId, name as Name, capacity as Capacity, sort_order as SortOrder, is_active as IsActive, status as Status";

    /// <summary>
    /// Anchored at both ends, so extra characters before or after the colour fail the match.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex Hex();

    /// <summary>
    /// Shared path for the modules and brand writes: an unconditional merge, an audit entry whose
    /// details are the patch itself, and a view read before the commit.
    /// </summary>
    private async Task<Outcome<SettingsView>> WriteAsync(CurrentUser user, object patch, string action)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        await PatchAsync(db, tx, user, patch);
        await AuditWriter.WriteAsync(db, tx, action, user.TenantId, user.EstablishmentId, user.UserId,
            "establishment", user.EstablishmentId, patch);
        var view = await ViewAsync(db, tx, user);
        await tx.CommitAsync();
        return Outcome<SettingsView>.Ok(view);
    }

    /// <summary>Merges <paramref name="patch"/> (camelCase) into the settings; false when <paramref name="expectedVersion"/> is stale.</summary>
    internal static async Task<bool> PatchAsync(NpgsqlConnection db, NpgsqlTransaction tx, CurrentUser user, object patch,
        long? expectedVersion = null)
    {
        // Creates the row when it is missing, so the update below has a row to match; on conflict
        // do nothing makes this a no-op otherwise.
        await db.ExecuteAsync("insert into establishment_settings(establishment_id) values (@EstablishmentId) on conflict do nothing",
            new { user.EstablishmentId }, tx);
        // jsonb || is a shallow merge: each top-level key in the patch replaces the stored value,
        // and other keys stay. For example, {"modules":["a"],"tax":{…}} merged with
        // {"modules":["b"]} gives modules ["b"] and leaves tax untouched. Casting @expectedVersion
        // lets a null parameter turn the version check off. The method returns true only when
        // exactly one row was updated.
        return await db.ExecuteAsync("""
            update establishment_settings set settings = settings || cast(@json as jsonb), version = version + 1, updated_at = now()
            where establishment_id = @EstablishmentId and (cast(@expectedVersion as bigint) is null or version = @expectedVersion)
            """, new { user.EstablishmentId, json = JsonSerializer.Serialize(patch, JsonSerializerOptions.Web), expectedVersion }, tx) == 1;
    }

    /// <summary>
    /// Inserts the settings row if it is missing, then reads it joined to the caller's
    /// establishment, locking only the settings row. QuerySingleAsync throws when the establishment
    /// does not belong to the caller's tenant.
    /// </summary>
    private static async Task<(StoredSettings Stored, long Version, string Name)> LoadAsync(
        NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user)
    {
        await db.ExecuteAsync("insert into establishment_settings(establishment_id) values (@EstablishmentId) on conflict do nothing",
            new { user.EstablishmentId }, tx);
        var row = await db.QuerySingleAsync<SettingsRow>("""
            select e.tenant_id as TenantId, e.name as Name, s.settings::text as Settings, s.version as Version
            from establishments e join establishment_settings s on s.establishment_id = e.id
            where e.id = @EstablishmentId and e.tenant_id = @TenantId
            for update of s
            """, new { user.EstablishmentId, user.TenantId }, tx);
        return (Parse(row.Settings), row.Version, row.Name);
    }

    /// <summary>
    /// Missing keys get defaults: an empty business type, new receipt and tax records and no
    /// modules. Brand stays null when none is stored.
    /// </summary>
    private static async Task<SettingsView> ViewAsync(NpgsqlConnection db, NpgsqlTransaction? tx, CurrentUser user)
    {
        var (s, version, name) = await LoadAsync(db, tx, user);
        return new SettingsView(name, s.BusinessType ?? "", s.Receipt ?? new ReceiptSettings(), s.PreparationAutoPrint,
            version, s.Tax ?? new TaxSettings(), s.Modules ?? [], s.Brand, LogoUrl(user.EstablishmentId, s, version));
    }

    /// <summary>
    /// Putting the version in the query string changes the URL after every settings write, so an
    /// image cached under an older URL is not reused.
    /// </summary>
    private static string? LogoUrl(Guid establishmentId, StoredSettings s, long version) =>
        s.Logo?.Path is null ? null : $"/api/v1/establishments/{establishmentId}/logo?v={version}";

    /// <summary>
    /// Null text is parsed as "{}". The web options match camelCase keys without regard to case. A
    /// stored JSON null yields fresh empty settings.
    /// </summary>
    private static StoredSettings Parse(string? json) =>
        JsonSerializer.Deserialize<StoredSettings>(json ?? "{}", JsonSerializerOptions.Web) ?? new StoredSettings();

    /// <summary>
    /// Stored under the "logo" key with camelCase names; GetLogoAsync reads its "path" directly in
    /// SQL.
    /// </summary>
    private sealed record LogoStored(string Path, string? Raster, int RasterWidthBytes, int RasterHeight);

    /// <summary>
    /// Mirrors the stored JSON keys. Keys that are absent stay null, or false for
    /// preparationAutoPrint.
    /// </summary>
    private sealed class StoredSettings
    {
        public string? BusinessType { get; set; }
        public bool PreparationAutoPrint { get; set; }
        public ReceiptSettings? Receipt { get; set; }
        public TaxSettings? Tax { get; set; }
        public string[]? Modules { get; set; }
        public BrandSettings? Brand { get; set; }
        public LogoStored? Logo { get; set; }
    }

    /// <summary>
    /// Settings is nullable because BrandAsync's left join returns no document for an establishment
    /// without a settings row.
    /// </summary>
    private sealed class SettingsRow
    {
        public Guid TenantId { get; set; }
        public string Name { get; set; } = "";
        public string? Settings { get; set; }
        public long Version { get; set; }
    }
}
