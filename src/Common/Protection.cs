using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using System.Net;
using System.Threading.RateLimiting;

namespace Melvavel.LocalApi.Common;

/// <summary>
/// Protection du service sur le LAN : deux garde-fous.
///
/// En-têtes de relais : pris en compte seulement si melvavel.json « Proxy.Trusted » l'autorise.
///
/// Limiteur de tentatives : anti-devinette sur les routes d'identification. Une partition
/// fenêtre fixe par adresse distante, politiques nommées réutilisables par les domaines.
/// Adresse de boucle locale exemptée, activable depuis melvavel.json « Securite.LimiterTentatives ».
/// </summary>
public static class Protection
{
    public const string Connexion = "connexion";
    public const string Public = "public";

    public static void AddMelvavelProtection(this WebApplicationBuilder builder)
    {
        // Derrière un relais : celui-ci ajoute l'adresse réelle du terminal dans
        // X-Forwarded-For. RemoteIpAddress ne reçoit cet en-tête qu'autorisé explicitement
        // (melvavel.json "Proxy.Trusted") ; un poste reviendrait sinon à l'adresse du relais.
        if (builder.Configuration.GetValue<bool>("Proxy:Trusted"))
        {
            // The known proxies keep their default, loopback, so X-Forwarded-For is accepted only
            // from a relay on this host. ForwardLimit 1 reads only the last entry.
            builder.Services.Configure<ForwardedHeadersOptions>(o =>
            {
                o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
                o.ForwardLimit = 1; // un seul relais
            });
        }

        bool enabled = builder.Configuration.GetValue<bool>("Securite:LimiterTentatives");
        // When the key is absent, the limit is 10 per minute. The limiter stays off unless
        // LimiterTentatives is true.
        int perMinute = builder.Configuration.GetValue<int>("Securite:TentativesParMinute", 10);

        builder.Services.AddRateLimiter(o =>
        {
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            o.OnRejected = async (ctx, ct) =>
            {
                ctx.HttpContext.Response.ContentType = "application/json; charset=utf-8";
                // Sixty seconds matches the one-minute fixed window, so a client retrying after
                // this delay falls in a fresh window.
                ctx.HttpContext.Response.Headers.RetryAfter = "60";
                await ctx.HttpContext.Response.WriteAsync(
                    "{\"error\":\"Trop de tentatives depuis cette adresse : patientez une minute.\"}", ct);
            };
            o.AddPolicy(Connexion, http => Partition(http, enabled, perMinute));
            // The public policy allows half the login limit, with a floor of one. For example, 10
            // gives 5, and 1 gives 1 rather than 0.
            o.AddPolicy(Public, http => Partition(http, enabled, Math.Max(1, perMinute / 2)));
        });
    }

    public static void UseMelvavelProtection(this WebApplication app)
    {
        // This must run before UseRateLimiter so the partition sees the relayed terminal address
        // instead of the proxy's.
        if (app.Configuration.GetValue<bool>("Proxy:Trusted"))
            app.UseForwardedHeaders();
        // Après le routage (les endpoints portent leur [EnableRateLimiting] via l'attribut,
        // appliqué par le middleware au point où il se trouve dans le pipeline).
        app.UseRateLimiter();
    }

    private static RateLimitPartition<string> Partition(HttpContext http, bool enabled, int limit)
    {
        IPAddress? ip = http.Connection.RemoteIpAddress;
        // Disabled mode, an unknown address and loopback all share the unlimited "libre"
        // partition, so local calls are never throttled.
        if (!enabled || ip is null || IPAddress.IsLoopback(ip))
            return RateLimitPartition.GetNoLimiter("libre");

        // Each address string gets its own window. QueueLimit 0 rejects the excess request at once
        // instead of holding it.
        return RateLimitPartition.GetFixedWindowLimiter(ip.ToString(), _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = limit,
            Window = TimeSpan.FromMinutes(1),
            QueueLimit = 0,
            AutoReplenishment = true,
        });
    }
}
