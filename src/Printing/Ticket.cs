using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Melvavel.LocalApi.Printing;

/// <summary>
/// Ce que porte un ticket imprimé, reçu de vente ou bon de préparation : le JSON que les navigateurs
/// impriment, et la source du texte ESC/POS des imprimantes thermiques.
/// </summary>
public sealed class Ticket
{
    public string Kind { get; set; } = "receipt";
    public string Title { get; set; } = "";
    public List<string> Header { get; set; } = [];
    public string? Template { get; set; }
    public string? Number { get; set; }
    public string Date { get; set; } = "";
    public string? By { get; set; }
    public string? Customer { get; set; }
    public bool Duplicate { get; set; }
    public List<TicketLine> Lines { get; set; } = [];
    public List<TicketAmount> Totals { get; set; } = [];
    public List<TicketAmount> Payments { get; set; } = [];
    public List<string> Footer { get; set; } = [];

    /// <summary>
    /// L'en-tête d'un reçu : le modèle, ses {name}, {address} et {phone} remplis, sinon l'adresse et le téléphone
    /// (s'il n'est pas vide) sous le titre.
    /// </summary>
    public void SetHead(string? address, string? phone, string? template)
    {
        Template = template?.Replace("{name}", Title).Replace("{address}", address).Replace("{phone}", phone);
        Header = [.. new[] { address, string.IsNullOrWhiteSpace(phone) ? null : "Tél. " + phone }.OfType<string>().Where(s => s.Trim() != "")];
    }

    /// <summary>Au chargement : page de code PC858 disponible.</summary>
    [ModuleInitializer]
    internal static void Register() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Colonnes de texte en police A : 32 sur du 58 mm, 48 sur du 80 mm.</summary>
    public static int Columns(int paperWidth) => paperWidth == 58 ? 32 : 48;

    /// <summary>Le ticket en texte brut sur <paramref name="columns"/> colonnes.</summary>
    public string ToText(int columns)
    {
        var sb = new StringBuilder();
        void Add(string s) { foreach (var part in Wrap(s, columns)) sb.Append(part).Append('\n'); }
        void Center(string s) { foreach (var part in Wrap(s, columns)) sb.Append(new string(' ', (columns - part.Length) / 2)).Append(part).Append('\n'); }
        // A right part that does not fit beside the left one goes to its own line, right-aligned.
        void Pair(string left, string right)
        {
            if (left.Length + right.Length < columns) { Add(left + right.PadLeft(columns - left.Length)); return; }
            Add(left);
            Add(right.PadLeft(columns));
        }
        var dash = new string('-', columns);

        // A template, when set, is the header in place of the title and its lines; its blank lines are left out.
        if (string.IsNullOrWhiteSpace(Template)) { Center(Title.ToUpperInvariant()); foreach (var h in Header) Center(h); }
        else foreach (var h in Template.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)) Center(h);
        if (Duplicate) Center("*** DUPLICATA ***");
        Add(dash);
        Pair(Number ?? "", Date);
        if (By is not null) Add((Kind == "receipt" ? "Servi par : " : "Par : ") + By);
        if (Customer is not null) Add("Client : " + Customer);
        Add(dash);
        foreach (var l in Lines)
        {
            // Receipt lines carry prices; preparation lines are only "qty x name".
            if (l.Total is { } total)
            {
                Add(l.Name);
                Pair($"  {Qty(l.Quantity)} x {Amount(l.UnitPrice ?? 0)}", Amount(total));
            }
            else Add($"{Qty(l.Quantity)} x {l.Name}");
            if (l.Detail is not null) Add("  " + l.Detail);
        }
        if (Totals.Count + Payments.Count > 0) Add(dash);
        foreach (var t in Totals.Concat(Payments)) Pair(t.Label, Amount(t.Amount));
        if (Footer.Count > 0) Add(dash);
        foreach (var f in Footer) Center(f);
        return sb.ToString();
    }

    /// <summary>
    /// Octets ESC/POS : initialisation, page de code PC858 (accents et €), logo raster éventuel centré,
    /// texte, avance, coupe, puis impulsion du tiroir-caisse si demandée.
    /// </summary>
    public byte[] ToEscPos(int paperWidth, bool drawer, byte[]? logo)
    {
        var bytes = new List<byte> { 0x1B, 0x40, 0x1B, 0x74, 19 };
        if (logo is { Length: > 0 }) bytes.AddRange([0x1B, 0x61, 1, .. logo, 0x0A, 0x1B, 0x61, 0]);
        bytes.AddRange(Encoding.GetEncoding(858).GetBytes(ToText(Columns(paperWidth))));
        bytes.AddRange([0x1B, 0x64, 4, 0x1D, 0x56, 1]);
        if (drawer) bytes.AddRange([0x1B, 0x70, 0, 25, 250]);
        return [.. bytes];
    }

    /// <summary>Montants en unités avec espace des milliers : 12500 donne « 12 500 », 2.5 donne « 2.5 ».</summary>
    internal static string Amount(decimal v) => v.ToString("#,0.##", CultureInfo.InvariantCulture).Replace(',', ' ');
    private static string Qty(decimal q) => q.ToString("0.##", CultureInfo.InvariantCulture);

    private static IEnumerable<string> Wrap(string s, int columns)
    {
        if (s.Length == 0) yield return "";
        for (var i = 0; i < s.Length; i += columns) yield return s.Substring(i, Math.Min(columns, s.Length - i));
    }
}

public sealed record TicketLine(string Name, decimal Quantity, decimal? UnitPrice = null, decimal? Total = null, string? Detail = null);
public sealed record TicketAmount(string Label, decimal Amount);
