/*
 * Holds optional receipt text fields, plus a preview request whose paper width defaults to 80.
 */
namespace Melvavel.LocalApi.Settings;

public sealed record ReceiptSettings(string? Address = null, string? Phone = null, string? Footer = null, string? Template = null);

public sealed record ReceiptPreviewRequest(string Template, string Name, string Address, string Phone, string Footer, int PaperWidth = 80);
