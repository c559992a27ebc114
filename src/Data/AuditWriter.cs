/*
 * Writes one row into audit_logs, either on its own connection or inside a caller's connection and
 * transaction. The instance overload opens a connection and hands off to the static one, which
 * runs the single insert. Details go in as JSON text cast to jsonb, and the request's trace
 * identifier becomes the correlation id.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace Melvavel.LocalApi.Data;

/// <summary>
/// Ecrit une entree dans la table <c>audit_logs</c>.
/// </summary>
public sealed class AuditWriter(NpgsqlDataSource dataSource)
{
    /// <summary>Ecrit une entree, avec ses propres connexion/transaction.</summary>
    public async Task WriteAsync(
        string action,
        Guid? tenantId,
        Guid? establishmentId,
        Guid? userId,
        string? entityType = null,
        Guid? entityId = null,
        object? details = null,
        HttpContext? http = null)
    {
        // Awaiting the delegated insert keeps this connection open until the row is written, then
        // disposes it.
        await using var db = await dataSource.OpenConnectionAsync();
        // A null transaction makes the insert commit on its own.
        await WriteAsync(db, null, action, tenantId, establishmentId, userId, entityType, entityId, details, http);
    }

    /// <summary>Variante qui reutilise la connexion / transaction d'un appelant.</summary>
    public static Task WriteAsync(
        NpgsqlConnection db,
        NpgsqlTransaction? tx,
        string action,
        Guid? tenantId,
        Guid? establishmentId,
        Guid? userId,
        string? entityType = null,
        Guid? entityId = null,
        object? details = null,
        HttpContext? http = null)
    {
        const string sql = """
            insert into audit_logs(id, tenant_id, establishment_id, user_id, action, entity_type, entity_id,
                                   details, correlation_id)
            values (@id, @tenantId, @establishmentId, @userId, @action, @entityType, @entityId,
                    cast(@details as jsonb), @correlationId)
            """;
        // Passing tx ties the audit row to the caller's transaction, so a rollback discards it
        // too; null details or http store SQL nulls.
        return db.ExecuteAsync(sql, new
        {
            id = Guid.NewGuid(),
            tenantId,
            establishmentId,
            userId,
            action,
            entityType,
            entityId,
            details = details is null ? null : JsonSerializer.Serialize(details),
            correlationId = http?.TraceIdentifier
        }, tx);
    }
}
