using System;

namespace Melvavel.LocalApi.Sync;

/// <summary>
/// État de la synchronisation pour l'onglet dédié du tableau de bord.
/// </summary>
public sealed record SyncStatus(
    bool Configured,
    string? CentralUrl,
    Guid? SiteId,
    string? Status,
    DateTime? ActivatedAt,
    DateTime? LastPushAt,
    DateTime? LastPullAt,
    string? LastError,
    DateTime? LastErrorAt,
    int Pending,
    int Failed,
    int SentToday,
    DateTime? OldestPendingAt);
