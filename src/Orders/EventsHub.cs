using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Melvavel.LocalApi.Orders;

/// <summary>
/// Canal temps réel par groupe d'établissement : chaque appareil du commerce rejoint le groupe
/// de son boutique depuis l'eid de son jeton, et reçoit « quelque chose a changé — relis ».
/// </summary>
[Authorize]
public sealed class EventsHub : Hub
{
  /// <summary>
  /// Both the hub and LiveEvents build group names here, so a connection and a publish for the same
  /// establishment meet in the same group.
  /// </summary>
  public static string Group(Guid establishmentId) => $"estab:{establishmentId}";

  public override async Task OnConnectedAsync()
  {
    // A token without a valid eid GUID still connects but joins no group, so it receives no
    // events.
    if (Context.User?.FindFirst("eid")?.Value is { } eid && Guid.TryParse(eid, out var estab))
      await Groups.AddToGroupAsync(Context.ConnectionId, Group(estab));
    await base.OnConnectedAsync();
  }
}

/// <summary>Diffusion d'événements temps réel aux postes d'un commerce.</summary>
public sealed class LiveEvents(IHubContext<EventsHub> hub, ILogger<LiveEvents> logger)
{
  /// <summary>
  /// Signal vivant : une commande partie en cuisine, son état entièrement servi, une livraison
  /// passée, la caisse qui change. Non fatal : l'appli reste fonctionnelle sans (polling + rafraîchissement).
  /// </summary>
  public async Task PublishAsync(Guid establishmentId, LiveEvent e)
  {
    // A send failure is only logged, never rethrown, so a state change that has already committed
    // is not reported to its caller as failed.
    try { await hub.Clients.Group(EventsHub.Group(establishmentId)).SendAsync("event", e); }
    catch (Exception ex) { logger.LogWarning(ex, "Diffusion temps réel impossible ({Type})", e.Type); }
  }
}
