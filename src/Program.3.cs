/*
 * Builds and runs the local point-of-sale API host. It registers one shared PostgreSQL data
 * source, singleton helpers, per-request domain services, typed HTTP clients and a background sync
 * loop. It sets up JWT bearer authentication, in which every validated token is also checked
 * against its session in the database, and authorization policies based on "perm" claims. After
 * the build, it puts forwarded-header handling first in the pipeline and starts a background task
 * that keeps retrying database preparation until it succeeds. It then orders the middleware and
 * maps the minimal-API endpoints. Most endpoints turn the caller's claims into a CurrentUser and
 * pass it to a scoped service, whose outcome is converted with ToResult or wrapped in Results.Ok;
 * a few endpoints run their SQL inline through Dapper.
 */
using Dapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;

// CreateBuilder loads the configuration that later steps read, in particular
// ConnectionStrings:LocalDb for the data source and the Auth section for token validation.
var builder = WebApplication.CreateBuilder(args);
// When the process runs under the Windows service control manager, the host's start and stop
// follow that manager under the fixed service name given here; when it is started as a normal
// console process, this call changes nothing.
builder.Host.UseWindowsService(o => o.ServiceName = "MELVAVEL-Serveur");

// Minimal-API endpoints appear in the Swagger document only when the endpoint API explorer is
// registered.
builder.Services.AddEndpointsApiExplorer();
// Swagger is set up so its UI can send a bearer token obtained from the login endpoint.
builder.Services.AddSwaggerGen(o =>
{
    // Declares an HTTP bearer scheme under the key "Bearer". The reference Id below must match
    // this key.
    o.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
    {
        Type = Microsoft.OpenApi.Models.SecuritySchemeType.Http,
        Scheme = "bearer",
        BearerFormat = "JWT",
        In = Microsoft.OpenApi.Models.ParameterLocation.Header,
        Description = "Jeton obtenu via POST /api/v1/auth/login",
    });
    // The requirement is added globally, so every documented operation shows the lock and sends
    // the Authorization header. The scope list is empty because bearer schemes have no OAuth
    // scopes.
    o.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
    {
        {
            new Microsoft.OpenApi.Models.OpenApiSecurityScheme
            {
                // The reference Id points at the definition by name. If you rename "Bearer" in one
                // place only, the requirement no longer resolves to the scheme.
                Reference = new Microsoft.OpenApi.Models.OpenApiReference { Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme, Id = "Bearer" },
            },
            Array.Empty<string>()
        },
    });
});

// Dev only: allow the POS frontends (dev servers on localhost, any port) to call this local API directly.
// In the Windows installer, the frontend is served by this same API, so no CORS is needed.
builder.Services.AddCors(o => o.AddPolicy("web", p => p
    .SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.Scheme == "http" && uri.IsLoopback)
    .AllowAnyHeader()
    .AllowAnyMethod()
    .AllowCredentials()));

// The factory runs the first time the data source is resolved, not at startup. A missing LocalDb
// connection string therefore throws at that first use. When that use is inside the bootstrap loop
// below, the error is caught, logged and retried every minute.
builder.Services.AddSingleton(sp =>
    Npgsql.NpgsqlDataSource.Create(sp.GetRequiredService<IConfiguration>().GetConnectionString("LocalDb")
        ?? throw new InvalidOperationException("ConnectionStrings:LocalDb required")));

// Singletons are shared by all requests and by the hosted sync loop, so they must not capture any
// scoped service.
builder.Services.AddSingleton<Melvavel.LocalApi.Common.Clock>();
builder.Services.AddSingleton<Melvavel.LocalApi.Common.UuidV7Factory>();
builder.Services.AddSingleton<Melvavel.LocalApi.Common.OrderNumberService>();

// Scoped services get one instance per HTTP request. For example, the AuditWriter an endpoint
// receives is the one the services resolved in that same request share.
builder.Services.AddScoped<Melvavel.LocalApi.Auth.AuthService>();
builder.Services.AddScoped<Melvavel.LocalApi.Data.AuditWriter>();

builder.Services.AddScoped<Melvavel.LocalApi.Orders.OrderService>();
builder.Services.AddScoped<Melvavel.LocalApi.Catalog.CatalogService>();
builder.Services.AddScoped<Melvavel.LocalApi.Kitchen.KitchenService>();
builder.Services.AddScoped<Melvavel.LocalApi.Reporting.ReportingService>();
builder.Services.AddScoped<Melvavel.LocalApi.Security.DeviceService>();
builder.Services.AddScoped<Melvavel.LocalApi.Security.MfaService>();
builder.Services.AddScoped<Melvavel.LocalApi.Staff.AttendanceService>();
builder.Services.AddScoped<Melvavel.LocalApi.Admin.AdminService>();
builder.Services.AddScoped<Melvavel.LocalApi.Sync.SyncService>();
builder.Services.AddScoped<Melvavel.LocalApi.Sync.ReportSyncService>();
builder.Services.AddScoped<Melvavel.LocalApi.Sync.AppEventService>();
// RealtimeStreamService is a singleton, so the same instance outlives each request, while the sync
// services around it are created per request.
builder.Services.AddSingleton<Melvavel.LocalApi.Sync.RealtimeStreamService>();
// Registers CentralClient as a typed client that receives an HttpClient from the client factory.
// Each call to the central server gives up after 30 seconds.
builder.Services.AddHttpClient<Melvavel.LocalApi.Sync.CentralClient>(c => c.Timeout = TimeSpan.FromSeconds(30));
// SyncSignal is a singleton so that request-scoped code and the hosted SyncLoop share one
// instance.
builder.Services.AddSingleton<Melvavel.LocalApi.Sync.SyncSignal>();
// UpdateService gets a much longer 30-minute timeout than CentralClient, because a single call
// through it can last far longer.
builder.Services.AddHttpClient<Melvavel.LocalApi.Sync.UpdateService>(c => c.Timeout = TimeSpan.FromMinutes(30));
// The hosted SyncLoop starts when the host starts and is stopped when the host shuts down.
builder.Services.AddHostedService<Melvavel.LocalApi.Sync.SyncLoop>();

// Binds the Auth configuration section to AuthOptions. The JWT setup below receives these options
// through its second lambda parameter.
builder.Services.Configure<Melvavel.LocalApi.Auth.AuthOptions>(builder.Configuration.GetSection("Auth"));
// JWT bearer is the default scheme, so a bare RequireAuthorization() and the named policies all
// authenticate through it.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer((jwt, auth) =>
    {
        // The options are read when the JWT options are first built. Issuer, audience and signing
        // key must match what AuthService uses when it issues tokens, or every token fails
        // validation.
        var a = auth.Value;
        // Turning off inbound claim mapping keeps the short claim names, such as "sid", "name",
        // "role" and "perm". The session check below and every permission policy look claims up by
        // those exact names.
        jwt.MapInboundClaims = false;
        // No HTTPS requirement is placed on metadata retrieval. Validation here uses the signing
        // key given directly rather than metadata fetched from an authority.
        jwt.RequireHttpsMetadata = false;
        // Issuer, audience, signature and lifetime are all validated. With a one-minute skew, a
        // token whose exp is 10:00:00 is still accepted until 10:01:00.
        jwt.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = a.Issuer,
            ValidateAudience = true,
            ValidAudience = a.Audience,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = Melvavel.LocalApi.Auth.AuthService.SigningKey(a),
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(1),
            NameClaimType = "name",
            RoleClaimType = "role"
        };
        // OnMessageReceived runs before the token is parsed; OnTokenValidated runs only after
        // signature, issuer, audience and lifetime have all passed.
        jwt.Events = new JwtBearerEvents
        {
            OnMessageReceived = ctx =>
            {
                // SignalR can't send headers, so accept the token from the `access_token` query
                // string for connections to /hubs.
                if (ctx.HttpContext.Request.Path.StartsWithSegments("/hubs"))
                {
                    // The query string is consulted only for paths under /hubs. On every other
                    // path the token must come from the Authorization header.
                    var qs = ctx.Request.Query["access_token"].ToString();
                    // An empty access_token leaves ctx.Token unset, so the handler falls back to
                    // reading the Authorization header.
                    if (!string.IsNullOrEmpty(qs)) ctx.Token = qs;
                }
                // Not setting a token here leaves the default header extraction in effect.
                return Task.CompletedTask;
            },
            OnTokenValidated = async ctx =>
            {
                // The "sid" claim identifies the session the token was issued for. It is found by
                // its short name because claim mapping is off.
                var sid = ctx.Principal?.FindFirst("sid")?.Value;
                // The data source is a singleton, so resolving it from the request's services
                // returns the same pool every request uses.
                var dataSource = ctx.HttpContext.RequestServices.GetRequiredService<Npgsql.NpgsqlDataSource>();
                // Fails when sid is missing, is not a GUID, or names a session that is no longer
                // active. Revoking a session therefore locks out its token on the next request,
                // even before exp, and every authenticated request costs one database lookup.
                if (!Guid.TryParse(sid, out var sessionId) || !await Melvavel.LocalApi.Auth.AuthService.IsSessionActiveAsync(dataSource, sessionId))
                    ctx.Fail("Session révoquée ou expirée.");
            },
        };
    });
builder.Services.AddAuthorization(o =>
{
    // The shared permission policies are registered first. The three named policies below are
    // added alongside them, and each is met by any one of several "perm" claims.
    Melvavel.LocalApi.Auth.Permissions.AddPermissionPolicies(o);
    // orders.view passes if the caller holds at least one of the three permissions. For example, a
    // user whose only permission is kitchen.update can list orders.
    o.AddPolicy("orders.view", p => p.RequireAssertion(c =>
        (new[] { "order.manage", "sale.create", "kitchen.update" })
            .Any(perm => c.User.HasClaim("perm", perm))));
    // orders.write leaves out kitchen.update, so the same kitchen-only user can view orders but
    // cannot create them or change their status.
    o.AddPolicy("orders.write", p => p.RequireAssertion(c =>
        (new[] { "order.manage", "sale.create" })
            .Any(perm => c.User.HasClaim("perm", perm))));
    // kitchen.write is met by either kitchen.update or order.manage.
    o.AddPolicy("kitchen.write", p => p.RequireAssertion(c =>
        (new[] { "kitchen.update", "order.manage" })
            .Any(perm => c.User.HasClaim("perm", perm))));
});

builder.UseMelvavel();
// Pure-native web app: the API serves the compiled POS/KDS/Admin SPAs.
builder.Services.AddMelvavelWeb();
// Realtime hub for the POS/KDS/Admin frontends.
builder.Services.AddSignalR();

// Build fixes the service registrations. Everything after this line configures the pipeline or
// maps endpoints.
var app = builder.Build();

// Operators may reach this box through a tunnel that terminates TLS and forwards to Kestrel on
// loopback over plain HTTP, so the public URL is https. Without this, requests look http and flows
// that branch on Request.IsHttps reject requests that arrived over the public HTTPS edge.
// Only the loopback hop is trusted (the default KnownNetworks/KnownProxies).
var fwd = new Microsoft.AspNetCore.HttpOverrides.ForwardedHeadersOptions
{
    ForwardedHeaders =
        Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor |
        Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedHost |
        Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto,
};
fwd.ForwardLimit = null; // never cap how many trusted hops are skipped — the tunnel is the only edge
// Placed first so that every later component sees the forwarded scheme, host and client address.
// For example, a loopback request carrying X-Forwarded-Proto: https gets Request.Scheme "https"
// from here on.
app.UseForwardedHeaders(fwd);

// First boot: apply any pending database migrations, then seed the built-in roles and permissions and
// QA users. If the database isn't ready yet, don't block startup — /health reports it and we retry
// each minute from a background task so the service comes up cleanly regardless of start order.
var startupLogger = app.Services.GetRequiredService<ILogger<Program>>();
// The task is started and not awaited, so app.Run goes ahead while the database may still be
// unready. Until the loop succeeds, endpoints that touch the database can fail, and /health
// reports degraded.
_ = Task.Run(async () =>
{
    // The only way out of the loop is the break after every step has succeeded. A failure in any
    // step restarts the sequence from EnsureAsync, so each step must tolerate being run again.
    while (true)
    {
        try
        {
            // Runs first because the trigger, table and runtime steps after it need the baseline
            // tables it creates. CancellationToken.None means host shutdown does not cancel any of
            // these steps.
            await Melvavel.LocalApi.Auth.DatabaseBootstrap.EnsureAsync(app.Services, CancellationToken.None);
            // Install/refresh the system synced-metadata triggers now that baseline tables exist.
            await Melvavel.LocalApi.Sync.SyncTriggers.HealAsync(app.Services, CancellationToken.None);
            // Repair any missing sync trigger on baseline-era tables.
            await Melvavel.LocalApi.Schemas.SchemaCatalogService.HealMissingTablesAsync(app.Services, CancellationToken.None);
            // Start only after the baseline tables exist; the heal is idempotent.
            await Melvavel.LocalApi.Schemas.SchemaRuntimeService.EnsureAllActiveAsync(app.Services, CancellationToken.None);
            // The asset host step is last, so it runs only after all database work has succeeded
            // in the same pass.
            await Melvavel.LocalApi.Common.AssetHostService.EnsureAsync(CancellationToken.None);
            startupLogger.LogInformation("Local database ready (migrations applied, sync triggers + asset host installed).");
            // Ends the retry loop; the background task then completes.
            break;
        }
        catch (Exception ex)
        {
            // Catches any exception, including the missing-connection-string error thrown by the
            // data source factory, and logs it as a warning rather than failing startup.
            startupLogger.LogWarning(ex, "Local database not ready yet; retrying in 60s.");
            // Waits one minute between attempts. For example, if PostgreSQL becomes reachable 2.5
            // minutes after the service starts, attempts run at 0, 1, 2 and 3 minutes, and the
            // fourth one succeeds.
            await Task.Delay(TimeSpan.FromMinutes(1));
        }
    }
});

// The exception middleware comes first among these, so it wraps CORS, authentication,
// authorization, static files and the endpoints after it.
app.UseMiddleware<Melvavel.LocalApi.Common.ApiExceptionMiddleware>();
// CORS runs before authentication, so a browser preflight gets its CORS answer without needing a
// token.
app.UseCors("web");
// Authentication must precede authorization, so policies see the principal built from the bearer
// token.
app.UseAuthentication();
// Authorization uses the policies registered above on each endpoint's metadata.
app.UseAuthorization();

// HTML pages are revalidated on every load; other UI assets are cached for a week.
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = ctx =>
    {
        // These headers are added to every static file response, whatever its type.
        var h = ctx.Context.Response.Headers;
        h["X-Content-Type-Options"] = "nosniff";
        h["Referrer-Policy"] = "same-origin";
        // The check is case-insensitive. For example, "index.html" and "INDEX.HTML" both get
        // no-cache, while "app.js" gets the one-week public cache.
        h["Cache-Control"] = ctx.File.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            ? "no-cache"
            : "public, max-age=604800"; // other UI assets: a week
    }
});

// Returns the updater's current status. Only callers holding the establishment-manage permission
// may call it.
app.MapGet("/api/v1/admin/update-status", async (Melvavel.LocalApi.Sync.UpdateService s) => Results.Ok(await s.StatusAsync()))
    .RequireAuthorization(Melvavel.LocalApi.Auth.Permissions.Policy(Melvavel.LocalApi.Auth.Permissions.EstablishmentManage));
// A false result from CheckUpdatesNowAsync becomes 409 with a message asking the operator to link
// this server to the central server first. A true result returns the refreshed status.
app.MapPost("/api/v1/admin/update-check", async (Melvavel.LocalApi.Sync.SyncService sync, Melvavel.LocalApi.Sync.UpdateService s) =>
    await sync.CheckUpdatesNowAsync()
        ? Results.Ok(await s.StatusAsync())
        : Results.Json(new { error = "Reliez d'abord ce serveur au serveur central (Paramètres → Serveur central)." }, statusCode: 409))
    .RequireAuthorization(Melvavel.LocalApi.Auth.Permissions.Policy(Melvavel.LocalApi.Auth.Permissions.EstablishmentManage));
// When the updater has no newer server version, the handler answers 409 Conflict and writes no
// audit entry. Only an accepted install request is audited.
app.MapPost("/api/v1/admin/update-server", async (Melvavel.LocalApi.Sync.UpdateService s, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Data.AuditWriter audit, HttpContext http) =>
{
    if (!await s.RequestServerInstallAsync()) return Results.Conflict(new { error = "Aucune nouvelle version du serveur à installer." });
    // The tenant, establishment and user recorded in the audit entry come from the caller's token
    // claims.
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
    await audit.WriteAsync("update.server_requested", u.TenantId, u.EstablishmentId, u.UserId, null, null, null, http);
    return Results.Ok(await s.StatusAsync());
}).RequireAuthorization(Melvavel.LocalApi.Auth.Permissions.Policy(Melvavel.LocalApi.Auth.Permissions.EstablishmentManage));
// Onboarding checklist for the caller's tenant and establishment, computed in a single round trip.
app.MapGet("/api/v1/admin/onboarding", async (System.Security.Claims.ClaimsPrincipal principal, Npgsql.NpgsqlDataSource dataSource) =>
{
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
    await using var db = await dataSource.OpenConnectionAsync();
    // Dapper fills the tuple by position, so the six booleans must stay in the same order as the
    // selected columns. Products and users are counted for the whole tenant; printers, sales and
    // devices are checked for the caller's establishment only. For example, two active products
    // yields products = false, because three are needed.
    var (products, staff, printer, firstSale, mobile, central) = await db.QuerySingleAsync<(bool, bool, bool, bool, bool, bool)>(
        """
        select (select count(*) from products where tenant_id = @TenantId and is_active) >= 3,
               (select count(*) from users where tenant_id = @TenantId) >= 2,
               exists(select 1 from device_printers where establishment_id = @EstablishmentId and is_active),
               exists(select 1 from sales where establishment_id = @EstablishmentId),
               exists(select 1 from devices where establishment_id = @EstablishmentId and status = 'active' and device_type in ('android', 'windows_pos')),
               exists(select 1 from central_link where tenant_id = @TenantId and status = 'active')
        """, new { u.TenantId, u.EstablishmentId });
    // The tuple elements are returned as named booleans, in the same order as the query.
    return Results.Ok(new { products, staff, printer, firstSale, mobile, central });
});

app.MapGet("/api/v1/updates/news", async (Melvavel.LocalApi.Sync.UpdateService s) => Results.Ok(await s.NewsAsync()));
// Returns 404 when no update exists for the component. Otherwise it returns the metadata plus a
// relative URL to the file endpoint below, built from the update's own Component value.
app.MapGet("/api/v1/updates/{component}/latest", async (string component, Melvavel.LocalApi.Sync.UpdateService s) =>
{
    var u = await s.LatestAsync(component);
    return u is null ? Results.NotFound(new { error = "Aucune mise à jour disponible." })
        : Results.Ok(new { u.Component, u.Version, u.Size, u.Sha256, u.Notes, url = $"/api/v1/updates/{u.Component}/file" });
});
// FileAsync produces the whole response for the download, so this handler adds no wrapping of its
// own.
app.MapGet("/api/v1/updates/{component}/file", (string component, Melvavel.LocalApi.Sync.UpdateService s) => s.FileAsync(component));

app.MapGet("/api/v1/setup/status", async (Melvavel.LocalApi.Auth.SetupService s, HttpContext http) => Results.Ok(await s.StatusAsync(http)));
// The setup service builds the full response itself, including the status code.
app.MapPost("/api/v1/setup", (Melvavel.LocalApi.Auth.SetupRequest r, Melvavel.LocalApi.Auth.SetupService s, HttpContext http) => s.SetupAsync(r, http));

// Health probe that never requires a token and reports on database reachability.
app.MapGet("/health", async (Npgsql.NpgsqlDataSource dataSource) =>
{
    try
    {
        // Return the current schema version as evidence that migrations were applied on boot.
        await using var db = await dataSource.OpenConnectionAsync();
        // max(version) returns NULL when schema_migrations has no rows, so schemaVersion is null.
        // If the table does not exist yet, the query throws a PostgreSQL error, which is caught
        // below.
        var version = await db.ExecuteScalarAsync<string?>("select max(version) from schema_migrations");
        return Results.Ok(new { status = "ok", service = "melvavel-local-api", schemaVersion = version });
    }
    catch (Npgsql.NpgsqlException)
    {
        // Only Npgsql errors become this 503 body. Any other exception propagates to the exception
        // middleware.
        return Results.Json(new { status = "degraded", service = "melvavel-local-api", dependency = "unreachable" }, statusCode: 503);
    }
});

// All three login flows pass their outcome through the same LoginResult helper, so they map to
// HTTP responses in one place.
app.MapPost("/api/v1/auth/login", async (Melvavel.LocalApi.Auth.LoginRequest request, Melvavel.LocalApi.Auth.AuthService service, HttpContext http) =>
    LoginResult(await service.LoginWithPasswordAsync(request, http)));
app.MapPost("/api/v1/auth/login/pin", async (Melvavel.LocalApi.Auth.PinLoginRequest request, Melvavel.LocalApi.Auth.AuthService service, HttpContext http) =>
    LoginResult(await service.LoginWithPinAsync(request, http)));
// This is the second step of an MFA login; its outcome goes through the same LoginResult helper as
// the first step.
app.MapPost("/api/v1/auth/mfa/verify", async (Melvavel.LocalApi.Auth.MfaVerifyRequest request, Melvavel.LocalApi.Auth.AuthService service, HttpContext http) =>
    LoginResult(await service.VerifyMfaAsync(request, http)));

// The caller's "perm" claim values are passed alongside the user, so the MFA status can take them
// into account.
app.MapGet("/api/v1/admin/mfa", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.MfaService mfa) =>
    Results.Ok(await mfa.StatusAsync(
        Melvavel.LocalApi.Auth.CurrentUser.From(principal),
        principal.FindAll("perm").Select(c => c.Value))));
// Each MFA route builds its HTTP response from the service outcome with ToResult.
app.MapPost("/api/v1/admin/mfa/totp/setup", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.MfaService mfa) =>
    (await mfa.SetupAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal))).ToResult());
app.MapPost("/api/v1/admin/mfa/totp/enable", async (Melvavel.LocalApi.Security.MfaCodeRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.MfaService mfa, HttpContext http) =>
    (await mfa.EnableAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult());
app.MapPost("/api/v1/admin/mfa/disable", async (Melvavel.LocalApi.Security.MfaDisableRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.MfaService mfa, HttpContext http) =>
    (await mfa.DisableAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult());
// Resets MFA for the user whose GUID is in the route; the route constraint rejects non-GUID ids
// with 404 before the handler runs.
app.MapPost("/api/v1/admin/users/{id:guid}/mfa/reset", async (Guid id, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.MfaService mfa, HttpContext http) =>
    (await mfa.ResetAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, http)).ToResult());

// Auto-enrollment config: who issues certs, at what host:port, and the fingerprint to pin. Served
// to the generated installer so a POS box enrolls with zero typed input.
app.MapGet("/api/v1/server/info", async (Melvavel.LocalApi.Security.TlsInfo tls, Npgsql.NpgsqlDataSource dataSource) =>
{
    // Stays null whenever the database cannot be reached, and the response is still returned.
    Guid? defaultEstablishment = null;
    try
    {
        await using var db = await dataSource.OpenConnectionAsync();
        // Picks the oldest active establishment. The id is a tiebreak, so the choice is stable
        // when two establishments share a created_at. The result is null when there are none.
        defaultEstablishment = await db.ExecuteScalarAsync<Guid?>(
            "select id from establishments where status = 'active' order by created_at, id limit 1");
    }
    catch (Npgsql.NpgsqlException)
    {
        // /server/info is intentionally available before PostgreSQL startup completes. The POS
        // frontend then uses its local default instead of introducing a separate readiness probe.
    }
    return Results.Ok(new
    {
        service = "melvavel-local-api",
        version = typeof(Program).Assembly.GetName().Version?.ToString(3),
        https = tls.Enabled,
        httpsPort = tls.HttpsPort,
        // Pinning material: operators verify these against the CertificateIssued audit entry.
        fingerprint = tls.Fingerprint,
        spkiPin = tls.SpkiPin,
        publicHost = tls.PublicHost,
        defaultEstablishment,
    });
});
// LAN enrollment QR: shown on an admin screen, scanned by a POS wizard to
// set the host/port/fingerprint without typing anything. HTTPS-only (a fingerprint is
// worthless over plain HTTP).
app.MapGet("/api/v1/server/enroll-qr", (string? pour, Melvavel.LocalApi.Security.TlsInfo tls) =>
{
    // The pattern match checks that HttpsPort is not null and binds it to port in one step, so the
    // payload below always has a number.
    if (!tls.Enabled || tls.HttpsPort is not int port)
        return Results.NotFound(new { error = "HTTPS non configuré sur ce serveur." });
    // A configured public host wins. The detected LAN address is used only when no public host is
    // set.
    var host = tls.PublicHost ?? Melvavel.LocalApi.Common.WindowsHosting.DetectLanAddress();
    if (string.IsNullOrWhiteSpace(host))
        return Results.NotFound(new { error = "Adresse réseau de ce PC introuvable." });

    // pour=web produces a plain browser URL for the host and port. Any other value, or none,
    // produces an enroll link whose h, p and fp values are URL-escaped. A null fingerprint gives
    // an empty fp.
    var payload = pour == "web"
        ? $"https://{host}:{port}/"
        : $"melvavel://enroll?h={Uri.EscapeDataString(host)}&p={port}&fp={Uri.EscapeDataString(tls.Fingerprint ?? "")}";
    using var generator = new QRCoder.QRCodeGenerator();
    // Medium error correction lets the code still be read when part of it is damaged.
    using var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M);
    // Renders the code as a PNG with 8 pixels per module.
    return Results.File(new QRCoder.PngByteQRCode(data).GetGraphic(8), "image/png");
});
// Device enrollment; the service's outcome sets the response through ToResult.
app.MapPost("/api/v1/enroll", async (Melvavel.LocalApi.Security.EnrollRequest request, Melvavel.LocalApi.Security.DeviceService service, HttpContext http) =>
    (await service.EnrollAsync(request, http)).ToResult());
app.MapGet("/api/v1/devices", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.DeviceService service) =>
    Results.Ok(await service.ListAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal))));
// Creates an enrollment code with the caller's identity and the request.
app.MapPost("/api/v1/devices/enrollment-code", async (Melvavel.LocalApi.Security.EnrollmentCodeRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.DeviceService service) =>
    (await service.CreateCodeAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request)).ToResult());
// Revokes the device whose GUID is in the route, passing the request body and HTTP context to the
// service.
app.MapPost("/api/v1/devices/{id:guid}/revoke", async (Guid id, Melvavel.LocalApi.Security.RevokeDeviceRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.DeviceService service, HttpContext http) =>
    (await service.RevokeAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, request, http)).ToResult());
app.MapGet("/api/v1/security/mtls", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.DeviceService service) =>
    Results.Ok(await service.GetSettingsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal))));
// Updates the mTLS settings through the device service, which also receives the HTTP context.
app.MapPost("/api/v1/security/mtls", async (Melvavel.LocalApi.Security.SecuritySettingsInput request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Security.DeviceService service, HttpContext http) =>
    (await service.SetSettingsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult());

// Sync status for the caller, built from their claims.
app.MapGet("/api/v1/sync/status", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Sync.SyncService service) =>
    Results.Ok(await service.StatusAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal))));
// Links this server to the central server; the DELETE route on the same path unlinks it.
app.MapPost("/api/v1/sync/central", async (Melvavel.LocalApi.Sync.ActivateCentralRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Sync.SyncService service, HttpContext http) =>
    (await service.ActivateAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult());
app.MapDelete("/api/v1/sync/central", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Sync.SyncService service, HttpContext http) =>
    (await service.DisableAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), http)).ToResult());

// Run one sync cycle on demand (push then pull), instead of waiting for the 30 s loop.
app.MapPost("/api/v1/sync/run", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Sync.SyncService service) =>
{
    // The run is scoped to the caller's tenant from the token.
    var user = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
    var run = await service.RunOnceAsync(user.TenantId);
    // Status is read after the run finishes, so it already reflects what the run pushed or pulled.
    var status = await service.StatusAsync(user);
    // The run's counts and error are returned alongside the fresh status.
    return Results.Ok(new { pushed = run.Pushed, rejected = run.Rejected, configItems = run.ConfigItems, error = run.Error, status });
});

// Reset every 'failed' outbox item to 'pending' so they can be retried (after a fix, credentials, or
// an expired session). Works offline — the next connected cycle pushes them.
app.MapPost("/api/v1/sync/retry-failed", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Sync.SyncService service) =>
    Results.Ok(new { reset = await service.RetryFailedAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)) }));

// Staff presence: badges, capture challenge, attendance photos and clock events.
app.MapGet("/api/v1/staff/badges", async (System.Security.Claims.ClaimsPrincipal p, Melvavel.LocalApi.Staff.AttendanceService s) =>
    Results.Ok((await s.BadgesAsync(Melvavel.LocalApi.Auth.CurrentUser.From(p)))));
// Capture challenge for attendance, created for the caller from the request.
app.MapPost("/api/v1/staff/challenge", async (Melvavel.LocalApi.Staff.CaptureRequest r, System.Security.Claims.ClaimsPrincipal p, Melvavel.LocalApi.Staff.AttendanceService s) =>
    (await s.ChallengeAsync(Melvavel.LocalApi.Auth.CurrentUser.From(p), r)).ToResult());
app.MapGet("/api/v1/staff/attendance/{id:guid}/photos", async (Guid id, System.Security.Claims.ClaimsPrincipal p, Melvavel.LocalApi.Staff.AttendanceService s) =>
    Results.Ok(await s.PhotosAsync(Melvavel.LocalApi.Auth.CurrentUser.From(p), id)));
app.MapGet("/api/v1/staff/photos/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal p, Melvavel.LocalApi.Staff.AttendanceService s, HttpContext http) =>
{
    // The no-store and nosniff headers are set before the result is chosen, so they apply to the
    // 404 as well as to the image.
    http.Response.Headers.CacheControl = "no-store";
    http.Response.Headers.XContentTypeOptions = "nosniff";
    var photo = await s.PhotoAsync(Melvavel.LocalApi.Auth.CurrentUser.From(p), id);
    // A null photo becomes 404. Otherwise the bytes are returned with the image/png content type.
    return photo is null ? Results.NotFound() : Results.File(photo, "image/png");
});
// Records a clock event for the caller from the request.
app.MapPost("/api/v1/staff/clock", async (Melvavel.LocalApi.Staff.ClockRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Staff.AttendanceService service, HttpContext http) =>
    (await service.ClockAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult());

// Requires the settings.local.write policy, like the other restart and update routes below.
app.MapPost("/api/v1/system/restart-stack", (Melvavel.LocalApi.Common.MelvavelSupervisor supervisor) =>
{
    // The restart is started but not awaited, so the response goes out before the restart happens.
    // RestartScheduled is read right after the restart starts.
    _ = supervisor.RestartAsync();
    return Results.Ok(new { accepted = true, restartScheduled = supervisor.RestartScheduled, component = supervisor.Component });
}).RequireAuthorization("settings.local.write");
app.MapPost("/api/v1/system/restart-api", () =>
{
    // Also not awaited, so the 200 with component "melvavel-local-api" is sent before the restart
    // runs.
    _ = Melvavel.LocalApi.Common.MelvavelSupervisor.RestartLocalApiAsync();
    return Results.Ok(new { accepted = true, component = "melvavel-local-api" });
}).RequireAuthorization("settings.local.write");
app.MapPost("/api/v1/system/restart-database", () =>
{
    // Not awaited; the response reports the database component name right away.
    _ = Melvavel.LocalApi.Common.MelvavelSupervisor.RestartDatabaseAsync();
    return Results.Ok(new { accepted = true, component = "melvavel-postgres-local" });
}).RequireAuthorization("settings.local.write");

// Full restart: takes the old service process down, then lets the new binary install and boot under
// the operator's explicit elevation authority.
app.MapPost("/api/v1/system/update-stack", (Melvavel.LocalApi.Common.MelvavelSupervisor supervisor) =>
{
    // Started without awaiting, so the client gets updateScheduled at once while the update
    // proceeds in the background.
    _ = supervisor.UpdateAsync();
    return Results.Ok(new { accepted = true, updateScheduled = supervisor.UpdateScheduled });
}).RequireAuthorization("settings.local.write");

// Per-establishment summary for the caller.
app.MapGet("/api/v1/admin/summary", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Reporting.ReportingService service) =>
    Results.Ok(await service.SummaryAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal))));
// PROJECTION (aggregated): owner canonical stats math — tenant-wide today/this-month totals +
// 6-month sales chart + sales by staff. Distinct from /admin/summary (per-establishment,
// preClosureVariance) consumed by the POS shift recap.
app.MapGet("/api/v1/admin/owner-metrics", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Reporting.ReportingService service, CancellationToken ct) =>
    Results.Ok(await service.OwnerMetricsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), ct)))
    .RequireAuthorization("control.analytics");
// limit defaults to 200 when it is absent; any value given is passed through unchanged. status is
// optional.
app.MapGet("/api/v1/admin/transactions", async (string? status, int? limit, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Reporting.ReportingService service) =>
    Results.Ok(await service.TransactionsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), status, limit ?? 200)));
// month is passed as the raw query string, or null when absent.
app.MapGet("/api/v1/admin/staff-report", async (string? month, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Reporting.ReportingService service) =>
    Results.Ok(await service.StaffReportAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), month)));
// Requires orders.view and uses the same default limit of 200 as transactions.
app.MapGet("/api/v1/admin/orders", async (string? status, int? limit, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service) =>
    Results.Ok(await service.ListAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), status, limit ?? 200))).RequireAuthorization("orders.view");
// Creating an order and changing its status both require orders.write, which kitchen-only users
// lack.
app.MapPost("/api/v1/orders", async (Melvavel.LocalApi.Orders.CreateOrderRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service, HttpContext http) =>
    (await service.CreateAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult()).RequireAuthorization("orders.write");
app.MapPost("/api/v1/orders/{id:guid}/status", async (Guid id, Melvavel.LocalApi.Orders.UpdateOrderStatusRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service, HttpContext http) =>
    (await service.UpdateStatusAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, request, http)).ToResult()).RequireAuthorization("orders.write");
// Reading products needs menu.read; creating and updating them need menu.products.manage.
app.MapGet("/api/v1/admin/products", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service) =>
    Results.Ok(await service.ProductsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)))).RequireAuthorization("menu.read");
app.MapPost("/api/v1/admin/products", async (Melvavel.LocalApi.Catalog.CreateProductRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service, HttpContext http) =>
    (await service.CreateProductAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult()).RequireAuthorization("menu.products.manage");
app.MapPut("/api/v1/admin/products/{id:guid}", async (Guid id, Melvavel.LocalApi.Catalog.UpdateProductRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service, HttpContext http) =>
    (await service.UpdateProductAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, request, http)).ToResult()).RequireAuthorization("menu.products.manage");
// Printer reads need settings.local.read, while changes need settings.local.write.
app.MapGet("/api/v1/admin/printers", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service) =>
    Results.Ok(await service.DevicePrintersAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)))).RequireAuthorization("settings.local.read");
app.MapPost("/api/v1/admin/printers", async (Melvavel.LocalApi.Catalog.UpsertPrinterRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service, HttpContext http) =>
    (await service.UpsertDevicePrinterAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult()).RequireAuthorization("settings.local.write");
app.MapDelete("/api/v1/admin/printers/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service, HttpContext http) =>
    await service.DeleteDevicePrinterAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, http) ? Results.NoContent() : Results.NotFound()).RequireAuthorization("settings.local.write");
// Discovery is synchronous, and its result is returned as is.
app.MapGet("/api/v1/admin/printers/discover", () => Results.Ok(Melvavel.LocalApi.Catalog.PrinterDiscovery.Discover()))
    .RequireAuthorization("settings.local.read");
// Reachable without a token; it calls the same service method as the admin pos-settings route
// below.
app.MapGet("/api/v1/settings/pos", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service) =>
    Results.Ok(await service.PosSettingsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)))).AllowAnonymous();
app.MapGet("/api/v1/admin/pos-settings", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service) =>
    Results.Ok(await service.PosSettingsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)))).RequireAuthorization("settings.local.read");
app.MapPost("/api/v1/admin/pos-settings", async (Melvavel.LocalApi.Catalog.UpdatePosSettingsRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service, HttpContext http) =>
    (await service.UpdatePosSettingsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult()).RequireAuthorization("settings.local.write");
// SMS settings can be read with sms.send, but changing them requires sms.settings.manage.
app.MapGet("/api/v1/admin/sms-settings", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service) =>
    Results.Ok(await service.SmsSettingsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)))).RequireAuthorization("sms.send");
app.MapPost("/api/v1/admin/sms-settings", async (Melvavel.LocalApi.Catalog.UpdateSmsSettingsRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service, HttpContext http) =>
    (await service.UpdateSmsSettingsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult()).RequireAuthorization("sms.settings.manage");
app.MapGet("/api/v1/admin/sms-sweep", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Catalog.CatalogService service) =>
    (await service.SmsSweepAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal))).ToResult()).RequireAuthorization("sms.send");

app.MapGet("/api/v1/me/permissions", (System.Security.Claims.ClaimsPrincipal principal) =>
    Results.Ok(principal.FindAll(Melvavel.LocalApi.Auth.Permissions.ClaimType).Select(c => c.Value).Order())).RequireAuthorization();
// Returns the CurrentUser built from the caller's claims.
app.MapGet("/api/v1/admin/me", (System.Security.Claims.ClaimsPrincipal principal) =>
    Results.Ok(Melvavel.LocalApi.Auth.CurrentUser.From(principal)));

// Readiness: the demo account personas. Read-only status for the UI.
app.MapGet("/api/v1/admin/demo-status", (IWebHostEnvironment env) =>
{
    // A fixed list of demo personas; the response always reports ready = true.
    var logins = new[]
    {
        new { email = "owner@alpha.example", role = "Propriétaire", establishment = "Restaurant Alpha" },
        new { email = "cashier@alpha.example", role = "Caissier", establishment = "Restaurant Alpha" },
        new { email = "owner@beta.example", role = "Propriétaire", establishment = "Boutique Beta" },
    };
    return Results.Ok(new { ready = true, logins });
});

// Role presets the user-management UI offers.
app.MapGet("/api/v1/admin/role-presets", () => Results.Ok(Melvavel.LocalApi.Auth.Permissions.RolePresets))
    .RequireAuthorization("users.read");

// Station listing needs users.read.
app.MapGet("/api/v1/admin/stations", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Admin.AdminService service) =>
    Results.Ok(await service.ListStationsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal))))
    .RequireAuthorization("users.read");

// Per-user assignment: POST replaces the user's station set; GET returns the current set.
app.MapGet("/api/v1/admin/users/{id:guid}/stations", async (Guid id, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Admin.AdminService service) =>
    Results.Ok(await service.UserStationsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id)))
    .RequireAuthorization("users.read");

// Replaces the user's whole station set with request.StationIds; it needs users.manage.
app.MapPost("/api/v1/admin/users/{id:guid}/stations", async (Guid id, Melvavel.LocalApi.Admin.SetUserStationsRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Admin.AdminService service, HttpContext http) =>
{
    var result = await service.SetUserStationsAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, request.StationIds, http);
    return result.ToResult();
}).RequireAuthorization("users.manage");

// Listing users needs users.read; creating and updating them need users.manage.
app.MapGet("/api/v1/admin/users", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Admin.AdminService service) =>
    Results.Ok(await service.ListAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)))).RequireAuthorization("users.read");
app.MapPost("/api/v1/admin/users", async (Melvavel.LocalApi.Admin.CreateUserRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Admin.AdminService service, HttpContext http) =>
    (await service.CreateAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request, http)).ToResult()).RequireAuthorization("users.manage");
app.MapPut("/api/v1/admin/users/{id:guid}", async (Guid id, Melvavel.LocalApi.Admin.UpdateUserRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Admin.AdminService service, HttpContext http) =>
    (await service.UpdateAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, request, http)).ToResult()).RequireAuthorization("users.manage");
// ── Local-owned dynamic tables (admin, schema-driven CRUD). ─────────────────────────────────
// A table is local_owned (edited ONLY here; queued for central under its schema key) or sync_inbound
// (a read-only mirror of a published central schema). "Repair / migrate" (apply) fixes a local_owned
// table's columns/indexes.
app.MapGet("/api/v1/schemas/local-dynamic", async (System.Security.Claims.ClaimsPrincipal principal, Npgsql.NpgsqlDataSource ds) =>
{
    // Builds the CurrentUser from the claims before opening a connection for the catalog query.
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
    await using var db = await ds.OpenConnectionAsync();
    // Tenant owners are recognised by the control.tenant_owner permission claim, and the catalog
    // listing receives that flag.
    var isOwner = principal.FindAll(Melvavel.LocalApi.Auth.Permissions.ClaimType).Any(c => c.Value == "control.tenant_owner");
    return Results.Ok(await Melvavel.LocalApi.Schemas.SchemaCatalogService.ListLocalAsync(db, u, isOwner));
}).RequireAuthorization("schemas.local.read");
// Mirror of a central published schema, readable (but not writable) from a local establishment.
app.MapGet("/api/v1/schemas/inbound", async (System.Security.Claims.ClaimsPrincipal principal, Npgsql.NpgsqlDataSource ds) =>
{
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
    await using var db = await ds.OpenConnectionAsync();
    // Inbound mirrors are listed with the same read policy as local tables.
    return Results.Ok(await Melvavel.LocalApi.Schemas.SchemaCatalogService.ListInboundAsync(db, u));
}).RequireAuthorization("schemas.local.read");
app.MapPost("/api/v1/schemas/local-dynamic/{key}/apply", async (string key, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
{
    // DbScope is opened for the caller before the service runs and is disposed when the handler
    // returns, because of the using declaration.
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal); using var _ = await Melvavel.LocalApi.Data.DbScope.OpenForAsync(http.RequestServices, u);
    return (await Melvavel.LocalApi.Schemas.SchemaCatalogService.ApplyLocalAsync(http.RequestServices, u, key, http)).ToResult();
}).RequireAuthorization("schemas.local.manage");
app.MapPost("/api/v1/schemas/local-dynamic/{key}/move", async (string key, Melvavel.LocalApi.Schemas.MoveSideRequest request, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
{
    // Same scope pattern as apply: open for the caller, call the service, dispose on return.
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal); using var _ = await Melvavel.LocalApi.Data.DbScope.OpenForAsync(http.RequestServices, u);
    return (await Melvavel.LocalApi.Schemas.SchemaCatalogService.MoveSideLocalAsync(http.RequestServices, u, key, request, http)).ToResult();
}).RequireAuthorization("schemas.local.manage");

// ── CRUD ──
app.MapGet("/api/v1/dyn/{key}", async (string key, System.Security.Claims.ClaimsPrincipal principal, Npgsql.NpgsqlDataSource ds) =>
{
    // The record list for a key needs lists.records.select.
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
    await using var db = await ds.OpenConnectionAsync();
    var isOwner = principal.FindAll(Melvavel.LocalApi.Auth.Permissions.ClaimType).Any(c => c.Value == "control.tenant_owner");
    // hasQueue gates the per-row "show sync ops" button; notApplied reports whether the physical
    // table has been materialized yet.
    var entries = await Melvavel.LocalApi.Schemas.SchemaCatalogService.ListLocalAsync(db, u, isOwner);
    // The key must equal an entry's EntityKey exactly, including case.
    var entry = entries.FirstOrDefault(e => e.EntityKey == key);
    // An unknown key still answers 200, with a null schema and no rows, rather than 404.
    if (entry is null) return Results.Ok(new { schema = (object?)null, rows = Array.Empty<object>(), schemaKey = key, hasQueue = false, notApplied = false });
    // Rows are fetched only once a matching schema entry exists.
    var rows = await Melvavel.LocalApi.Schemas.DynamicRecordService.ListV2Async(db, u, key, null);
    // hasQueue is true only for the keys "sale" and "restaurant_sale". notApplied is the inverse
    // of PhysicalExists.
    return Results.Ok(new { schema = entry, rows, schemaKey = key, hasQueue = key is "sale" or "restaurant_sale", notApplied = !entry.PhysicalExists });
}).RequireAuthorization("lists.records.select");
app.MapPost("/api/v1/dyn/{key}", async (string key, Melvavel.LocalApi.Auth.DynamicData request, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
{
    // Each write route opens DbScope for the caller before calling DynamicRecordService.
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal); using var _ = await Melvavel.LocalApi.Data.DbScope.OpenForAsync(http.RequestServices, u);
    return (await Melvavel.LocalApi.Schemas.DynamicRecordService.CreateV2Async(http.RequestServices, u, key, request.Data, http)).ToResult();
}).RequireAuthorization("lists.records.insert");
app.MapPost("/api/v1/dyn/{key}/bulk", async (string key, Melvavel.LocalApi.Auth.DynamicBulkData request, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
{
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal); using var _ = await Melvavel.LocalApi.Data.DbScope.OpenForAsync(http.RequestServices, u);
    // Bulk insert takes the list of records from the request, under the same insert permission as
    // the single-record route.
    return (await Melvavel.LocalApi.Schemas.DynamicRecordService.BulkInsertAsync(http.RequestServices, u, key, request.Records, http)).ToResult();
}).RequireAuthorization("lists.records.insert");
app.MapPost("/api/v1/dyn/{key}/{id:guid}/update", async (string key, Guid id, Melvavel.LocalApi.Auth.DynamicData request, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
{
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal); using var _ = await Melvavel.LocalApi.Data.DbScope.OpenForAsync(http.RequestServices, u);
    // Update and delete address the record by the GUID in the route.
    return (await Melvavel.LocalApi.Schemas.DynamicRecordService.UpdateV2Async(http.RequestServices, u, key, id, request.Data, null, http)).ToResult();
}).RequireAuthorization("lists.records.replace");
app.MapPost("/api/v1/dyn/{key}/{id:guid}/delete", async (string key, Guid id, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
{
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal); using var _ = await Melvavel.LocalApi.Data.DbScope.OpenForAsync(http.RequestServices, u);
    return (await Melvavel.LocalApi.Schemas.DynamicRecordService.DeleteV2Async(http.RequestServices, u, key, id, null, http)).ToResult();
}).RequireAuthorization("lists.records.delete");

// ── Pending sync outbox for one schema (platform AND control). Cleanup: passing
//    ?table=<stagingTable>&sync_site=platform|control deletes that loose staging at THAT site.
//    Without both params → list rows. ──
app.MapGet("/api/v1/dyn/{key}/outbox", async (string key, System.Security.Claims.ClaimsPrincipal principal, HttpContext http, Npgsql.NpgsqlDataSource ds, string? table, string? sync_site) =>
{
    // Needs only an authenticated user; permissions are checked per sync site inside the handler.
    var u = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
    using var _ = await Melvavel.LocalApi.Data.DbScope.OpenForAsync(http.RequestServices, u);

    // The key must start with a letter or underscore and contain only letters, digits and
    // underscores. For example, "restaurant_sale" passes and "sale-2" is rejected. This matters
    // because the key is built into table names in the SQL below.
    if (!System.Text.RegularExpressions.Regex.IsMatch(key, "^[A-Za-z_][A-Za-z0-9_]*$"))
        return Results.BadRequest(new { error = "Clé de schéma invalide." });

    // A table parameter switches to cleanup; without it the handler lists outbox entries.
    if (!string.IsNullOrWhiteSpace(table))
    {
        // Cleanup needs both parameters. A table without sync_site is rejected before any database
        // work.
        if (string.IsNullOrWhiteSpace(sync_site))
            return Results.BadRequest(new { error = "Le paramètre sync_site est requis pour nettoyer une table." });
        // sync_site must be exactly "platform" or "control", in lower case.
        if (sync_site is not ("platform" or "control"))
            return Results.BadRequest(new { error = "Le paramètre sync_site doit valoir platform ou control." });
        // The table name gets the same identifier check as the key, because it is also built into
        // SQL.
        if (!System.Text.RegularExpressions.Regex.IsMatch(table, "^[A-Za-z_][A-Za-z0-9_]*$"))
            return Results.BadRequest(new { error = "Nom de table invalide." });

        // Cleanup uses its own connection, separate from the one the listing branch opens below.
        await using var dropDb = await ds.OpenConnectionAsync();
        // The querying principal decides cleanup permission — platform staging ⇒ lists.records.delete; control staging ⇒ control.records.delete.
        var claim = sync_site == "platform" ? Melvavel.LocalApi.Auth.Permissions.ListsRecordsDelete : Melvavel.LocalApi.Auth.Permissions.ControlRecordsDelete;
        // The site-specific delete permission or tenant ownership grants cleanup. For example, a
        // control-site request from a user holding only lists.records.delete is refused.
        var granted = principal.FindAll(Melvavel.LocalApi.Auth.Permissions.ClaimType).Any(c => c.Value == claim) ||
                      principal.FindAll(Melvavel.LocalApi.Auth.Permissions.ClaimType).Any(c => c.Value == "control.tenant_owner");
        // The 403 body names the permission that was missing.
        if (!granted) return Results.Json(new { error = $"Requis: {claim}." }, statusCode: 403);
        try
        {
            // Refuses non-staging tables.
            await Melvavel.LocalApi.Auth.DynamicSchemaApplyService.EnsureStagingAsync(dropDb, table);
            // Reject a sync_site mismatch so one site's rows are never dropped by a stale click.
            var actualSite = await dropDb.ExecuteScalarAsync<string>(
                "SELECT schema_name FROM schemas WHERE entity_key=@Key AND is_active LIMIT 1",
                new { Key = key });
            // A key with no active schema row gets a 400.
            if (actualSite is null)
                return Results.BadRequest(new { error = $"Aucun schéma trouvé pour la table '{key}'." });
            var expected = sync_site == "platform" ? Melvavel.LocalApi.Schemas.SyncSite.Platform : Melvavel.LocalApi.Schemas.SyncSite.Control;
            // The stored schema name is compared with the site constant case-insensitively, so a
            // request for the wrong site is refused before anything is deleted.
            var siteMatches = string.Equals(actualSite, expected, StringComparison.OrdinalIgnoreCase);
            if (!siteMatches)
                return Results.BadRequest(new { error = $"Le schéma '{key}' est {actualSite}, pas {sync_site} — le bouton 'Nettoyer' envoie la mauvaise table." });
            // Drop ONLY what the querying user wrote (actor_user_id).
            var callerId = u.UserId;
            // The staging table is qualified by the site name, for example "control.items" for
            // site control and table items.
            var staging = $"{sync_site}.{table}";
            // Failed entries are counted before they are deleted, so the response can report how
            // many there were.
            var dropFailedCount = await dropDb.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM sync_outbox o JOIN {staging} r ON r.id = o.entity_id AND o.entity_type = {staging}.full_name() WHERE o.status = 'failed' AND r.actor_user_id = @UserId", new { UserId = callerId });
            // Cleanup also removes failed outbox rows for this user's staging rows, before those rows are
            // deleted, while the join still finds them.
            var dropFailed = await dropDb.ExecuteAsync(
                $"DELETE FROM sync_outbox o USING {staging} r WHERE o.entity_type = {staging}.full_name() AND o.entity_id = r.id AND o.status = 'failed' AND r.actor_user_id = @UserId",
                new { UserId = callerId });
            // Deletes the caller's staging rows, except those with a sent or synced outbox entry.
            // For example, take five rows where A and B have failed entries, C is synced, and D
            // and E have none. The count and the failed-entry delete both give 2, deleted is 4,
            // remaining is 1 (C), and the mirrored delete below removes C's synced entry.
            var deleted = await dropDb.ExecuteAsync(
                $"DELETE FROM {staging} r WHERE r.actor_user_id = @UserId " +
                $"AND NOT EXISTS (SELECT 1 FROM sync_outbox o WHERE o.entity_type = {staging}.full_name() AND o.entity_id = r.id AND o.status IN ('sent','synced'))",
                new { UserId = callerId });
            // Keep refusal_archive (local receipts of rejected central rows); note if it exists.
            var hasRefusals = await dropDb.ExecuteScalarAsync<bool>($"SELECT to_regclass('{sync_site}.refusal_archive') IS NOT NULL");
            // Runs after the delete, and is true only if any of the caller's rows without a sent
            // or synced entry are still present.
            var hasOrphanRows = await dropDb.ExecuteScalarAsync<bool>($"SELECT EXISTS (SELECT 1 FROM {staging} r WHERE r.actor_user_id = @UserId AND NOT EXISTS (SELECT 1 FROM sync_outbox o WHERE o.entity_type = {staging}.full_name() AND o.entity_id = r.id AND o.status IN ('sent','synced')))", new { UserId = callerId });
            // Counts every staging row the caller still owns, which after the delete are normally
            // the ones kept for their sent or synced entries.
            var remaining = await dropDb.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {staging} WHERE actor_user_id = @UserId", new { UserId = callerId });
            // Also drop mirrored operation rows still referencing this table.
            var mirroredDeleted = await dropDb.ExecuteAsync(
                $"DELETE FROM sync_outbox o USING {staging} r WHERE o.entity_type = {staging}.full_name() AND o.entity_id = r.id AND o.status IN ('sent','synced') AND r.actor_user_id = @UserId",
                new { UserId = callerId });
            // The response reports each count separately, so a client can tell staging rows from
            // outbox rows.
            return Results.Ok(new { deleted, mirroredDeleted, failedDeleted = dropFailed, orphansLeft = hasOrphanRows, hasRefusals, remaining, dropFailedCount });
        }
        catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
    }

    // Listing branch: it uses a connection of its own, not the one from the cleanup branch.
    await using var db = await ds.OpenConnectionAsync();
    var isOwner = principal.FindAll(Melvavel.LocalApi.Auth.Permissions.ClaimType).Any(c => c.Value == "control.tenant_owner");
    // Permission per sync SITE (follow the table) — don't blanket-require the query claim.
    HashSet<string> permsOnPage = [];
    // With an empty user id the permission lookup is skipped. The set stays empty, so only a
    // tenant owner passes CanSee.
    if (u.UserId != Guid.Empty)
    {
        // Asks the database for the caller's effective permissions in this tenant and
        // establishment, with an empty array when it returns none.
        var raw = await db.QuerySingleOrDefaultAsync<string>(
            "select coalesce(public.effective_permissions(null::uuid, @UserId, @TenantId, @EstablishmentId, null), '{}'::text[]) as p",
            new { u.UserId, u.TenantId, u.EstablishmentId });
        // Parses the value as a PostgreSQL array literal. For example,
        // "{lists.records.select,control.factures.select}" yields two permissions, and "{}" yields
        // an empty set.
        permsOnPage = raw?.Trim('{', '}').Split(',').Where(s => s.Length > 0).ToHashSet() ?? new HashSet<string>();
    }
    // Platform entries need the records-select permission. Any other site value falls to the
    // control invoices-select permission. Owners see both.
    bool CanSee(string siteQualifier) =>
        isOwner || permsOnPage.Contains(siteQualifier == Melvavel.LocalApi.Schemas.SyncSite.Platform
            ? Melvavel.LocalApi.Auth.Permissions.ListsRecordsSelect
            : Melvavel.LocalApi.Auth.Permissions.ControlFacturesSelect);
    // Matches entries whose lowered entity_type ends in "." plus the lowered key, and leaves out
    // acked ones. created_at holds milliseconds, so 1 500 becomes 1.5 seconds after the epoch.
    // Errors are cut to 500 characters.
    var outboxOnly = await db.QueryAsync(
        """
        select o.id, o.entity_type, o.entity_id, o.operation_type, o.status,
               to_timestamp((o.created_at / 1000)::double precision) as created_at,
               left(o.error, 500) as error
        from sync_outbox o
        where lower(o.entity_type) like ('%.' || @Table::text) and o.status <> 'acked'
        order by o.created_at desc
        """, new { Table = key.ToLowerInvariant() });
    // Each user sees only the staging rows they created (actor_user_id), per sync_site.
    var callerId = u.UserId;
    // The caller's own parent rows are read from the stg_platform and stg_control schemas, each
    // tagged with its sync site.
    var platformRows = await db.QueryAsync(
        $"select id::text, 'platform' as sync_site from stg_platform.{key} where actor_user_id = @UserId", new { UserId = callerId });
    var controlRows = await db.QueryAsync(
        $"select id::text, 'control' as sync_site from stg_control.{key} where actor_user_id = @UserId", new { UserId = callerId });
    // Platform rows come first, then control rows; this order sets the order of the items
    // collected below.
    var parentRows = platformRows.Concat(controlRows).ToList();
    var items = new List<object>();
    foreach (var p in parentRows)
    {
        // The outbox entity type is rebuilt from the row's sync_site and the key, for example
        // "platform.sale".
        var t = $"{p.sync_site}.{key}";
        // Collects the outbox entries that belong to the parent row itself.
        items.AddRange(await db.QueryAsync(
            $"select o.id, o.entity_type, o.entity_id, o.operation_type, o.status, to_timestamp((o.created_at / 1000)::double precision) as created_at, left(o.error, 500) as error from sync_outbox o where o.entity_type = '{t}' and o.entity_id = @Id::uuid and o.status <> 'acked' order by o.created_at desc",
            new { Id = (string)p.id }));
        // Adds the entries for rows of the same table whose key-named _id column points at this
        // parent.
        items.AddRange(await db.QueryAsync(
            $"select o.id, o.entity_type, o.entity_id, o.operation_type, o.status, to_timestamp((o.created_at / 1000)::double precision) as created_at, left(o.error, 500) as error from sync_outbox o join {t} i on i.id::text = o.entity_id and i.{key}_id = @ParentId::uuid where o.status <> 'acked' order by o.created_at desc",
            new { ParentId = (string)p.id }));
    }
    // Entries found through the broad suffix match are added after the per-parent ones, and only
    // if the caller passes CanSee for their site.
    foreach (var o in outboxOnly)
    {
        // Any entity_type that does not start with "platform." is treated as control.
        var isPlatform = o.entity_type.StartsWith("platform.");
        // A row the per-parent queries above already returned is not listed twice.
        if (CanSee(isPlatform ? Melvavel.LocalApi.Schemas.SyncSite.Platform : Melvavel.LocalApi.Schemas.SyncSite.Control)
            && !items.Any(i => ((dynamic)i).id == o.id))
            items.Add(o);
    }
    // Per-parent entries are returned without a CanSee check, followed by the filtered suffix
    // matches.
    return Results.Ok(items);
}).RequireAuthorization();
// The admin device list needs devices.manage.
app.MapGet("/api/v1/admin/devices", async (System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Admin.AdminService service) =>
    Results.Ok(await service.DevicesAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)))).RequireAuthorization("devices.manage");

// Forwarded headers have already set the scheme, so a request that reached the tunnel over HTTPS
// counts as HTTPS here and is not redirected.
app.UseHttpsRedirection();

// Serve the native POS/KDS/Admin SPAs and fall back to their entry point for deep links.
app.UseMelvavel();

// The hub lives under /hubs, so its clients can pass their token in the access_token query string
// that OnMessageReceived reads.
app.MapHub<Melvavel.LocalApi.Realtime.SyncHub>("/hubs/sync");

// Kitchen-call destinations for the caller's tenant.
app.MapGet("/api/v1/kitchen-call/destinations",
        async (System.Security.Claims.ClaimsPrincipal principal, Npgsql.NpgsqlDataSource ds, CancellationToken ct) =>
    {
        // The destinations are looked up for the caller's tenant only.
        var user = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
        await using var conn = await ds.OpenConnectionAsync(ct);
        // The cancellation token is passed on, so an aborted request stops the query.
        var t = await Melvavel.LocalApi.Schemas.KitchenPeerService.LikelyTargetsAsync(conn, user.TenantId, ct);
        // The result's properties are returned under camel-case names.
        return Results.Ok(new
        {
            ownerDisplay = t.OwnerDisplay,
            forwardedHosts = t.ForwardedHosts,
            kitchenIds = t.KitchenIds,
            stationIds = t.StationIds,
        });
    })
    .RequireAuthorization();

// Blocks until the host stops. The database bootstrap task started earlier keeps running alongside
// it.
app.Run();
