/*
 * Plain data shapes for printers, print jobs and the requests that create a printer or report a
 * print outcome, holding values and defaults only.
 */
namespace Melvavel.LocalApi.Printing;

/// <summary>Принтер.</summary>
public sealed class PrinterDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string Connection { get; set; } = "";
    public string? Host { get; set; }
    public int? Port { get; set; }
    public int PaperWidth { get; set; }
    public bool OpenCashDrawer { get; set; }
}

/// <summary>Задание печати.</summary>
public sealed class PrintJobDto
{
    public Guid Id { get; set; }
    public string DocumentType { get; set; } = "";
    public Guid SourceId { get; set; }
    public string? DocumentNumber { get; set; }
    public int CopyNumber { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// A new job starts with connection "browser" and paper width 80 unless these are set.
    /// </summary>
    public string Connection { get; set; } = "browser";
    public int PaperWidth { get; set; } = 80;
    public int Attempts { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// Both printer fields are nullable, so a job can exist with no printer assigned.
    /// </summary>
    public Guid? PrinterId { get; set; }
    public string? PrinterName { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? PrintedAt { get; set; }

    public Ticket? Ticket { get; set; }

    public string? Text { get; set; }
    public string? LogoUrl { get; set; }
}

/// <summary>
/// Only the first three arguments are required; omitted ones give no host or port, paper width 80
/// and no cash drawer opening.
/// </summary>
public sealed record CreatePrinterRequest(
    string Name,
    string Role,
    string Connection,
    string? Host = null,
    int? Port = null,
    int PaperWidth = 80,
    bool OpenCashDrawer = false);

/// <summary>
/// Error defaults to null, so a success can be reported with the flag alone.
/// </summary>
public sealed record PrintResultRequest(bool Success, string? Error = null);
