/*
 * Validates and records one payment against a sale, inside a transaction the caller supplies.
 * Validate checks the input's shape without touching the database; EnsureOpenSessionAsync checks a
 * cash session and share-locks it; RecordAsync caps the amount at the unpaid remainder and inserts
 * the payment. Cash payments are confirmed at once, write a cash movement and raise the sale's
 * paid total and version. Other methods are stored pending and leave the sale row unchanged.
 * Business errors come back as messages, not exceptions.
 */
using Dapper;
using Npgsql;

namespace Melvavel.LocalApi.Sales;

/// <summary>
/// Enregistrement d'un paiement sur une vente.
/// Espèces  : session de caisse requise (encaissement immédiat 'confirmed' + mouvement 'sale_cash' + totaux vente).
/// Non-espèces : paiement 'pending' (confirmation manuelle) ; les agrégats ne changent qu'à la confirmation.
/// Le montant est stocké tel quel, sans arrondi.
/// </summary>
public sealed record PaymentInput(string Method, decimal Amount,
    decimal? AmountTendered = null, string? ProviderReference = null);

public sealed record PaymentRecorded(Guid PaymentId, string Method, decimal Amount,
    string Status, decimal? ChangeGiven);

internal static class PaymentRecorder
{
    /// <summary>
    /// Matched case-sensitively by Validate, so "Cash" is rejected.
    /// </summary>
    public static readonly string[] Methods = ["cash", "mobile_money", "card", "credit", "other"];

    /// <summary>
    /// Dapper fills these by the column aliases in the queries below.
    /// </summary>
    private sealed class SessionLockRow { public string Status { get; set; } = ""; public Guid OpenedBy { get; set; } }
    private sealed class SaleTotalsRow { public decimal GrandTotal { get; set; } public decimal Committed { get; set; } }

    /// Validation lexicale. Retourne un message d'erreur, ou null si OK.
    public static string? Validate(PaymentInput? p)
    {
        if (p is null || string.IsNullOrWhiteSpace(p.Method))
            return "Paiement invalide.";
        if (!Methods.Contains(p.Method))
            return $"Mode de paiement inconnu : {p.Method}.";
        // Rejects values with more than two decimal places: 10.5 passes, 10.005 fails.
        if (p.Amount <= 0 || decimal.Round(p.Amount, 2) != p.Amount)
            return "Montant de paiement invalide.";
        if (p.AmountTendered is not null)
        {
            // Tendered cash must cover the payment, or the change would be negative.
            if (p.Method != "cash") return "Le montant remis ne concerne que les espèces.";
            if (p.AmountTendered < p.Amount) return "Montant remis inférieur au montant payé.";
            if (decimal.Round(p.AmountTendered.Value, 2) != p.AmountTendered) return "Montant remis invalide.";
        }
        if (p.ProviderReference is { Length: > 150 }) return "Référence de paiement trop longue.";
        return null;
    }

    /// La session de caisse doit appartenir à l'utilisateur appelant et être ouverte.
    /// Verrou de partage (FOR SHARE) posé sur la session, tenu jusqu'à la fin de la transaction.
    public static async Task<string?> EnsureOpenSessionAsync(NpgsqlConnection db, NpgsqlTransaction tx,
        Guid sessionId, Guid establishmentId, Guid userId)
    {
        // A session from another establishment is reported the same way as a missing one.
        var s = await db.QuerySingleOrDefaultAsync<SessionLockRow>(
            """
            select status as Status, opened_by as OpenedBy from cash_sessions
            where id = @sessionId and establishment_id = @establishmentId
            for share
            """, new { sessionId, establishmentId }, tx);
        // Checks run in order: missing, then closed, then owned by someone else.
        if (s is null) return "Session de caisse introuvable.";
        if (s.Status != "open") return "Session de caisse clôturée.";
        if (s.OpenedBy != userId) return "Cette session de caisse appartient à un autre utilisateur.";
        return null;
    }

    /// (record, erreur-métier) — erreur non null ⇒ 422 ; sinon record. Exceptions ⇒ 500.
    public static async Task<(PaymentRecorded? Record, string? Error)>
        RecordAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid tenantId, Guid establishmentId,
                    Guid userId, Guid saleId, Guid? cashSessionId, PaymentInput p, string idempotencyKey)
    {
        // Pending payments count as committed, so an unconfirmed card payment still reserves its
        // share. QuerySingleAsync throws if the sale does not exist.
        var sale = await db.QuerySingleAsync<SaleTotalsRow>(
            """
            select s.grand_total as GrandTotal,
                   coalesce((select sum(amount) from payments
                             where sale_id = s.id and status in ('pending','confirmed')), 0) as Committed
            from sales s where s.id = @saleId
            """, new { saleId }, tx);
        var remaining = sale.GrandTotal - sale.Committed;
        // With a grand total of 10000 and 6000 committed, 4000 remains and a 4500 payment is
        // refused; "0.##" prints 4000 as "4000" and 12.5 as "12.5".
        if (p.Amount > remaining)
            return (null, $"Paiement supérieur au reste à payer ({remaining.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} FCFA).");

        var isCash = p.Method == "cash";
        // Only presence is checked here; openness and ownership are checked by
        // EnsureOpenSessionAsync.
        if (isCash && cashSessionId is null)
            return (null, "Un paiement en espèces exige une session de caisse ouverte.");

        var status = isCash ? "confirmed" : "pending";
        // Null when no tendered amount is given; tendering 5000 for 3500 gives 1500.
        decimal? change = p.AmountTendered - p.Amount;
        var paymentId = Guid.NewGuid();

        // confirmed_at gets now() for cash and null otherwise, because the case has no else
        // branch.
        await db.ExecuteAsync(
            """
            insert into payments(id, tenant_id, establishment_id, sale_id, method, amount, status, provider_reference,
                                 idempotency_key, received_by, cash_session_id, confirmed_at, amount_tendered, change_given)
            values (@paymentId, @tenantId, @establishmentId, @saleId, @Method, @Amount, @status, @ProviderReference,
                    @idempotencyKey, @userId, @cashSessionId, case when @isCash then now() end, @AmountTendered, @change)
            """, new
            {
                paymentId, tenantId, establishmentId, saleId, p.Method, p.Amount, status,
                p.ProviderReference, idempotencyKey, userId, cashSessionId, isCash,
                p.AmountTendered, change
            }, tx);

        if (isCash)
        {
            await db.ExecuteAsync(
                """
                insert into cash_movements(id, cash_session_id, movement_type, amount, reason, source_id, created_by)
                values (@id, @cashSessionId, 'sale_cash', @Amount, 'Vente', @paymentId, @userId)
                """, new { id = Guid.NewGuid(), cashSessionId, p.Amount, paymentId, userId }, tx);

            // In PostgreSQL the right-hand sides read the old row, so with 6000 paid, a 4000
            // payment and a total of 10000 the status becomes 'paid'.
            await db.ExecuteAsync(
                """
                update sales set
                  amount_paid = amount_paid + @Amount,
                  payment_status = case when amount_paid + @Amount >= grand_total then 'paid' else 'partial' end,
                  version = version + 1
                where id = @saleId
                """, new { p.Amount, saleId }, tx);
        }

        // Change is echoed back for the caller to show; it is null for non-cash payments.
        return (new PaymentRecorded(paymentId, p.Method, p.Amount, status, change), null);
    }
}
