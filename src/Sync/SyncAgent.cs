/*
 * Runs synchronization in the background: after a 10-second start delay, each pass creates a new
 * DI scope and calls SyncService.RunOnceAsync. A failed or thrown pass doubles the wait up to 300
 * seconds, and a clean pass resets it to the configured interval.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace Melvavel.LocalApi.Sync;

public sealed class SyncAgent : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<SyncOptions> _options;
    private readonly ILogger<SyncAgent> _logger;

    public SyncAgent(IServiceScopeFactory scopes, IOptions<SyncOptions> options, ILogger<SyncAgent> logger)
    { _scopes = scopes; _options = options; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When disabled, the service returns at once and no pass runs.
        if (!_options.Value.Enabled) return;
        // The interval is floored at 5 seconds, so a setting of 2 gives 5.
        var normal = TimeSpan.FromSeconds(Math.Max(5, _options.Value.IntervalSeconds));
        var delay = normal;
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Scoped services belong to this pass and are disposed when it ends.
                using var scope = _scopes.CreateScope();
                var r = await scope.ServiceProvider.GetRequiredService<SyncService>().RunOnceAsync(stoppingToken: stoppingToken);
                // With a 30-second interval, repeated errors wait 60, 120, 240, then 300 seconds.
                delay = r.Error == null ? normal : TimeSpan.FromSeconds(Math.Min(300, delay.TotalSeconds * 2));
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Agent de synchronisation : passage en échec"); delay = TimeSpan.FromSeconds(Math.Min(300, delay.TotalSeconds * 2)); }
            await Task.Delay(delay, stoppingToken);
        }
    }
}
