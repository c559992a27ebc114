using Dapper;
using Microsoft.AspNetCore.DataProtection;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;

namespace Melvavel.LocalApi.Security;

/// <summary>État TOTP d'un compte (l'administration voit s'il est activé et quand).</summary>
public sealed record MfaStatus(bool Enabled, DateTime? EnabledAt, bool Recommended);

/// <summary>Secret + otpauth:// à embarquer dans un QR code.</summary>
public sealed record MfaSetup(string Secret, string OtpAuthUri, string Account);

/// <summary>Code affiché par l'application, pour confirmer l'activation.</summary>
public sealed record MfaCodeRequest(string Code);

/// <summary>Désactivation : mot de passe et code en cours.</summary>
public sealed record MfaDisableRequest(string? Password, string Code);

/// <summary>
/// Double authentification (TOTP, RFC 6238) pour les comptes sensibles.
/// Tout est opt-in : aucun compte n'est forcé, donc rien ne peut se verrouiller — sauf le rail
/// d'urgence `thyrka mfa reset` côté serveur. Le secret partagé est protégé par Data Protection ;
/// un code n'est valable qu'une fois (anti-rejeu via la dernière étape utilisée).
/// </summary>
public sealed class MfaService
{
    private readonly NpgsqlDataSource dataSource;
    // Nom d'émetteur ASCII pour le QR : certaines apps anciennes (FreeOTP) mangent l'accent.
    private const string Issuer = "THYRKA";
    private readonly IDataProtector protector;

    public MfaService(NpgsqlDataSource dataSource, IDataProtectionProvider protection)
    {
        this.dataSource = dataSource;
        // The purpose string isolates these payloads. Changing it makes every stored secret fail
        // to unprotect.
        protector = protection.CreateProtector("Melvavel.Mfa.v1");
    }

    internal string Protect(string secret) => protector.Protect(secret);
    internal string Unprotect(string value) => protector.Unprotect(value);

    /// <summary>Le compte porte au moins une permission d'administration → MFA recommandé.</summary>
    internal static bool IsSensitive(IEnumerable<string> permissions) => permissions.Any(p =>
        p == "establishment.manage"
        || p == "user.manage"
        || p == "tenant.manage"
        || p == "sale.void");

    public async Task<MfaStatus> StatusAsync(CurrentUser user, IEnumerable<string> permissions)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // A null activation time means the account is not enrolled. Recommended depends only on
        // the permissions passed in.
        var enabledAt = await db.ExecuteScalarAsync<DateTime?>(
            "select mfa_enabled_at from users where id = @UserId", new { user.UserId });
        return new MfaStatus(enabledAt is not null, enabledAt, IsSensitive(permissions));
    }

    /// <summary>Étape 1 : génère le secret et le met en attente (rien n'est exigé tant que non confirmé).</summary>
    public async Task<Outcome<MfaSetup>> SetupAsync(CurrentUser user)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // QuerySingleAsync throws if the user row is missing, so the caller is expected to exist.
        var row = await db.QuerySingleAsync<(string Username, DateTime? EnabledAt)>(
            "select username, mfa_enabled_at from users where id = @UserId", new { user.UserId });
        // A new secret is refused while one is active, so a live secret is never swapped out
        // without the checked disable path.
        if (row.EnabledAt is not null)
            return Outcome<MfaSetup>.Conflict("La double authentification est déjà active. Désactivez-la d'abord pour changer de téléphone.");

        var secret = Totp.NewSecret();
        // Each setup overwrites any earlier pending secret, so only the most recent QR code can be
        // confirmed. The secret is stored only in protected form.
        await db.ExecuteAsync(
            "update users set mfa_pending_secret = @value, updated_at = now() where id = @UserId",
            new { value = Protect(secret), user.UserId });
        var account = row.Username;
        return Outcome<MfaSetup>.Ok(new(secret, Totp.OtpAuthUri(Issuer, account, secret), account));
    }

    /// <summary>Étape 2 : confirmation par un code valide → l'activation est effective.</summary>
    public async Task<Outcome<MfaStatus>> EnableAsync(CurrentUser user, MfaCodeRequest r, HttpContext http)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        var pending = await db.ExecuteScalarAsync<string?>(
            "select mfa_pending_secret from users where id = @UserId for update", new { user.UserId }, tx);
        if (pending is null)
            return Outcome<MfaStatus>.BadRequest("Commencez par afficher le QR code de configuration.");
        // The row lock taken by "for update" keeps two concurrent confirmations from both
        // promoting the same pending secret. Passing null as the last step means no earlier code
        // is refused here; the accepted step is then stored so that this same code cannot be
        // replayed afterwards.
        if (!Totp.Verify(Unprotect(pending), r.Code, DateTimeOffset.UtcNow, null, out var step))
            return Outcome<MfaStatus>.BadRequest("Code incorrect. Vérifiez l'heure du téléphone et saisissez le code affiché.");

        await db.ExecuteAsync(
            """
            update users set mfa_secret = mfa_pending_secret, mfa_pending_secret = null, mfa_enabled_at = now(),
              mfa_last_step = @step, updated_at = now()
            where id = @UserId
            """, new { step, user.UserId }, tx);
        await AuditWriter.WriteAsync(db, tx, "auth.mfa_enabled", user.TenantId, user.EstablishmentId, user.UserId, "user", user.UserId, null, http);
        await tx.CommitAsync();
        // La confirmation par code est elle-même une preuve de présence d'un code valide.
        return Outcome<MfaStatus>.Ok(new MfaStatus(true, DateTime.UtcNow, true));
    }

    /// <summary>Désactivation volontaire : exige mot de passe ET code en cours (un accès de session seul ne suffit pas).</summary>
    public async Task<Outcome<MfaStatus>> DisableAsync(CurrentUser user, MfaDisableRequest r, HttpContext http)
    {
        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        var row = await db.QuerySingleAsync<(string PasswordHash, string? MfaSecret, long? MfaLastStep)>(
            "select password_hash, mfa_secret, mfa_last_step from users where id = @UserId for update",
            new { user.UserId }, tx);
        if (row.MfaSecret is null)
            return Outcome<MfaStatus>.BadRequest("La double authentification n'est pas active.");
        // Both checks must pass. A missing password becomes an empty string, so it fails the hash
        // check instead of throwing. Passing the stored last step makes a code already used for
        // sign-in or confirmation fail here.
        if (!SecretHasher.Verify(r.Password ?? "", row.PasswordHash)
            || !Totp.Verify(Unprotect(row.MfaSecret), r.Code, DateTimeOffset.UtcNow, row.MfaLastStep, out _))
        {   // Échec tracé : c'est un signal de sécurité à remonter en cas d'anomalie.
            // The failure is committed on purpose, so the audit row survives even though nothing
            // else changes.
            await AuditWriter.WriteAsync(db, tx, "auth.mfa_disable_failed", user.TenantId, user.EstablishmentId, user.UserId, null, null, null, http);
            await tx.CommitAsync();
            return Outcome<MfaStatus>.BadRequest("Mot de passe ou code incorrect.");
        }

        await ClearAsync(db, tx, user.UserId);
        await AuditWriter.WriteAsync(db, tx, "auth.mfa_disabled", user.TenantId, user.EstablishmentId, user.UserId, "user", user.UserId, null, http);
        await tx.CommitAsync();
        return Outcome<MfaStatus>.Ok(new MfaStatus(false, null, true));
    }

    /// <summary>Reset d'urgence par un administrateur de l'établissement : efface le secret, révoque les
    /// sessions du compte. Le mécanisme hors-bande reste `thyrka mfa reset` (perte de tous les accès).</summary>
    public async Task<Outcome<MfaStatus>> ResetAsync(CurrentUser admin, Guid userId, HttpContext http)
    {
        // Self-reset is refused so that clearing one's own codes still needs the password and
        // current code required by the disable path.
        if (userId == admin.UserId)
            return Outcome<MfaStatus>.BadRequest("Utilisez « Désactiver » pour votre propre compte.");

        await using var db = await dataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        // The target must belong to the admin's tenant and hold a role either with no
        // establishment or in the admin's establishment. Any other user is answered as not found,
        // so the reply does not reveal whether the account exists elsewhere.
        var target = await db.ExecuteScalarAsync<bool>(
            """
            select exists(select 1 from users u join user_roles ur on ur.user_id = u.id
              where u.id = @userId and u.tenant_id = @TenantId and (ur.establishment_id is null or ur.establishment_id = @EstablishmentId))
            """, new { userId, admin.TenantId, admin.EstablishmentId }, tx);
        if (!target) return Outcome<MfaStatus>.NotFound("Utilisateur introuvable.");

        await ClearAsync(db, tx, userId);
        // Revoking open sessions forces the user to sign in again after the secret is cleared.
        // Sessions already revoked keep their original revocation time.
        await db.ExecuteAsync(
            "update auth_sessions set revoked_at = now() where user_id = @userId and revoked_at is null",
            new { userId }, tx);
        await AuditWriter.WriteAsync(db, tx, "auth.mfa_reset", admin.TenantId, admin.EstablishmentId, admin.UserId,
            "user", userId, null, http);
        await tx.CommitAsync();
        return Outcome<MfaStatus>.Ok(new MfaStatus(false, null, true));
    }

    /// <summary>
    /// Clears the active secret, any pending secret, the activation time and the replay step
    /// together, so no half-configured state is left behind. The caller owns the transaction and
    /// the commit.
    /// </summary>
    private static Task ClearAsync(NpgsqlConnection db, NpgsqlTransaction tx, Guid userId) => db.ExecuteAsync(
        """
        update users set mfa_secret = null, mfa_pending_secret = null, mfa_enabled_at = null, mfa_last_step = null, updated_at = now()
        where id = @userId
        """, new { userId }, tx);
}
