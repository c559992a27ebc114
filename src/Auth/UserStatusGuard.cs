using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Melvavel.LocalApi.Auth;

/// <summary>
/// JWT bearer events: the hub token from the query string, and a token whose session was revoked,
/// expired or whose user was disabled is refused before it expires.
/// </summary>
public static class UserStatusGuard
{
    public static JwtBearerEvents JwtEvents() => new()
    {
        OnMessageReceived = ctx =>
        {
            // SignalR cannot send headers from a browser, so /hubs takes the token from
            // `access_token` in the query string.
            if (ctx.HttpContext.Request.Path.StartsWithSegments("/hubs"))
            {
                var token = ctx.Request.Query["access_token"].ToString();
                if (!string.IsNullOrEmpty(token)) ctx.Token = token;
            }
            return Task.CompletedTask;
        },
        OnTokenValidated = async ctx =>
        {
            var sid = ctx.Principal?.FindFirst("sid")?.Value;
            var dataSource = ctx.HttpContext.RequestServices.GetRequiredService<NpgsqlDataSource>();
            if (!Guid.TryParse(sid, out var sessionId) || !await AuthService.IsSessionActiveAsync(dataSource, sessionId))
                ctx.Fail("Session révoquée ou expirée.");
        },
    };
}
