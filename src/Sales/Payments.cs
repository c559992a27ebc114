/*
 * Records a payment against a sale once per idempotency key. RecordAsync checks the key and the
 * payment input, then RecordOnceAsync works in one transaction: it returns an earlier payment with
 * the same sale and key if there is one, locks the sale, checks its status and any cash session,
 * then writes the payment, an outbox event and an audit entry and reads the result back. If a
 * concurrent request trips the unique constraint on sale and key, the stored payment is read back
 * and returned as a replay with status 200.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Sales;

public sealed record PaymentResponse(
    Guid PaymentId, Guid SaleId, string Method, decimal Amount, string Status,
    decimal? ChangeGiven, decimal SaleAmountPaid, string SalePaymentStatus, bool Replay);

public sealed class PaymentService(NpgsqlDataSource dataSource)
{
    /// <summary>
    /// Only a unique violation on this constraint is treated as a replay; a unique violation on any
    /// other constraint propagates.
    /// </summary>
    private const string IdempotencyConstraint = "payments_sale_id_idempotency_key_key";

    public async Task<Outcome<PaymentResponse>> RecordAsync(SaleContext context, RecordPaymentRequest r)
    {
        // The key must be non-blank and at most 150 characters, so a whitespace-only key is
        // rejected.
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 150)
        {
            return Outcome<PaymentResponse>.BadRequest("IdempotencyKey obligatoire (150 caractères maximum).");
        }

        var input = new PaymentInput(r.Method, r.Amount, r.AmountTendered, r.ProviderReference);
        var error = PaymentRecorder.Validate(input);
        if (error is not null) return Outcome<PaymentResponse>.BadRequest(error);

        try
        {
            return await RecordOnceAsync(context, r, input);
        }
        catch (PostgresException ex)
            when (ex.SqlState == PostgresErrorCodes.UniqueViolation && ex.ConstraintName == IdempotencyConstraint)
        {
            // A concurrent request already recorded this payment: idempotent replay.
            await using var db = await dataSource.OpenConnectionAsync();
            // The failed transaction's connection has been disposed, so the lookup runs on a fresh
            // connection with no transaction.
            var existing = await FindExistingAsync(db, null, context, r);
            // If no matching row is visible, for example because it belongs to another tenant or
            // establishment, the original exception is rethrown.
            if (existing is null) throw;
            return Outcome<PaymentResponse>.Ok(existing, 200);
        }
    }

    private async Task<Outcome<PaymentResponse>> RecordOnceAsync(SaleContext context, RecordPaymentRequest r, PaymentInput input)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();

        // This check comes before the sale lock and the status check, so a retried request gets
        // the stored payment back as a replay even if the sale no longer accepts payments.
        var existing = await FindExistingAsync(db, tx, context, r);
        if (existing is not null)
        {
            await tx.CommitAsync();
            return Outcome<PaymentResponse>.Ok(existing, 200);
        }

        // The row lock holds until commit, so concurrent payments on the same sale run one after
        // another.
        var status = await db.QuerySingleOrDefaultAsync<string?>(
            """
            select status from sales
            where id = @SaleId and tenant_id = @TenantId and establishment_id = @EstablishmentId
            for update
            """,
            new { r.SaleId, context.TenantId, context.EstablishmentId }, tx);
        if (status is null) return Outcome<PaymentResponse>.NotFound("Vente introuvable.");
        // Only confirmed or partially_refunded sales accept payments; any other status gives a
        // Conflict, and the uncommitted transaction is rolled back when it is disposed.
        if (status is not ("confirmed" or "partially_refunded")) return Outcome<PaymentResponse>.Conflict("Cette vente n'accepte plus de paiement.");

        string? sessionError = null;
        // The cash session is checked only when the request names one.
        if (r.CashSessionId is Guid sessionId)
        {
            sessionError = await PaymentRecorder.EnsureOpenSessionAsync(db, tx, sessionId, context.EstablishmentId, context.UserId);
            if (sessionError is not null) return Outcome<PaymentResponse>.BadRequest(sessionError);
        }

        var (payment, error) = await PaymentRecorder.RecordAsync(
            db, tx, context.TenantId, context.EstablishmentId, context.UserId,
            r.SaleId, r.CashSessionId, input, r.IdempotencyKey);
        if (error is not null) return Outcome<PaymentResponse>.BadRequest(error);

        // The outbox row is written in the same transaction, so the event exists only if the
        // payment commits; aggregate_version is always 1 for a new payment.
        await db.ExecuteAsync(
            """
            insert into sync_outbox(event_id, tenant_id, establishment_id, event_type,
                aggregate_type, aggregate_id, aggregate_version, payload)
            values (@eventId, @TenantId, @EstablishmentId, 'payment.recorded', 'payment', @PaymentId, 1, cast(@payload as jsonb))
            """,
            new
            {
                eventId = Guid.NewGuid(),
                context.TenantId,
                context.EstablishmentId,
                payment.PaymentId,
                payload = System.Text.Json.JsonSerializer.Serialize(new
                {
                    payment.PaymentId,
                    saleId = r.SaleId,
                    method = payment.Method,
                    amount = payment.Amount,
                    status = payment.Status
                })
            }, tx);
        await AuditWriter.WriteAsync(
            db, tx, "payment.record", context.TenantId, context.EstablishmentId, context.UserId,
            "payment", payment.PaymentId,
            new { sale_id = r.SaleId, method = payment.Method, amount = payment.Amount, status = payment.Status });

        // The payment is read back through the same query so the response carries the sale's
        // updated amount paid and payment status; that query marks rows as replays, so Replay is
        // reset to false for the 201 response.
        var response = await FindExistingAsync(db, tx, context, r);
        await tx.CommitAsync();
        return Outcome<PaymentResponse>.Ok(response! with { Replay = false }, 201);
    }

    /// <summary>
    /// Finds the payment by sale and key within the tenant and establishment, joined to its sale
    /// for the totals; returns null when none exists.
    /// </summary>
    private static async Task<PaymentResponse?> FindExistingAsync(
        NpgsqlConnection db, NpgsqlTransaction? tx, SaleContext context, RecordPaymentRequest r)
    {
        var row = await db.QuerySingleOrDefaultAsync<PaymentRow>(
            """
            select p.id as PaymentId, p.sale_id as SaleId, p.method as Method, p.amount as Amount, p.status as Status,
                   p.change_given as ChangeGiven, s.amount_paid as SaleAmountPaid, s.payment_status as SalePaymentStatus
            from payments p join sales s on s.id = p.sale_id
            where p.sale_id = @SaleId and p.idempotency_key = @IdempotencyKey
              and p.tenant_id = @TenantId and p.establishment_id = @EstablishmentId
            """,
            new { r.SaleId, r.IdempotencyKey, context.TenantId, context.EstablishmentId }, tx);
        return row is null
            ? null
            : new PaymentResponse(row.PaymentId, row.SaleId, row.Method, row.Amount, row.Status,
                row.ChangeGiven, row.SaleAmountPaid, row.SalePaymentStatus, true);
    }

    /// <summary>
    /// Dapper fills these properties from the column aliases in FindExistingAsync's query, so
    /// renaming one requires changing the other.
    /// </summary>
    private sealed class PaymentRow
    {
        public Guid PaymentId { get; set; }
        public Guid SaleId { get; set; }
        public string Method { get; set; } = "";
        public decimal Amount { get; set; }
        public string Status { get; set; } = "";
        public decimal? ChangeGiven { get; set; }
        public decimal SaleAmountPaid { get; set; }
        public string SalePaymentStatus { get; set; } = "";
    }
}
