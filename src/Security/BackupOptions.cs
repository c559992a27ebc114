namespace Melvavel.LocalApi.Security;

/// <summary>Section "Backups" : le dossier partagé avec le service de sauvegarde, et le seuil d'alerte.</summary>
public sealed class BackupOptions
{
    public string? Path { get; set; }
    /// <summary>Heures sans sauvegarde réussie avant que l'état passe en retard.</summary>
    public int AlertHours { get; set; } = 26;
}

/// <summary>Un fichier de sauvegarde chiffré du dossier.</summary>
public sealed record BackupFile(string Name, long Size, DateTime CreatedAt);
