/*
 * Configures and starts the local API server: it registers services, optional TLS, CORS, JWT
 * authentication and permission policies, runs database migrations when enabled, then maps the
 * REST endpoints and the real-time hub before app.Run. A request passes through the protection
 * middleware, default and static files, CORS, authentication, authorization and the license
 * feature gate, in that order, before reaching a handler. Most handlers turn the JWT principal
 * into tenant, establishment and user ids with CurrentUser.From, hand them to a scoped service,
 * and convert the service outcome into an HTTP result with ToResult or helpers such as ApiAuth,
 * ApiSale and ApiOrderAsync. Several write handlers ask LicenseGuard first and fall through to the
 * service only when it yields null.
 */
using System.Net;
using System.Security.Claims;
using System.Threading.RateLimiting;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.OpenApi.Models;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Options;
using Npgsql;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Cash;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Licensing;
using Melvavel.LocalApi.Orders;
using Melvavel.LocalApi.Printing;
using Melvavel.LocalApi.Security;
using Melvavel.LocalApi.Sales;
using Melvavel.LocalApi.Staff;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Inventory;
using Melvavel.LocalApi.Customers;
using Melvavel.LocalApi.Reports;
using Melvavel.LocalApi.Settings;
using Melvavel.LocalApi.Sync;

// When running as a Windows service the content root is pinned to the executable's folder, because
// a service's working directory is the system folder, and relative paths such as "data/media"
// would otherwise resolve there; outside a service, null keeps the default content root.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService()
        ? AppContext.BaseDirectory
        : null,
});
// UseWindowsService has no effect when the process is not started by the Service Control Manager,
// so the same binary also runs as a console app.
builder.Host.UseWindowsService(options => options.ServiceName = "Melvavel Local API");

// Configuration partagée avec l'UI d'administration (Windows), si elle existe.
var adminConfig = WindowsHosting.ConfigFile();
// ConfigFile may return null when the Windows administration UI is absent; the JSON file is then
// skipped, and even when a path is returned the file may be missing because it is registered as
// optional.
if (adminConfig is not null)
{
    // Added after the default sources, so its values override appsettings.json for the same keys;
    // it is read once, since reloadOnChange is off.
    builder.Configuration.AddJsonFile(adminConfig, optional: true, reloadOnChange: false);
}

// Les clés de protection servent à des secrets persistés (2FA chiffré côté
// serveur) : depuis Security:DataPath, sinon à côté du dossier des médias.
var protectionPath = builder.Configuration["Security:DataPath"]
    ?? Path.GetFullPath(Path.Combine(builder.Configuration["Media:Path"] ?? "data/media", "..", "securite"));
// Example of the fallback: with neither Security:DataPath nor Media:Path set, "data/media" is
// combined with ".." and "securite" and made absolute, giving the full path of "data/securite",
// and keys are stored in its "cles" subfolder. The fixed application name keeps data protected
// under it readable even if the install folder, and so the default discriminator, changes.
builder.Services.AddDataProtection()
    .SetApplicationName("melvavel-local")
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(protectionPath, "cles")));

// TLS facultatif : actif seulement si un port HTTPS est configuré, avec un
// certificat chargé ou créé dans le dossier de sécurité.
var tls = TlsInfo.Disabled;
// A null HttpsPort leaves tls as TlsInfo.Disabled and Kestrel unconfigured here, so the server
// listens on whatever URLs the host configuration gives it.
var httpsPort = builder.Configuration.GetValue<int?>("Tls:HttpsPort");
if (httpsPort is { } httpsListenPort)
{
    var publicHost = builder.Configuration["Tls:PublicHost"];
    // The detected LAN address is used only when no host is configured and detection is switched
    // on; DetectLanAddress may still return null, and the certificate is then created or loaded
    // without a host.
    if (string.IsNullOrWhiteSpace(publicHost)
        && builder.Configuration.GetValue<bool>("Tls:DetectHost"))
    {
        publicHost = WindowsHosting.DetectLanAddress();
    }
    // Read before ConfigureKestrel because the Kestrel callback runs later and captures these
    // locals.
    var httpLoopbackOnly = builder.Configuration.GetValue<bool>("Tls:HttpLoopbackOnly");
    // The certificate lives next to the data protection keys under protectionPath, so both move
    // together when Security:DataPath changes.
    var certificate = TlsCertificate.LoadOrCreate(protectionPath, publicHost);
    // Plain HTTP keeps listening even when HTTPS is enabled; its port defaults to 8080 when
    // Tls:HttpPort is absent.
    var httpListenPort = builder.Configuration.GetValue<int>("Tls:HttpPort", 8080);
    // Explicit Listen calls take precedence over URLs given by configuration or environment, so
    // with TLS enabled these are the only endpoints.
    builder.WebHost.ConfigureKestrel(kestrel =>
    {
        // With HttpLoopbackOnly set, plain HTTP listens on loopback only; the LAN gets HTTPS.
        if (httpLoopbackOnly)
        {
            // ListenLocalhost binds both the IPv4 and IPv6 loopback addresses, so only processes
            // on the same machine reach plain HTTP.
            kestrel.ListenLocalhost(httpListenPort);
        }
        else
        {
            kestrel.ListenAnyIP(httpListenPort);
        }
        // The HTTPS endpoint always listens on every interface, whatever HttpLoopbackOnly says.
        kestrel.ListenAnyIP(httpsListenPort, listen =>
            listen.UseHttps(https => https.ServerCertificate = certificate));
    });

    // The advertised port may differ from the listening one; for example, with HttpsPort 8443 and
    // no PublishedPort, clients are told 8443, while PublishedPort 443 would advertise 443 while
    // Kestrel still listens on 8443.
    var publishedHttpsPort = builder.Configuration.GetValue<int?>("Tls:PublishedPort") ?? httpsListenPort;
    // The fingerprint, SPKI pin and UTC expiry are computed once at startup; a certificate renewed
    // on disk is not seen until the process restarts.
    tls = new TlsInfo(
        Enabled: true,
        HttpsPort: publishedHttpsPort,
        Fingerprint: TlsCertificate.Fingerprint(certificate),
        SpkiPin: TlsCertificate.SpkiPin(certificate),
        PublicHost: string.IsNullOrWhiteSpace(publicHost) ? null : publicHost.Trim(),
        NotAfter: certificate.NotAfter.ToUniversalTime());
}
// Registered as a singleton instance so endpoint handlers can take TlsInfo as a parameter, as the
// server-info and QR endpoints do.
builder.Services.AddSingleton(tls);
// Scoped services get one instance per HTTP request, so state they keep does not cross requests.
builder.Services.AddScoped<DeviceService>();
builder.Services.AddScoped<MfaService>();
builder.Services.AddScoped<BackupService>();
// Binds the "Backups" section lazily; BackupService receives the values through IOptions when it
// is created.
builder.Services.Configure<BackupOptions>(builder.Configuration.GetSection("Backups"));
// Needed for minimal API endpoints to appear in the generated OpenAPI document.
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(options =>
{
    // The document name "v1" is also the path segment used by UseSwagger and UseSwaggerUI further
    // down.
    options.SwaggerDoc("v1", new OpenApiInfo { Title = "Melvavel Local API", Version = "v1" });
    // An HTTP bearer scheme lets Swagger UI send an Authorization header with a pasted token.
    options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
    {
        Type = SecuritySchemeType.Http,
        Scheme = "bearer",
        BearerFormat = "JWT",
        Description = "Jeton d'accès JWT (type Bearer), valable 15 minutes.",
    });
    // Attaching the requirement globally makes Swagger UI send the token on every operation,
    // including anonymous ones; the scope list is empty because HTTP bearer schemes carry no
    // scopes.
    options.AddSecurityRequirement(new OpenApiSecurityRequirement
    {
        {
            new OpenApiSecurityScheme
            {
                // The reference must use the same id, "Bearer", as the definition above, or the
                // requirement points to nothing.
                Reference = new OpenApiReference
                {
                    Type = ReferenceType.SecurityScheme,
                    Id = "Bearer",
                },
            },
            Array.Empty<string>()
        },
    });
});
// Both branches define the single "web" policy that UseCors("web") applies to the whole pipeline.
builder.Services.AddCors(options => options.AddPolicy("web", policy =>
{
    // Development only accepts browser origins from the local dev servers; other environments
    // accept every origin.
    if (builder.Environment.IsDevelopment())
    {
        policy.SetIsOriginAllowed(origin =>
            {
                // TryCreate fails on a missing or malformed Origin, which then counts as not
                // local.
                var isLocalAuthority = Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                    && (uri.Host == "localhost"
                        || uri.Host == "127.0.0.1"
                        || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                    && (uri.HostNameType != UriHostNameType.IPv4
                        || IPAddress.TryParse(uri.Host, out var remote)
                        && LocalNetwork.IsPrivateOrLoopback(remote));
                // The port test is a substring match on the whole origin text, not a comparison
                // with uri.Port.
                return isLocalAuthority
                    && (origin.Contains(":5173", StringComparison.OrdinalIgnoreCase)
                    || origin.Contains(":5174", StringComparison.OrdinalIgnoreCase)
                    || origin.Contains(":5175", StringComparison.OrdinalIgnoreCase));
            })
            .AllowAnyHeader()
            .AllowAnyMethod();
    }
    // Clients natifs (outils CLI) envoient un en-tête Origin arbitraire.
    // La sécurité vient ensuite du jeton Bearer, de l'audit et du contrôle de licence.
    else
    {
        // With SetIsOriginAllowed the middleware echoes the caller's origin rather than "*";
        // Location is exposed so browser code can read the URL of resources returned with 201
        // Created.
        policy.SetIsOriginAllowed(_ => true)
            .AllowAnyHeader()
            .AllowAnyMethod()
            .WithExposedHeaders("Location");
    }
}));

// The connection string is looked up when the singleton is first resolved, so a missing
// ConnectionStrings:Database throws then, not at registration; one pooled data source is shared by
// every request.
builder.Services.AddSingleton(sp =>
    new NpgsqlDataSourceBuilder(sp.GetRequiredService<IConfiguration>().GetConnectionString("Database")
        ?? throw new InvalidOperationException("ConnectionStrings:Database manquant.")).Build());
// Singletons here live for the whole process, unlike the scoped services that follow.
builder.Services.AddSingleton<DatabaseMigrator>();
// AuditWriter is a singleton, so it can be injected into any handler alongside scoped services.
builder.Services.AddSingleton<AuditWriter>();
// Each domain service below is scoped: handlers receive a fresh instance per request through
// parameter injection.
builder.Services.AddScoped<AuthService>();
builder.Services.AddScoped<UserAdminService>();
builder.Services.AddScoped<SaleService>();
builder.Services.AddScoped<PaymentService>();
builder.Services.AddScoped<AfterSaleService>();
builder.Services.AddScoped<CashSessionService>();
builder.Services.AddScoped<PrintService>();
builder.Services.AddScoped<OrderService>();
builder.Services.AddScoped<ReservationService>();
builder.Services.AddScoped<DeliveryService>();
builder.Services.AddScoped<AttendanceService>();
builder.Services.AddScoped<CatalogService>();
builder.Services.AddScoped<PromotionService>();
builder.Services.AddScoped<StockService>();
builder.Services.AddScoped<PurchaseService>();
builder.Services.AddScoped<CustomerService>();
builder.Services.AddScoped<LoyaltyService>();
builder.Services.AddScoped<ReportService>();
builder.Services.AddScoped<ClosingService>();
builder.Services.AddScoped<SettingsService>();
builder.Services.AddScoped<UserDirectoryService>();
// Media:Path is also read directly above for the security folder fallback; this binding serves
// MediaOptions consumers such as the ESC/POS endpoint.
builder.Services.Configure<MediaOptions>(builder.Configuration.GetSection("Media"));
// A single LiveEvents instance is shared by all handlers, which publish order, table and item
// events through it.
builder.Services.AddSingleton<LiveEvents>();
// Required by MapHub further down; without it the hub endpoint cannot be mapped.
builder.Services.AddSignalR();
builder.Services.Configure<PrintingOptions>(builder.Configuration.GetSection("Printing"));
// PrintWorker runs in the background for the life of the host, started before the server accepts
// requests.
builder.Services.AddHostedService<PrintWorker>();
builder.Services.Configure<SyncOptions>(builder.Configuration.GetSection("Sync"));
// A named client; its timeout and User-Agent apply to every client created under "central".
builder.Services.AddHttpClient("central", client =>
{
    client.Timeout = TimeSpan.FromMinutes(2);
    // ParseAdd throws on an invalid product token, so the User-Agent string must stay in
    // product/version form.
    client.DefaultRequestHeaders.UserAgent.ParseAdd("Melvavel-Local/2.1");
});
// Same User-Agent as "central" but with a 35-minute timeout; callers choose the client by name.
builder.Services.AddHttpClient("central-gros", client =>
{
    // Traitements longs côté API centrale.
    client.Timeout = TimeSpan.FromMinutes(35);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("Melvavel-Local/2.1");
});
// CentralHttp is a singleton and can take IHttpClientFactory to create the named clients per call.
builder.Services.AddSingleton<CentralHttp>();
builder.Services.AddScoped<SyncService>();
builder.Services.AddScoped<RemoteCommandService>();
builder.Services.AddScoped<UpdateService>();
builder.Services.Configure<UpdateOptions>(builder.Configuration.GetSection("Updates"));
builder.Services.AddScoped<SetupService>();
builder.Services.Configure<SetupOptions>(builder.Configuration.GetSection("Setup"));
// SyncAgent runs in the background for the whole process, next to the on-demand sync endpoints.
builder.Services.AddHostedService<SyncAgent>();
builder.Services.Configure<LicensingOptions>(builder.Configuration.GetSection("Licensing"));
// Services that take a TimeProvider receive the system clock.
builder.Services.AddSingleton(TimeProvider.System);
// LicenseService is a singleton, so the same instance serves every request and every LicenseGuard
// call.
builder.Services.AddSingleton<LicenseService>();
builder.Services.Configure<AuthOptions>(builder.Configuration.GetSection("Auth"));
// "Bearer" becomes the default authentication scheme, and AddJwtBearer registers its handler under
// that same name, which is why the named options below use "Bearer".
builder.Services.AddAuthentication("Bearer")
    .AddJwtBearer();
// Configuring the named options through DI lets the JWT settings come from the bound AuthOptions,
// read when the options are first built rather than at registration.
builder.Services.AddOptions<Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions>("Bearer")
    .Configure<IOptions<AuthOptions>>((o, auth) =>
    {
        // Keeps "sub", "tid" and the other short claim names that CurrentUser.From reads.
        o.MapInboundClaims = false;
        // Issuer, audience, lifetime and signing-key checks all come from
        // AuthService.ValidationParameters, so token creation and validation share one source of
        // settings.
        o.TokenValidationParameters = AuthService.ValidationParameters(auth.Value);
        // Une désactivation ou un changement de rôle coupe la session sans
        // attendre l'expiration du JWT.
        o.Events = UserStatusGuard.JwtEvents();
    });
// Example of the named policies below: a user whose only claim is perm "kitchen.update" passes
// "orders.view" and "kitchen.write" but is refused "orders.write"; a user with "sale.create"
// passes "orders.view" and "orders.write" but not "kitchen.write".
builder.Services.AddAuthorization(options =>
{
    // One "perm:<code>" policy per permission, for RequirePermission.
    options.AddPermissionPolicies();
    // Politiques nommées des écrans salle et cuisine.
    foreach (var (policyName, permissions) in new[]
    {
        ("orders.view", new[] { "order.manage", "sale.create", "kitchen.update" }),
        ("orders.write", new[] { "order.manage", "sale.create" }),
        ("kitchen.write", new[] { "kitchen.update", "order.manage" }),
    })
    {
        // Any one of the listed "perm" claims passes. Endpoints refer to these names through
        // RequireAuthorization("orders.view") and similar calls.
        options.AddPolicy(policyName, policy => policy
            .RequireAuthenticatedUser()
            .RequireClaim("perm", permissions));
    }
});

// Protection applicative, dont la limite de débit « connexion ».
builder.AddMelvavelProtection();

// Service registration ends here; from this point the container is built and nothing more can be
// added to builder.Services.
var app = builder.Build();

// Registered before every other middleware, so protection runs ahead of static files, CORS and
// authentication.
app.UseMelvavelProtection();

// AuthOptions is read once from the root provider and reused for the signing key and for demo
// secrets.
var authOptions = app.Services.GetRequiredService<IOptions<AuthOptions>>().Value;
AuthService.SigningKey(authOptions);
// Migration runs by default and completes before app.Run, so no request is served on a schema that
// has not been migrated; setting Database:MigrateOnStartup to false skips both migration and demo
// seeding.
if (app.Configuration.GetValue<bool>("Database:MigrateOnStartup", true))
{
    // Demo seeding is off unless Database:SeedDemoData is true.
    var seed = app.Configuration.GetValue<bool>("Database:SeedDemoData", false);
    // The migrator is resolved from the root provider, which works because it is a singleton.
    await app.Services.GetRequiredService<DatabaseMigrator>().MigrateAsync(seed);
    // Demo secrets are applied only when seeding and only after MigrateAsync has finished.
    if (seed)
    {
        await DemoSecrets.ApplyAsync(app.Services.GetRequiredService<NpgsqlDataSource>(), authOptions);
    }
}

// Must come before UseStaticFiles: it only rewrites a folder request such as "/" to its default
// document, which UseStaticFiles then serves.
app.UseDefaultFiles();
// Files found under the web root are served here, ahead of CORS, authentication and the license
// gate.
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = context =>
    {
        // Le service worker (précache de l'index) et son manifeste
        // doivent toujours être revalidés.
        var path = context.File.Name;
        // context.File.Name is the bare file name, so these two names match in any folder; every
        // other static file keeps default caching.
        if (path == "service-worker.js" || path == "manifest.webmanifest")
        {
            // "no-cache" lets the browser keep the file but makes it revalidate with the server
            // before each use, so a new service worker is picked up.
            context.Context.Response.Headers.CacheControl = "no-cache";
        }
    },
});
// Placed before authentication and authorization so CORS preflight requests, which carry no token,
// are answered.
app.UseCors("web");
// Swagger is on unless Api:Swagger is explicitly false.
if (app.Configuration.GetValue<bool>("Api:Swagger", true))
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

// Authentication populates HttpContext.User from the bearer token; authorization then applies each
// endpoint's policy.
app.UseAuthentication();
app.UseAuthorization();
// Runs after authentication and authorization, so the gate sees the authenticated user of the
// request.
app.UseMiddleware<Melvavel.LocalApi.Licensing.LicenseFeatureGate>();

// ----- Mises à jour -----
var updates = app.MapGroup("/api/v1/updates").WithTags("Mises à jour");
// StatusAsync is returned directly and serialized by the framework.
updates.MapGet("", (UpdateService service) => service.StatusAsync())
    .RequirePermission("establishment.manage");
// CheckUpdatesNowAsync returning false means no check could be made, answered with 409 and a
// message asking to link the server to the central server first; on success the updated status is
// returned.
updates.MapPost("/check", async (SyncService sync, UpdateService updates) => await sync.CheckUpdatesNowAsync()
        ? Results.Ok(await updates.StatusAsync())
        : Results.Json(new { error = "Reliez d'abord ce serveur au serveur central (Paramètres → Serveur central)." }, statusCode: 409))
    .RequirePermission("establishment.manage");
// RequestServerInstallAsync returning false means nothing to install and yields 409; the audit
// entry is written only after a request has been accepted.
updates.MapPost("/server/install", async (UpdateService service, ClaimsPrincipal user, AuditWriter audit, HttpContext http) =>
    {
        // Returning early keeps the refusal out of the audit log.
        if (!await service.RequestServerInstallAsync()) return Results.Conflict(new { error = "Aucune nouvelle version du serveur à installer." });
        // CurrentUser.From reads short claim names such as "sub" and "tid", which MapInboundClaims
        // = false leaves unmapped.
        var u = CurrentUser.From(user);
        // Fills the tenant, establishment and user columns and passes null for the three other
        // values; HttpContext goes along with them.
        await audit.WriteAsync("update.server_requested", u.TenantId, u.EstablishmentId, u.UserId, null, null, null, http);
        // Status is re-read after the request so the response reflects the requested install.
        return Results.Ok(await service.StatusAsync());
    })
    .RequirePermission("establishment.manage");

// Reports setup progress for the caller's own establishment, taken from the token, not from the
// route.
app.MapGet("/api/v1/onboarding", async (ClaimsPrincipal user, NpgsqlDataSource ds) =>
{
    // All five queries filter on this id, so the checks never count another establishment's rows.
    var estId = CurrentUser.From(user).EstablishmentId;
    // One connection is opened and reused for the five sequential queries, then disposed at the
    // end of the handler.
    await using var db = await ds.OpenConnectionAsync();
    var c = new
    {
        hasUsers = await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*)::int FROM utilisateurs WHERE etablissement_id = @e", new { e = estId }),
        hasProducts = await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*)::int FROM produits WHERE etablissement_id = @e", new { e = estId }),
        hasAreas = await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*)::int FROM zones_service WHERE etablissement_id = @e", new { e = estId }),
        // Emplacements tactiles seulement (les sections plan sans table ne
        // comptent pas comme « avant-service prêt »).
        hasTables = await db.ExecuteScalarAsync<int>(
            """
            SELECT COUNT(*)::int FROM tables_service t
            JOIN zones_service z ON z.id = t.zone_id
            WHERE z.etablissement_id = @e
              AND (t.est_bar OR t.couvert_defaut IS NOT NULL)
            """, new { e = estId }),
        hasPin = await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*)::int FROM utilisateurs WHERE etablissement_id = @e AND pin_hash IS NOT NULL", new { e = estId }),
    };
    // Completion needs every count above zero; for example 3 users, 0 products, 1 area, 2 tables
    // and 1 PIN gives completed = false, and the counts are returned anyway so the UI can show the
    // missing step.
    var done = c.hasUsers > 0 && c.hasProducts > 0 && c.hasAreas > 0 && c.hasTables > 0 && c.hasPin > 0;
    // The response carries both the overall flag and the raw counts under "checks".
    return Results.Ok(new
    {
        completed = done,
        checks = c,
    });
}).RequirePermission("establishment.manage").WithTags("Établissement");

// News needs only a signed-in user, unlike the status and install routes that need
// establishment.manage.
updates.MapGet("/news", (UpdateService service) => service.NewsAsync())
    .RequireAuthorization();
// Anonymous, so an updater can query it without a token; the download url is built from
// u.Component as returned by the service, not from the raw route value.
updates.MapGet("/{component}/latest", async (string component, UpdateService service) =>
        await service.LatestAsync(component) is { } u
            ? Results.Ok(new { u.Component, u.Version, u.Size, u.Sha256, u.Notes, url = $"/api/v1/updates/{u.Component}/file" })
            : Results.NotFound(new { error = "Aucune mise à jour disponible." }))
    .AllowAnonymous();
// The service builds the file result itself; no permission applies.
updates.MapGet("/{component}/file", (string component, UpdateService service) => service.FileAsync(component))
    .AllowAnonymous();

// ----- Installation initiale -----
app.MapGet("/api/v1/setup", async (SetupService setup, HttpContext http) => Results.Ok(await setup.StatusAsync(http)))
    .AllowAnonymous();
// Anonymous but limited by the "connexion" rate limiter, like the login endpoints.
app.MapPost("/api/v1/setup", (SetupRequest request, SetupService setup, HttpContext http) =>
        setup.RunAsync(request, http))
    .AllowAnonymous()
    .RequireRateLimiting("connexion");

// ----- Santé -----
app.MapGet("/health", async (NpgsqlDataSource db) =>
{
    // Always answers 200; a failed connection or query only switches status to "degraded" and
    // database to false, so callers must read the body.
    var databaseOk = true;
    // Any exception, including one from opening the connection, is swallowed and only recorded as
    // the false flag.
    try
    {
        // SELECT 1 checks both that a pooled connection can be opened and that the server answers
        // a query.
        await using var conn = await db.OpenConnectionAsync();
        // The scalar result is ignored; reaching this line without an exception is the whole test.
        await conn.ExecuteScalarAsync("SELECT 1");
    }
    catch
    {
        // The exception details are discarded and not returned to the caller.
        databaseOk = false;
    }
    // The body shape is the same in both states, so clients can rely on both fields being present.
    return Results.Ok(new
    {
        status = databaseOk ? "ok" : "degraded",
        database = databaseOk,
    });
}).AllowAnonymous();

// ----- Auth -----
var auth = app.MapGroup("/api/v1/auth").WithTags("Auth");
// Anonymous and rate limited; ApiAuth turns the service's login outcome into the HTTP response.
auth.MapPost("/login", async (LoginRequest req, AuthService svc, HttpContext http) =>
        ApiAuth(await svc.LoginWithPasswordAsync(req, http)))
    .AllowAnonymous()
    .RequireRateLimiting("connexion");
// Same rate limiter as password login, so PIN attempts share the "connexion" limit.
auth.MapPost("/pin-login", async (PinLoginRequest req, AuthService svc, HttpContext http) =>
        ApiAuth(await svc.LoginWithPinAsync(req, http)))
    .AllowAnonymous()
    .RequireRateLimiting("connexion");
// The second factor is verified anonymously, since the caller has no access token yet at that
// step.
auth.MapPost("/mfa/verify", async (MfaVerifyRequest req, AuthService svc, HttpContext http) =>
        ApiAuth(await svc.VerifyMfaAsync(req, http)))
    .AllowAnonymous()
    .RequireRateLimiting("connexion");
// PermsOf passes the caller's permission set to the MFA status.
auth.MapGet("/mfa", (ClaimsPrincipal user, MfaService svc) => svc.StatusAsync(CurrentUser.From(user), PermsOf(user)))
    .RequireAuthorization();
// Setup, enable and disable act only on the caller taken from the token.
auth.MapPost("/mfa/setup", async (ClaimsPrincipal user, MfaService svc) =>
        (await svc.SetupAsync(CurrentUser.From(user))).ToResult())
    .RequireAuthorization();
// The code in the request body is handed to EnableAsync with the caller and the HTTP context.
auth.MapPost("/mfa/enable", async (MfaCodeRequest req, ClaimsPrincipal user, MfaService svc, HttpContext http) =>
    (await svc.EnableAsync(CurrentUser.From(user), req, http)).ToResult()).RequireAuthorization();
// DisableAsync receives its own request type, distinct from the enable request.
auth.MapPost("/mfa/disable", async (MfaDisableRequest req, ClaimsPrincipal user, MfaService svc, HttpContext http) =>
    (await svc.DisableAsync(CurrentUser.From(user), req, http)).ToResult()).RequireAuthorization();
// Resets the second factor of another user, chosen by route id; it requires user.manage and is
// mapped on app, outside the auth group, with the Auth tag added by hand.
app.MapPost("/api/v1/users/{id:guid}/mfa/reset", async (Guid id, ClaimsPrincipal user, MfaService svc, HttpContext http) =>
    (await svc.ResetAsync(CurrentUser.From(user), id, http)).ToResult()).WithTags("Auth").RequirePermission("user.manage");

// ----- Infos serveur (endpoint public : identité et test de connexion) -----
app.MapGet("/api/v1/server-info", async (TlsInfo tls, NpgsqlDataSource ds) =>
{
    // L'identité d'un établissement est lue en base seulement pour
    // l'afficher, jamais pour bloquer les écrans de connexion.
    object? establishment = null;
    // Any failure to reach the database leaves establishment null; the endpoint still answers 200
    // with the TLS details.
    try
    {
        // The connection is disposed when this try block ends.
        await using var db = await ds.OpenConnectionAsync();
        // Takes the first establishment in id order; with no rows the id is null and no name is
        // looked up.
        var id = await db.ExecuteScalarAsync<Guid?>("SELECT id FROM etablissements ORDER BY id LIMIT 1");
        // Guid? is used so an empty table gives null rather than Guid.Empty.
        if (id is not null)
        {
            // Declared outside the inner try so both the normal and the fallback query can assign
            // them.
            string? name;
            string? network;
            string? logoVersion;
            // nullif(trim(...), '') turns a missing, empty or blank JSON value into NULL, so
            // clients receive null rather than "".
            try
            {
                (name, network, logoVersion) = await db.QuerySingleAsync<(string, string?, string?)>(
                    """
                    SELECT nom,
                           nullif(trim(brand_settings->>'network_code'), ''),
                           nullif(trim(brand_settings->>'kiosk_logo_version'), '')
                    FROM etablissements WHERE id = @id
                    """, new { id });
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedColumn)
            {
                // Base sans JSONB de marque.
                (name, network, logoVersion) = await db.QuerySingleAsync<(string, string?, string?)>(
                    "SELECT nom, NULL, NULL FROM etablissements WHERE id = @id", new { id });
            }
            // The anonymous object serializes with these property names, id, name, network and
            // logoVersion.
            establishment = new { id, name, network, logoVersion };
        }
    }
    catch { }
    // Plain HTTP mode still reports the TlsInfo values, with scheme "http".
    return Results.Ok(new
    {
        name = "Melvavel Local",
        version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "dev",
        mode = new
        {
            host = tls.PublicHost,
            port = tls.HttpsPort,
            scheme = tls.Enabled ? "https" : "http",
            // Empreinte du certificat : l'opérateur la compare avec le panneau.
            fingerprint = tls.Fingerprint,
            spkiPin = tls.SpkiPin,
            certExpiresAt = tls.NotAfter,
        },
        establishment,
    });
}).AllowAnonymous().WithTags("Sécurité");

// QR d'appairage pour un nouveau poste.
app.MapGet("/api/v1/server-info/qr", (string? format, TlsInfo tls) =>
{
    // Pairing through QR needs HTTPS; without it the caller gets 400 with code "tls_disabled".
    if (!tls.Enabled)
    {
        return Results.BadRequest(new { code = "tls_disabled",
            message = "HTTPS non activé sur ce serveur." });
    }
    // Host chain: configured PublicHost, then a freshly detected LAN address, then "localhost".
    var host = tls.PublicHost ?? WindowsHosting.DetectLanAddress() ?? "localhost";
    string payload = format switch
    {
        "json" => System.Text.Json.JsonSerializer.Serialize(new
        {
            host,
            port = tls.HttpsPort,
            scheme = "https",
            fingerprint = tls.Fingerprint,
        }),
        _ => $"https://{host}:{tls.HttpsPort}/",
    };
    // The generator, QR data and renderer are disposed when the handler returns.
    using var generator = new QRCoder.QRCodeGenerator();
    // Error correction level Q lets a QR code be read with roughly a quarter of its modules
    // damaged, at the cost of a larger code.
    using var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q);
    // PngByteQRCode renders straight to PNG bytes.
    using var qr = new QRCoder.PngByteQRCode(data);
    // 8 pixels per module; the bytes are returned as an image/png file result.
    return Results.File(qr.GetGraphic(8), "image/png");
}).AllowAnonymous().WithTags("Sécurité");

// ----- Postes enrôlés -----
var devices = app.MapGroup("/api/v1/devices").WithTags("Sécurité");
// Anonymous and rate limited, since a new device has no token before enrollment.
devices.MapPost("/enroll", async (EnrollRequest req, DeviceService svc, HttpContext http) =>
    (await svc.EnrollAsync(req, http)).ToResult()).AllowAnonymous().RequireRateLimiting("connexion");
// Listing, creating enrollment codes and revoking devices all need establishment.manage.
devices.MapGet("", async (ClaimsPrincipal user, DeviceService svc) =>
    Results.Ok(await svc.ListAsync(CurrentUser.From(user)))).RequirePermission("establishment.manage");
// CreateCodeAsync takes the caller and the request; the code comes back through the outcome.
devices.MapPost("/enrollment-codes", async (EnrollmentCodeRequest request, ClaimsPrincipal user, DeviceService svc) =>
    (await svc.CreateCodeAsync(CurrentUser.From(user), request)).ToResult()).RequirePermission("establishment.manage");
// Revocation also receives the HTTP context alongside the request body.
devices.MapPost("/{id:guid}/revoke", async (Guid id, RevokeDeviceRequest request, ClaimsPrincipal user,
        DeviceService svc, HttpContext http) => (await svc.RevokeAsync(CurrentUser.From(user), id, request, http)).ToResult())
    .RequirePermission("establishment.manage");
// Mapped under /api/v1/security, separate from the devices group, though both use DeviceService.
var hardening = app.MapGroup("/api/v1/security").WithTags("Sécurité");
// The settings are read per caller from the token.
hardening.MapGet("/settings", async (ClaimsPrincipal user, DeviceService devices) =>
        Results.Ok(await devices.GetSettingsAsync(CurrentUser.From(user))))
    .RequirePermission("establishment.manage");
// The HTTP context is passed in with the settings input.
hardening.MapPut("/settings", async (SecuritySettingsInput input, ClaimsPrincipal user, DeviceService devices,
        HttpContext http) =>
    (await devices.SetSettingsAsync(CurrentUser.From(user), input, http)).ToResult()).RequirePermission("establishment.manage");

// ----- Gestion de la synchronisation -----
var sync = app.MapGroup("/api/v1/sync").WithTags("Synchronisation")
    .RequirePermission("establishment.manage");
// Every sync route inherits establishment.manage from the group's RequirePermission.
sync.MapGet("/status", (ClaimsPrincipal user, SyncService service) =>
    service.StatusAsync(CurrentUser.From(user)));
// Activation receives the request body and the HTTP context.
sync.MapPost("/activate", async (ActivateCentralRequest request, ClaimsPrincipal user, SyncService service, HttpContext http) =>
    (await service.ActivateAsync(CurrentUser.From(user), request, http)).ToResult());
// Disabling takes no body, only the caller and the HTTP context.
sync.MapPost("/disable", async (ClaimsPrincipal user, SyncService service, HttpContext http) =>
    (await service.DisableAsync(CurrentUser.From(user), http)).ToResult());
// Runs one sync pass synchronously inside the request, for the caller's tenant only.
sync.MapPost("/run", async (ClaimsPrincipal user, SyncService service) =>
{
    // CurrentUser.From is called once here because both the run and the status need it.
    var u = CurrentUser.From(user);
    // RunOnceAsync takes only the tenant id, not the whole user.
    var run = await service.RunOnceAsync(u.TenantId);
    // Status is read after the run so it reflects what was just pushed; a sync error comes back
    // inside the body with 200, not as an error status.
    return Results.Ok(new { pushed = run.Pushed, rejected = run.Rejected, configItems = run.ConfigItems, error = run.Error, status = await service.StatusAsync(u) });
});
// Returns the number of failed items reset, under "reset".
sync.MapPost("/retry-failed", async (ClaimsPrincipal user, SyncService service) =>
    Results.Ok(new { reset = await service.RetryFailedAsync(CurrentUser.From(user)) }));

// ----- Présence : badges, pointages -----
var attendance = app.MapGroup("/api/v1/attendance").WithTags("Présence");
// Badges, photos, reports, corrections and manual entries need report.read; capture, clock and
// presence need only authentication.
attendance.MapGet("/badges", async (ClaimsPrincipal user, AttendanceService service) =>
    Results.Ok(await service.BadgesAsync(CurrentUser.From(user)))).RequirePermission("report.read");
// Any signed-in caller can start a capture; the service's outcome is turned into the response.
attendance.MapPost("/capture", async (CaptureRequest request, ClaimsPrincipal user, AttendanceService service) =>
    (await service.ChallengeAsync(CurrentUser.From(user), request)).ToResult())
    .RequireAuthorization();
// Lists the photos attached to one attendance record.
attendance.MapGet("/{id:guid}/photos", async (Guid id, ClaimsPrincipal user, AttendanceService service) =>
    Results.Ok(await service.PhotosAsync(CurrentUser.From(user), id))).RequirePermission("report.read");
// Aperçu réservé aux rôles qui contrôlent la présence.
attendance.MapGet("/photos/{id:guid}", async (
        Guid id, ClaimsPrincipal user, AttendanceService service, HttpContext http) =>
{
    // no-store keeps the photo out of browser and proxy caches.
    http.Response.Headers.CacheControl = "no-store";
    // nosniff makes browsers honor the declared image/png type instead of guessing.
    http.Response.Headers.XContentTypeOptions = "nosniff";
    // A null photo, whatever the reason inside the service, gives a plain 404.
    var photo = await service.PhotoAsync(CurrentUser.From(user), id);
    // The content type is always image/png.
    return photo is null ? Results.NotFound() : Results.File(photo, "image/png");
})
    .RequirePermission("report.read");
// Pointage par totem authentifié.
attendance.MapPost("/clock", async (ClockRequest request, ClaimsPrincipal user, AttendanceService service,
        HttpContext http) =>
    (await service.ClockAsync(CurrentUser.From(user), request, http)).ToResult()).RequireAuthorization();
// Current presence is open to any signed-in caller.
attendance.MapGet("/present", async (ClaimsPrincipal user, AttendanceService service) =>
    Results.Ok(await service.PresentAsync(CurrentUser.From(user)))).RequireAuthorization();
// from and to are passed through as raw strings; parsing and their defaults are left to
// ReportAsync.
attendance.MapGet("/report", async (string? from, string? to, ClaimsPrincipal user, AttendanceService service) =>
    Results.Ok(await service.ReportAsync(CurrentUser.From(user), from, to))).RequirePermission("report.read");
// Corrections target one record by route id.
attendance.MapPost("/{id:guid}/correct", async (Guid id, AttendanceCorrection request, ClaimsPrincipal user, AttendanceService service) =>
    (await service.CorrectAsync(CurrentUser.From(user), id, request)).ToResult()).RequirePermission("report.read");
// A successful manual entry is answered with the collection path as its location.
attendance.MapPost("", async (ManualAttendance request, ClaimsPrincipal user, AttendanceService service) =>
    (await service.AddAsync(CurrentUser.From(user), request)).ToResult("/api/v1/attendance")).RequirePermission("report.read");

// ----- Licence, facturation, promotions -----
var licenses = app.MapGroup("/api/v1/licenses").WithTags("Licence");
// Reads the license for the tenant and establishment in the caller's token, for any signed-in
// user.
licenses.MapGet("/current", async (ClaimsPrincipal user, LicenseService licenses) =>
{
    // The user is read once and both ids come from it.
    var u = CurrentUser.From(user);
    return Results.Ok(await licenses.CurrentAsync(u.TenantId, u.EstablishmentId));
}).RequireAuthorization();
// The request's cancellation token is forwarded, so the call to the service stops if the client
// disconnects.
licenses.MapGet("/billing", (ClaimsPrincipal user, SyncService sync, CancellationToken ct) =>
    sync.BillingAsync(CurrentUser.From(user), ct)).RequirePermission("establishment.manage");
// Promo checks and payment declarations use types nested in SyncService and also forward the
// cancellation token.
licenses.MapPost("/promo", (SyncService.PromoCheck request, ClaimsPrincipal user,
        SyncService sync, CancellationToken ct) => sync.CheckPromoAsync(CurrentUser.From(user), request, ct))
    .RequirePermission("establishment.manage");
// Declaring a payment needs establishment.manage like the other billing routes.
licenses.MapPost("/payments", (SyncService.PaymentDeclaration request, ClaimsPrincipal user,
        SyncService sync, CancellationToken ct) => sync.DeclarePaymentAsync(CurrentUser.From(user), request, ct))
    .RequirePermission("establishment.manage");

// ----- Sauvegardes -----
var backups = app.MapGroup("/api/v1/backups").WithTags("Sécurité");
// Status is synchronous and returned directly.
backups.MapGet("", (BackupService backups) => backups.Status())
    .RequirePermission("establishment.manage");
// RequestAsync receives the caller and the HTTP context; the outcome decides the response.
backups.MapPost("/run", async (ClaimsPrincipal user, BackupService backups, HttpContext http) =>
        (await backups.RequestAsync(CurrentUser.From(user), http)).ToResult())
    .RequirePermission("establishment.manage");

// ----- Session, utilisateurs -----
auth.MapPost("/logout", async (ClaimsPrincipal user, AuthService svc, HttpContext http) =>
    {
        // Logout always ends in 204 once LogoutAsync completes, whatever the service found to do.
        await svc.LogoutAsync(CurrentUser.From(user), http);
        // No body is returned, only 204.
        return Results.NoContent();
    })
    .RequireAuthorization();
// A null result from GetCurrentAsync becomes 401 even though the token itself passed validation.
auth.MapGet("/me", async (ClaimsPrincipal user, AuthService svc) =>
        await svc.GetCurrentAsync(CurrentUser.From(user)) is { } info ? Results.Ok(info) : Results.Unauthorized())
    .RequireAuthorization();

// Routes under /api/v1/users; the MFA reset route shares the prefix but is mapped on app.
var userApi = app.MapGroup("/api/v1/users").WithTags("Utilisateurs");
// The switch maps UserCreated to 201 with a Location of the new id, UserRejected to its own status
// code and message, and any other outcome to 500.
userApi.MapPost("", async (CreateUserRequest request, ClaimsPrincipal user, UserAdminService svc, HttpContext http) =>
        await svc.CreateAsync(CurrentUser.From(user), PermsOf(user), request, http) switch
        {
            UserCreated created => Results.Created($"/api/v1/users/{created.UserId}", new { id = created.UserId }),
            UserRejected rejected => Results.Json(new { error = rejected.Error }, statusCode: rejected.StatusCode),
            _ => Results.StatusCode(500)
        })
    .RequirePermission("user.manage");
// The directory list is returned directly by the service.
userApi.MapGet("", (ClaimsPrincipal user, UserDirectoryService svc) =>
    svc.ListAsync(CurrentUser.From(user))).RequirePermission("user.manage");
// Roles are listed at /api/v1/roles but tagged with the users group and guarded by user.manage.
app.MapGet("/api/v1/roles", (ClaimsPrincipal user, UserDirectoryService svc) =>
    svc.RolesAsync(CurrentUser.From(user))).RequirePermission("user.manage").WithTags("Utilisateurs");
// Updates go through UserDirectoryService, not UserAdminService, which handles creation.
userApi.MapPut("/{id:guid}", async (Guid id, UpdateUserRequest request, ClaimsPrincipal user,
        UserDirectoryService svc, HttpContext http) =>
    (await svc.UpdateAsync(CurrentUser.From(user), id, request, http)).ToResult()).RequirePermission("user.manage");
// Credentials are set for the user in the route, with the HTTP context passed along.
userApi.MapPost("/{id:guid}/credentials", async (Guid id, CredentialsRequest request, ClaimsPrincipal user,
        UserDirectoryService svc, HttpContext http) =>
    (await svc.SetCredentialsAsync(CurrentUser.From(user), id, request, http)).ToResult()).RequirePermission("user.manage");

// ----- Paramètres de l'établissement -----
var settings = app.MapGroup("/api/v1/settings").WithTags("Paramètres")
    .RequirePermission("establishment.manage");
// Every settings route inherits establishment.manage from the group, including the receipt
// preview.
settings.MapGet("", async (ClaimsPrincipal user, SettingsService svc) =>
    Results.Ok(await svc.GetAsync(CurrentUser.From(user))));
// UpdateAsync returns an outcome that ToResult turns into the response.
settings.MapPut("", async (UpdateSettingsRequest request, ClaimsPrincipal user, SettingsService svc) =>
    (await svc.UpdateAsync(CurrentUser.From(user), request)).ToResult());
// Multipart form: the file plus optional raster text, width in bytes and height, where missing
// numbers become 0. Antiforgery is disabled because endpoints that bind IFormFile require
// antiforgery validation by default.
settings.MapPost("/logo", async (IFormFile file, [Microsoft.AspNetCore.Mvc.FromForm] string? raster,
        [Microsoft.AspNetCore.Mvc.FromForm] int? rasterWidthBytes, [Microsoft.AspNetCore.Mvc.FromForm] int? rasterHeight,
        ClaimsPrincipal user, SettingsService svc) =>
        (await svc.SaveLogoAsync(CurrentUser.From(user), file, raster, rasterWidthBytes ?? 0, rasterHeight ?? 0)).ToResult())
    .DisableAntiforgery();
// DeleteLogoAsync's return value is sent back as the 200 body.
settings.MapDelete("/logo", async (ClaimsPrincipal user, SettingsService svc) =>
    Results.Ok(await svc.DeleteLogoAsync(CurrentUser.From(user))));
// Module switches and brand settings each have their own PUT.
settings.MapPut("/modules", async (ModulesRequest request, ClaimsPrincipal user, SettingsService svc) =>
    (await svc.UpdateModulesAsync(CurrentUser.From(user), request)).ToResult());
// The brand body binds to BrandSettings.
settings.MapPut("/brand", async (BrandSettings brand, ClaimsPrincipal user, SettingsService svc) =>
    (await svc.UpdateBrandAsync(CurrentUser.From(user), brand)).ToResult());
// Mapped on app, outside the settings group: the establishment comes from the route id rather than
// the token, and LicenseService is passed to BrandAsync.
app.MapGet("/api/v1/establishments/{id:guid}/brand", async (Guid id, SettingsService svc, LicenseService licenses) =>
{
    // A null brand gives 404.
    var brand = await svc.BrandAsync(id, licenses);
    // Only this null check decides between 200 and 404.
    return brand is not null ? Results.Ok(brand) : Results.NotFound();
}).WithTags("Paramètres");
// Anonymous, by establishment id; the service produces the whole result.
app.MapGet("/api/v1/establishments/{id:guid}/logo", (Guid id, SettingsService svc) =>
    svc.GetLogoAsync(id)).AllowAnonymous().WithTags("Paramètres");
// The preview is computed by a static method without a service instance or database connection.
settings.MapPost("/receipt-preview", (ReceiptPreviewRequest request, ClaimsPrincipal user) =>
{
    // On success the value is wrapped as { preview }; on error ToResult builds the response.
    var preview = SettingsService.Preview(CurrentUser.From(user), request);
    // Error null is the success test, not Value.
    return preview.Error is null ? Results.Ok(new { preview = preview.Value }) : preview.ToResult();
});
// Registers are listed per caller.
settings.MapGet("/registers", async (ClaimsPrincipal user, SettingsService svc) =>
    Results.Ok(await svc.RegistersAsync(CurrentUser.From(user))));
// A null id means create; the location points at the registers list.
settings.MapPost("/registers", async (RegisterRequest request, ClaimsPrincipal user, SettingsService svc) =>
    (await svc.SaveRegisterAsync(CurrentUser.From(user), null, request)).ToResult("/api/v1/settings/registers"));
// The same SaveRegisterAsync with the route id updates an existing register.
settings.MapPut("/registers/{id:guid}", async (Guid id, RegisterRequest request, ClaimsPrincipal user, SettingsService svc) =>
    (await svc.SaveRegisterAsync(CurrentUser.From(user), id, request)).ToResult());
// Areas are listed per caller.
settings.MapGet("/areas", async (ClaimsPrincipal user, SettingsService svc) =>
    Results.Ok(await svc.AreasAsync(CurrentUser.From(user))));
// Area updates take the route id and the request body.
settings.MapPut("/areas/{id:guid}", async (Guid id, AreaUpdateRequest request, ClaimsPrincipal user, SettingsService svc) =>
    (await svc.UpdateAreaAsync(CurrentUser.From(user), id, request)).ToResult());
// Success returns { deleted } with the service value; errors go through ToResult.
settings.MapDelete("/tables/{id:guid}", async (Guid id, ClaimsPrincipal user, SettingsService svc) =>
{
    // The outcome is kept in a variable because both Error and Value are read.
    var outcome = await svc.DeleteTableAsync(CurrentUser.From(user), id);
    // Error null is the success test.
    return outcome.Error is null ? Results.Ok(new { deleted = outcome.Value }) : outcome.ToResult();
});
// Same pattern as table deletion, for areas.
settings.MapDelete("/areas/{id:guid}", async (Guid id, ClaimsPrincipal user, SettingsService svc) =>
{
    // DeleteAreaAsync takes the caller and the route id.
    var outcome = await svc.DeleteAreaAsync(CurrentUser.From(user), id);
    // Error null is the success test.
    return outcome.Error is null ? Results.Ok(new { deleted = outcome.Value }) : outcome.ToResult();
});
// Table updates take the route id and the request body.
settings.MapPut("/tables/{id:guid}", async (Guid id, TableUpdateRequest request, ClaimsPrincipal user, SettingsService svc) =>
    (await svc.UpdateTableAsync(CurrentUser.From(user), id, request)).ToResult());

// ----- Catalogue, stock -----
app.MapGet("/api/v1/products", async (Guid? categoryId, ClaimsPrincipal user, CatalogService svc) =>
        Results.Ok((await svc.PosCatalogAsync(CurrentUser.From(user))).Where(p => categoryId is null || p.CategoryId == categoryId)))
    .RequirePermission("catalog.read").WithTags("Catalogue");
// The catalog group carries only a tag; each route sets its own permission, catalog.read for reads
// and catalog.manage for writes.
var catalog = app.MapGroup("/api/v1/catalog").WithTags("Catalogue");
// Returns the full catalog list from ListAsync.
catalog.MapGet("/products", async (ClaimsPrincipal user, CatalogService svc) =>
    Results.Ok(await svc.ListAsync(CurrentUser.From(user)))).RequirePermission("catalog.read");
// The location is built from outcome.Value?.Id before ToResult inspects the outcome.
catalog.MapPost("/products", async (ProductInput input, ClaimsPrincipal user, CatalogService svc) =>
{
    // CreateAsync receives only the caller and the input.
    var outcome = await svc.CreateAsync(CurrentUser.From(user), input);
    // The created product's id forms the location path.
    return outcome.ToResult($"/api/v1/catalog/products/{outcome.Value?.Id}");
}).RequirePermission("catalog.manage");
// Updates take the route id and the input.
catalog.MapPut("/products/{id:guid}", async (Guid id, ProductInput input, ClaimsPrincipal user, CatalogService svc) =>
    (await svc.UpdateAsync(CurrentUser.From(user), id, input)).ToResult()).RequirePermission("catalog.manage");
// Price history is read-only under catalog.read.
catalog.MapGet("/products/{id:guid}/prices", async (Guid id, ClaimsPrincipal user, CatalogService svc) =>
    Results.Ok(await svc.PriceHistoryAsync(CurrentUser.From(user), id))).RequirePermission("catalog.read");
// The image is optional in the binding, so the service also receives null when no file is sent;
// antiforgery is disabled as for the logo upload.
catalog.MapPost("/products/{id:guid}/image", async (Guid id, IFormFile? image, ClaimsPrincipal user,
    CatalogService svc) => (await svc.SaveImageAsync(CurrentUser.From(user), id, image)).ToResult())
    .RequirePermission("catalog.manage").DisableAntiforgery();
// Recipes go through ToResult, unlike plain lists.
catalog.MapGet("/products/{id:guid}/recipe", async (Guid id, ClaimsPrincipal user, CatalogService svc) =>
    (await svc.RecipeAsync(CurrentUser.From(user), id)).ToResult()).RequirePermission("catalog.read");
// Saving a recipe needs catalog.manage.
catalog.MapPut("/products/{id:guid}/recipe", async (Guid id, RecipeInput input, ClaimsPrincipal user,
    CatalogService svc) => (await svc.SaveRecipeAsync(CurrentUser.From(user), id, input)).ToResult())
    .RequirePermission("catalog.manage");
// Promotions are listed under catalog.read.
catalog.MapGet("/promotions", async (ClaimsPrincipal user, PromotionService svc) =>
    Results.Ok(await svc.ListAsync(CurrentUser.From(user)))).RequirePermission("catalog.read");
// A null id creates; the route id in the PUT below updates.
catalog.MapPost("/promotions", async (PromotionInput input, ClaimsPrincipal user, PromotionService svc) =>
    (await svc.SaveAsync(CurrentUser.From(user), null, input)).ToResult("/api/v1/catalog/promotions")).RequirePermission("catalog.manage");
// Same SaveAsync call with the route id.
catalog.MapPut("/promotions/{id:guid}", async (Guid id, PromotionInput input, ClaimsPrincipal user, PromotionService svc) =>
    (await svc.SaveAsync(CurrentUser.From(user), id, input)).ToResult()).RequirePermission("catalog.manage");
// Categories are listed per caller.
catalog.MapGet("/categories", async (ClaimsPrincipal user, CatalogService svc) =>
    Results.Ok(await svc.CategoriesAsync(CurrentUser.From(user)))).RequirePermission("catalog.read");
// Same create and update split as promotions, with a null id for creation.
catalog.MapPost("/categories", async (CategoryInput input, ClaimsPrincipal user, CatalogService svc) =>
    (await svc.SaveCategoryAsync(CurrentUser.From(user), null, input)).ToResult("/api/v1/catalog/categories")).RequirePermission("catalog.manage");
// SaveCategoryAsync with the route id updates an existing category.
catalog.MapPut("/categories/{id:guid}", async (Guid id, CategoryInput input, ClaimsPrincipal user, CatalogService svc) =>
    (await svc.SaveCategoryAsync(CurrentUser.From(user), id, input)).ToResult()).RequirePermission("catalog.manage");
// Preview and commit share ImportAsync with the same body; the final flag is true here and false
// on commit, so a client can send one payload to both.
catalog.MapPost("/import/preview", async (ImportRequest request, ClaimsPrincipal user, CatalogService svc) =>
    (await svc.ImportAsync(CurrentUser.From(user), request, true)).ToResult()).RequirePermission("catalog.manage");
// Commit passes false as the final flag.
catalog.MapPost("/import/commit", async (ImportRequest request, ClaimsPrincipal user, CatalogService svc) =>
    (await svc.ImportAsync(CurrentUser.From(user), request, false)).ToResult()).RequirePermission("catalog.manage");
// Anonymous image by product id, mapped outside the catalog group.
app.MapGet("/api/v1/products/{id:guid}/image", (Guid id, CatalogService svc) =>
    svc.GetImageAsync(id)).WithTags("Catalogue").AllowAnonymous();

// Stock routes need stock.read for reads and stock.manage for writes, apart from the policy PUT.
var stock = app.MapGroup("/api/v1/inventory").WithTags("Stock");
// Balances are listed per caller.
stock.MapGet("/balances", async (ClaimsPrincipal user, StockService svc) =>
    Results.Ok(await svc.BalancesAsync(CurrentUser.From(user)))).RequirePermission("stock.read");
// Movements of one product, by route id.
stock.MapGet("/products/{id:guid}/movements", async (Guid id, ClaimsPrincipal user, StockService svc) =>
    Results.Ok(await svc.MovementsAsync(CurrentUser.From(user), id))).RequirePermission("stock.read");
// A recorded movement is answered with the balances path as its location.
stock.MapPost("/movements", async (StockMovementRequest request, ClaimsPrincipal user, StockService svc) =>
    (await svc.RecordAsync(CurrentUser.From(user), request)).ToResult("/api/v1/inventory/balances")).RequirePermission("stock.manage");
// Lists other establishments, under stock.read.
stock.MapGet("/establishments", async (ClaimsPrincipal user, StockService svc) =>
    Results.Ok(await svc.OtherEstablishmentsAsync(CurrentUser.From(user)))).RequirePermission("stock.read");
// Transfers are listed per caller.
stock.MapGet("/transfers", async (ClaimsPrincipal user, StockService svc) =>
    Results.Ok(await svc.TransfersAsync(CurrentUser.From(user)))).RequirePermission("stock.read");
// A transfer is answered with the transfers list path as its location.
stock.MapPost("/transfers", async (StockTransferRequest request, ClaimsPrincipal user, StockService svc) =>
    (await svc.TransferAsync(CurrentUser.From(user), request)).ToResult("/api/v1/inventory/transfers")).RequirePermission("stock.manage");
// Supplier routes use PurchaseService though they live in the inventory group.
stock.MapGet("/suppliers", async (ClaimsPrincipal user, PurchaseService svc) =>
    Results.Ok(await svc.SuppliersAsync(CurrentUser.From(user)))).RequirePermission("stock.read");
// A null id creates a supplier.
stock.MapPost("/suppliers", async (SupplierInput input, ClaimsPrincipal user, PurchaseService svc) =>
    (await svc.SaveSupplierAsync(CurrentUser.From(user), null, input)).ToResult("/api/v1/inventory/suppliers")).RequirePermission("stock.manage");
// The route id updates one.
stock.MapPut("/suppliers/{id:guid}", async (Guid id, SupplierInput input, ClaimsPrincipal user, PurchaseService svc) =>
    (await svc.SaveSupplierAsync(CurrentUser.From(user), id, input)).ToResult()).RequirePermission("stock.manage");
// Purchase orders are listed per caller.
stock.MapGet("/purchase-orders", async (ClaimsPrincipal user, PurchaseService svc) =>
    Results.Ok(await svc.OrdersAsync(CurrentUser.From(user)))).RequirePermission("stock.read");
// A single order goes through ToResult, so a failed lookup is answered by the outcome.
stock.MapGet("/purchase-orders/{id:guid}", async (Guid id, ClaimsPrincipal user, PurchaseService svc) =>
    (await svc.OrderAsync(CurrentUser.From(user), id)).ToResult()).RequirePermission("stock.read");
// Creation builds its location from the new order's id.
stock.MapPost("/purchase-orders", async (PurchaseOrderInput input, ClaimsPrincipal user, PurchaseService svc) =>
{
    // A null id means a new order.
    var outcome = await svc.SaveOrderAsync(CurrentUser.From(user), null, input);
    // The location uses outcome.Value?.Id.
    return outcome.ToResult($"/api/v1/inventory/purchase-orders/{outcome.Value?.Id}");
}).RequirePermission("stock.manage");
// The same SaveOrderAsync with the route id updates an order.
stock.MapPut("/purchase-orders/{id:guid}", async (Guid id, PurchaseOrderInput input, ClaimsPrincipal user,
    PurchaseService svc) => (await svc.SaveOrderAsync(CurrentUser.From(user), id, input)).ToResult()).RequirePermission("stock.manage");
// Send and cancel share ChangeStatusAsync and differ only by the action string "send" or "cancel".
stock.MapPost("/purchase-orders/{id:guid}/send", async (Guid id, PurchaseActionInput input, ClaimsPrincipal user,
    PurchaseService svc) => (await svc.ChangeStatusAsync(CurrentUser.From(user), id, "send", input)).ToResult()).RequirePermission("stock.manage");
// Same call as send with "cancel".
stock.MapPost("/purchase-orders/{id:guid}/cancel", async (Guid id, PurchaseActionInput input, ClaimsPrincipal user,
    PurchaseService svc) => (await svc.ChangeStatusAsync(CurrentUser.From(user), id, "cancel", input)).ToResult()).RequirePermission("stock.manage");
// Receiving an order answers with that order's path as location.
stock.MapPost("/purchase-orders/{id:guid}/receive", async (Guid id, ReceiveInput input, ClaimsPrincipal user,
    PurchaseService svc) => (await svc.ReceiveAsync(CurrentUser.From(user), id, input)).ToResult($"/api/v1/inventory/purchase-orders/{id}")).RequirePermission("stock.manage");
// The policy is returned under the key negativePolicy.
stock.MapGet("/policy", async (ClaimsPrincipal user, StockService svc) =>
    Results.Ok(new { negativePolicy = await svc.GetPolicyAsync(CurrentUser.From(user)) })).RequirePermission("stock.read");
// Reading the policy needs stock.read, but changing it needs establishment.manage.
stock.MapPut("/policy", async (StockPolicyRequest request, ClaimsPrincipal user, StockService svc) =>
    (await svc.SetPolicyAsync(CurrentUser.From(user), request)).ToResult()).RequirePermission("establishment.manage");

// ----- Clients, fidélité, coupons -----
var customers = app.MapGroup("/api/v1/customers").WithTags("Clients");
// debt == true maps a missing or false query value to false; search is passed as given.
customers.MapGet("", async (string? search, bool? debt, ClaimsPrincipal user, CustomerService s) =>
    Results.Ok(await s.ListAsync(CurrentUser.From(user), search, debt == true))).RequirePermission("customer.read");
// One customer by route id.
customers.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, CustomerService s) =>
    (await s.GetAsync(CurrentUser.From(user), id)).ToResult()).RequirePermission("customer.read");
// Creation passes the caller's permissions as well.
customers.MapPost("", async (CustomerInput input, ClaimsPrincipal user, CustomerService s) =>
{
    // PermsOf(user) is passed next to the user and the input.
    var outcome = await s.CreateAsync(CurrentUser.From(user), PermsOf(user), input);
    // The location uses the new customer's id.
    return outcome.ToResult($"/api/v1/customers/{outcome.Value?.Id}");
}).RequirePermission("customer.manage");
// Updates also receive the caller's permissions.
customers.MapPut("/{id:guid}", async (Guid id, CustomerInput input, ClaimsPrincipal user, CustomerService s) =>
    (await s.UpdateAsync(CurrentUser.From(user), PermsOf(user), id, input)).ToResult()).RequirePermission("customer.manage");
// Settlements need payment.record, not customer.manage, and answer with the customer path as
// location.
customers.MapPost("/{id:guid}/settlements", async (Guid id, SettlementRequest request, ClaimsPrincipal user, CustomerService s) =>
    (await s.SettleAsync(CurrentUser.From(user), id, request)).ToResult($"/api/v1/customers/{id}")).RequirePermission("payment.record");
// Loyalty movements need customer.read.
customers.MapGet("/{id:guid}/loyalty", async (Guid id, ClaimsPrincipal user, LoyaltyService s) =>
    (await s.MovementsAsync(CurrentUser.From(user), id)).ToResult()).RequirePermission("customer.read");
// Manual point adjustments need the separate customer.credit permission.
customers.MapPost("/{id:guid}/loyalty/adjust", async (Guid id, LoyaltyAdjustRequest request,
    ClaimsPrincipal user, LoyaltyService s) => (await s.AdjustAsync(CurrentUser.From(user), id, request)).ToResult())
    .RequirePermission("customer.credit");
// Any signed-in caller may read the loyalty rules.
app.MapGet("/api/v1/loyalty/rules", async (ClaimsPrincipal user, LoyaltyService s) =>
    Results.Ok(await s.GetRulesAsync(CurrentUser.From(user)))).WithTags("Fidélité").RequireAuthorization();
// Changing them needs establishment.manage.
app.MapPut("/api/v1/loyalty/rules", async (LoyaltyRulesInput input, ClaimsPrincipal user, LoyaltyService s) =>
    (await s.SetRulesAsync(CurrentUser.From(user), input)).ToResult())
    .WithTags("Fidélité").RequirePermission("establishment.manage");
// code has no default, so a request without it is refused with 400 by parameter binding; a missing
// subtotal is checked as 0.
app.MapGet("/api/v1/coupons/check", async (string code, decimal? subtotal, ClaimsPrincipal user, LoyaltyService s) =>
    (await s.CheckCouponAsync(CurrentUser.From(user), code, subtotal ?? 0m)).ToResult()).WithTags("Fidélité").RequirePermission("sale.create");
// Coupon listing needs catalog.manage, even for reading.
catalog.MapGet("/coupons", async (ClaimsPrincipal user, LoyaltyService s) =>
    Results.Ok(await s.CouponsAsync(CurrentUser.From(user)))).RequirePermission("catalog.manage");
// A null id creates a coupon.
catalog.MapPost("/coupons", async (CouponInput input, ClaimsPrincipal user, LoyaltyService s) =>
    (await s.SaveCouponAsync(CurrentUser.From(user), null, input)).ToResult("/api/v1/catalog/coupons")).RequirePermission("catalog.manage");
// The route id updates one.
catalog.MapPut("/coupons/{id:guid}", async (Guid id, CouponInput input, ClaimsPrincipal user, LoyaltyService s) =>
    (await s.SaveCouponAsync(CurrentUser.From(user), id, input)).ToResult()).RequirePermission("catalog.manage");

// ----- Rapports, clôtures -----
var reports = app.MapGroup("/api/v1/reports").WithTags("Rapports");
// Summary and CSV both take raw from and to strings, passed as given.
reports.MapGet("/summary", async (string? from, string? to, ClaimsPrincipal user, ReportService svc) =>
    (await svc.SummaryAsync(CurrentUser.From(user), from, to)).ToResult()).RequirePermission("report.read");
// The CSV export uses the same date inputs as the summary.
reports.MapGet("/sales.csv", async (string? from, string? to, ClaimsPrincipal user, ReportService svc) =>
{
    // Content and FileName come from the service.
    var csv = await svc.SalesCsvAsync(CurrentUser.From(user), from, to);
    // On success the file is sent with a UTF-8 CSV type and a download name; on error ToResult
    // answers.
    return csv.Error is null ? Results.File(csv.Value.Content, "text/csv; charset=utf-8", csv.Value.FileName) : csv.ToResult();
}).RequirePermission("report.read");

// Every closing route needs report.read, including creating a closing.
var closings = app.MapGroup("/api/v1/closings").WithTags("Clôtures");
// The preview is read per caller.
closings.MapGet("/preview", async (ClaimsPrincipal user, ClosingService svc) =>
    Results.Ok(await svc.PreviewAsync(CurrentUser.From(user)))).RequirePermission("report.read");
// The body is optional; with none, a default ClosingRequest is used.
closings.MapPost("", async (ClosingRequest? request, ClaimsPrincipal user, ClosingService svc) =>
{
    // An empty body becomes new ClosingRequest().
    var z = await svc.CloseAsync(CurrentUser.From(user), request ?? new ClosingRequest());
    // The location uses the closing's id.
    return z.ToResult($"/api/v1/closings/{z.Value?.Id}");
}).RequirePermission("report.read");
// Without limit, 60 closings are listed.
closings.MapGet("", async (int? limit, ClaimsPrincipal user, ClosingService svc) =>
    Results.Ok(await svc.ListAsync(CurrentUser.From(user), limit ?? 60))).RequirePermission("report.read");
// Verification is read per caller.
closings.MapGet("/verify", async (ClaimsPrincipal user, ClosingService svc) =>
    Results.Ok(await svc.VerifyAsync(CurrentUser.From(user)))).RequirePermission("report.read");
// One closing by route id, through ToResult.
closings.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, ClosingService svc) =>
    (await svc.GetAsync(CurrentUser.From(user), id)).ToResult()).RequirePermission("report.read");

// ----- Ventes -----
app.MapPost("/api/v1/sales", async (CreateSaleRequest request, ClaimsPrincipal user, SaleService svc,
    AuditWriter audit, LicenseService licenses, HttpContext http, CancellationToken ct) =>
{
    // Three steps run in order and each earlier one that yields a result ends the request: tenant
    // and establishment ids in the body are checked against the token, then the license, and only
    // then is the sale created. The context's last flag is true only when the caller holds
    // sale.discount.
    var u = CurrentUser.From(user);
    return await GuardTenant(u, request.TenantId, request.EstablishmentId, audit, http)
        ?? await LicenseGuard(licenses, u)
        ?? ApiSale(await svc.CreateAsync(
            new SaleContext(u.TenantId, u.EstablishmentId, u.UserId, PermsOf(user).Contains("sale.discount")), request, ct));
})
    .RequirePermission("sale.create").WithTags("Ventes");
// Payments use the three-argument SaleContext, without the discount flag.
app.MapPost("/api/v1/payments", async (RecordPaymentRequest request, ClaimsPrincipal user, PaymentService svc) =>
{
    // The user is read once for the context.
    var u = CurrentUser.From(user);
    // The sale id comes from the request body.
    var payment = await svc.RecordAsync(new SaleContext(u.TenantId, u.EstablishmentId, u.UserId), request);
    // The location points at the sale, not at the payment.
    return payment.ToResult($"/api/v1/sales/{request.SaleId}");
})
    .RequirePermission("payment.record").WithTags("Paiements");
// Actions après vente : ventes du vendeur, remboursement et annulation.
app.MapGet("/api/v1/sales/mine", async (ClaimsPrincipal user, AfterSaleService svc) =>
        Results.Ok(await svc.ListTodayAsync(CurrentUser.From(user), ownOnly: true)))
    .RequirePermission("sale.create").WithTags("Ventes");
app.MapGet("/api/v1/sales", async (ClaimsPrincipal user, AfterSaleService svc) =>
        Results.Ok(await svc.ListTodayAsync(CurrentUser.From(user))))
    .RequirePermission("sale.create").WithTags("Ventes");
// Not found is answered with a JSON error and status 404.
app.MapGet("/api/v1/sales/{id:guid}", async (Guid id, ClaimsPrincipal user, AfterSaleService svc) =>
        await svc.GetAsync(CurrentUser.From(user), id) is { } sale
            ? Results.Ok(sale) : Results.Json(new { error = "Vente introuvable." }, statusCode: 404))
    .RequirePermission("sale.create").WithTags("Ventes");
// Refunds need sale.void and answer with the sale path as location.
app.MapPost("/api/v1/sales/{id:guid}/refunds", async (Guid id, RefundRequest request, ClaimsPrincipal user,
        AfterSaleService svc) =>
    (await svc.RefundAsync(CurrentUser.From(user), id, request)).ToResult($"/api/v1/sales/{id}"))
    .RequirePermission("sale.void").WithTags("Ventes");
// Voiding also needs sale.void.
app.MapPost("/api/v1/sales/{id:guid}/void", async (Guid id, VoidSaleRequest request, ClaimsPrincipal user,
        AfterSaleService svc) =>
    (await svc.VoidAsync(CurrentUser.From(user), id, request)).ToResult())
    .RequirePermission("sale.void").WithTags("Ventes");
// Confirm and fail both need payment.confirm and go through AfterSaleService.
app.MapPost("/api/v1/payments/{id:guid}/confirm", async (Guid id, PaymentDecisionRequest request, ClaimsPrincipal user,
        AfterSaleService svc) =>
    (await svc.ConfirmPaymentAsync(CurrentUser.From(user), id, request)).ToResult())
    .RequirePermission("payment.confirm").WithTags("Paiements");
// Same request type as confirm.
app.MapPost("/api/v1/payments/{id:guid}/fail", async (Guid id, PaymentDecisionRequest request, ClaimsPrincipal user,
        AfterSaleService svc) =>
    (await svc.FailPaymentAsync(CurrentUser.From(user), id, request)).ToResult())
    .RequirePermission("payment.confirm").WithTags("Paiements");

// WebSocket temps réel (supervision, cuisine) — voir EventsHub.
app.MapHub<EventsHub>("/hubs/events");

// ----- Salle et cuisine -----
var orders = app.MapGroup("/api/v1").WithTags("Tables et commandes");
// Reads use the "orders.view" policy, writes "orders.write", item status "kitchen.write".
orders.MapGet("/tables", async (ClaimsPrincipal user, OrderService svc) =>
    Results.Ok(await svc.ListTablesAsync(CurrentUser.From(user)))).RequireAuthorization("orders.view");
// Open orders are listed per caller.
orders.MapGet("/orders", async (ClaimsPrincipal user, OrderService svc) =>
    Results.Ok(await svc.ListOpenAsync(CurrentUser.From(user)))).RequireAuthorization("orders.view");
// Not found is answered with a JSON error and 404.
orders.MapGet("/orders/{id:guid}", async (Guid id, ClaimsPrincipal user, OrderService svc) =>
    await svc.GetAsync(CurrentUser.From(user), id) is { } order ? Results.Ok(order) : Results.NotFound(new { error = "Commande introuvable." }))
    .RequireAuthorization("orders.view");
// A missing station defaults to "kitchen".
orders.MapGet("/kitchen", async (string? station, ClaimsPrincipal user, OrderService svc) =>
    Results.Ok(await svc.KitchenAsync(CurrentUser.From(user), station ?? "kitchen"))).RequireAuthorization("orders.view");
// The license check runs first; a refusal is returned without opening an order.
orders.MapPost("/orders", async (OpenOrderRequest request, ClaimsPrincipal user, OrderService svc, LiveEvents live,
    LicenseService licenses) =>
        // The event is published only after the order is opened.
        await LicenseGuard(licenses, CurrentUser.From(user))
            ?? await ApiOrderAsync(live, user, await svc.OpenAsync(CurrentUser.From(user), request), "order.opened"))
    .RequireAuthorization("orders.write");
// Adding items publishes "order.changed" through ApiOrderAsync.
orders.MapPost("/orders/{id:guid}/items", async (Guid id, AddItemsRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    await ApiOrderAsync(live, user, await svc.AddItemsAsync(CurrentUser.From(user), id, request), "order.changed"))
    .RequireAuthorization("orders.write");
// The version body is optional; a default OrderVersionRequest is used when it is absent.
orders.MapPost("/orders/{id:guid}/send", async (Guid id, OrderVersionRequest? request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    await ApiOrderAsync(live, user, await svc.SendAsync(CurrentUser.From(user), id, request ?? new OrderVersionRequest()), "order.sent"))
    .RequireAuthorization("orders.write");
// Item cancellation receives the caller's permissions and publishes "item.cancelled".
orders.MapPost("/orders/{id:guid}/items/{itemId:guid}/cancel",
    async (Guid id, Guid itemId, CancelRequest request, ClaimsPrincipal user, OrderService svc, LiveEvents live) =>
        await ApiOrderAsync(live, user, await svc.CancelItemAsync(CurrentUser.From(user), PermsOf(user), id, itemId, request), "item.cancelled"))
    .RequireAuthorization("orders.write");
// The date is a raw string passed to DayAsync.
orders.MapGet("/reservations", async (string? date, ClaimsPrincipal user, ReservationService svc) =>
        Results.Ok(await svc.DayAsync(CurrentUser.From(user), date)))
    .RequireAuthorization("orders.view");
// Creation answers with the reservations path as location.
orders.MapPost("/reservations", async (ReservationInput input, ClaimsPrincipal user, ReservationService svc) =>
        (await svc.CreateAsync(CurrentUser.From(user), input)).ToResult("/api/v1/reservations"))
    .RequireAuthorization("orders.write");
// Updates take the route id and the input.
orders.MapPut("/reservations/{id:guid}", async (Guid id, ReservationInput input, ClaimsPrincipal user,
        ReservationService svc) => (await svc.UpdateAsync(CurrentUser.From(user), id, input)).ToResult())
    .RequireAuthorization("orders.write");
// Status changes take their own request type.
orders.MapPost("/reservations/{id:guid}/status", async (Guid id, ReservationStatusRequest request, ClaimsPrincipal user,
        ReservationService svc) => (await svc.SetStatusAsync(CurrentUser.From(user), id, request)).ToResult())
    .RequireAuthorization("orders.write");
// The body and its table are optional, so SeatAsync may get a null table id.
orders.MapPost("/reservations/{id:guid}/seat", async (Guid id, SeatRequest? request, ClaimsPrincipal user,
        ReservationService svc, LicenseService licenses, LiveEvents live) =>
    await LicenseGuard(licenses, CurrentUser.From(user))
        // Published only after seating succeeds, for the order it opened.
        ?? await ApiOrderAsync(live, user, await svc.SeatAsync(CurrentUser.From(user), id, request?.TableId), "order.changed"))
    .RequireAuthorization("orders.write");
// Only an explicit pending=false passes true to ListAsync; a missing value or true passes false.
orders.MapGet("/deliveries", async (bool? pending, ClaimsPrincipal user, DeliveryService svc) =>
        Results.Ok(await svc.ListAsync(CurrentUser.From(user), pending == false)))
    .RequireAuthorization("orders.view");
// Delivery staff are listed under orders.view.
orders.MapGet("/deliveries/staff", async (ClaimsPrincipal user, DeliveryService svc) =>
        Results.Ok(await svc.StaffAsync(CurrentUser.From(user)))).RequireAuthorization("orders.view");
// The license check runs before creation, as for opening an order.
orders.MapPost("/deliveries", async (DeliveryInput input, ClaimsPrincipal user, DeliveryService svc, LicenseService licenses) =>
    await LicenseGuard(licenses, CurrentUser.From(user))
        ?? (await svc.CreateAsync(CurrentUser.From(user), input)).ToResult("/api/v1/deliveries"))
    .RequireAuthorization("orders.write");
// Status changes are keyed by the order id.
orders.MapPost("/deliveries/{orderId:guid}/status", async (Guid orderId, DeliveryStatusRequest request, ClaimsPrincipal user, DeliveryService svc) =>
        (await svc.SetStatusAsync(CurrentUser.From(user), orderId, request)).ToResult()).RequireAuthorization("orders.write");
// Splitting an item publishes "order.changed".
orders.MapPost("/orders/{id:guid}/items/{itemId:guid}/split",
    async (Guid id, Guid itemId, SplitItemRequest request, ClaimsPrincipal user, OrderService svc, LiveEvents live) =>
        await ApiOrderAsync(live, user, await svc.SplitItemAsync(CurrentUser.From(user), id, itemId, request), "order.changed"))
    .RequireAuthorization("orders.write");
// A transfer publishes "table.updated".
orders.MapPost("/orders/{id:guid}/transfer", async (Guid id, TransferRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    await ApiOrderAsync(live, user, await svc.TransferAsync(CurrentUser.From(user), id, request), "table.updated"))
    .RequireAuthorization("orders.write");
// The extra function builds the event text from the returned order; for example a table named "T4"
// gives "Addition demandée · T4", and an order with no table name falls back to its order number.
orders.MapPost("/orders/{id:guid}/request-bill", async (Guid id, OrderVersionRequest? request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    await ApiOrderAsync(live, user, await svc.RequestBillAsync(CurrentUser.From(user), id, request ?? new OrderVersionRequest()),
        "table.updated", o => "Addition demandée · " + (o.TableName ?? o.OrderNumber)))
    .RequireAuthorization("orders.write");
// Whole-order cancellation also receives the caller's permissions.
orders.MapPost("/orders/{id:guid}/cancel", async (Guid id, CancelRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    await ApiOrderAsync(live, user, await svc.CancelOrderAsync(CurrentUser.From(user), PermsOf(user), id, request), "order.cancelled"))
    .RequireAuthorization("orders.write");
// Guarded by sale.create, not by the "orders.write" policy used by the rest of the group.
orders.MapPost("/orders/{id:guid}/checkout", async (Guid id, CheckoutRequest request, ClaimsPrincipal user,
        SaleService svc, OrderService orderSvc, LiveEvents live, CancellationToken ct) =>
{
    // The user is kept for both the sale and the event.
    var cu = CurrentUser.From(user);
    // The sale is built from the order: null tenant and establishment, an empty line list, the
    // route id as the order to settle, and the caller's expected version, customer, discount,
    // coupon, points and item ids.
    var result = await svc.CreateAsync(new SaleContext(cu.TenantId, cu.EstablishmentId, cu.UserId, PermsOf(user).Contains("sale.discount")),
        new CreateSaleRequest(null, null, request.IdempotencyKey, [], request.CashSessionId, request.Payments, id, request.ExpectedVersion,
            request.CustomerId, request.Discount, request.CouponCode, request.RedeemPoints, request.ItemIds), ct);
    // The event is published only on SaleCreated; it is "order.closed" when the reloaded order's
    // status is "closed", otherwise "order.updated", including when the order can no longer be
    // read.
    if (result is SaleCreated)
        await live.PublishAsync(cu.EstablishmentId, new LiveEvent((await orderSvc.GetAsync(cu, id))?.Status == "closed" ? "order.closed" : "order.updated", id));
    // ApiSale converts the sale result whether or not an event was published.
    return ApiSale(result);
}).RequirePermission("sale.create");
// Item status needs the "kitchen.write" policy.
orders.MapPost("/order-items/{id:guid}/status", async (Guid id, ItemStatusRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
{
    // The outcome is kept because both Value and the result are used.
    var outcome = await svc.SetItemStatusAsync(CurrentUser.From(user), id, request);
    // An event is published only when an item came back; "ready" adds a message such as "Prêt :
    // 2.5 × ..." for quantity 2.5 or "Prêt : 2 × ..." for 2, since the 0.## format drops trailing
    // zeros.
    if (outcome.Value is { } item)
        await live.PublishAsync(CurrentUser.From(user).EstablishmentId, new LiveEvent("item.status", item.OrderId, null, item.Station,
            item.Status == "ready" ? $"Prêt : {item.Quantity:0.##} × {item.ProductName}" : null));
    // The response is built from the same outcome either way.
    return outcome.ToResult();
}).RequireAuthorization("kitchen.write");
// Table status changes publish "table.updated" with the table id.
orders.MapPost("/tables/{id:guid}/status", async (Guid id, TableStatusRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
{
    // The outcome is checked before publishing.
    var outcome = await svc.SetTableStatusAsync(CurrentUser.From(user), id, request);
    // Publishing happens only when Error is null.
    if (outcome.Error is null) await live.PublishAsync(CurrentUser.From(user).EstablishmentId, new LiveEvent("table.updated", null, id));
    // The outcome decides the response.
    return outcome.ToResult();
}).RequireAuthorization("orders.write");
// Paramétrage du plan de salle : réservé à l'encadrement.
orders.MapPost("/dining-areas", async (CreateAreaRequest request,
        ClaimsPrincipal user, OrderService svc) =>
            (await svc.CreateAreaAsync(CurrentUser.From(user), request)).ToResult("/api/v1/tables"))
        .RequirePermission("establishment.manage");
// Although mapped in the orders group, creating tables needs establishment.manage, like creating
// dining areas.
orders.MapPost("/tables", async (CreateTableRequest request,
        ClaimsPrincipal user, OrderService svc) =>
            (await svc.CreateTableAsync(CurrentUser.From(user), request)).ToResult("/api/v1/tables"))
        .RequirePermission("establishment.manage");

// ----- Impression -----
var printing = app.MapGroup("/api/v1").WithTags("Impression");
// A printed receipt is answered with the print job's path as location.
printing.MapPost("/sales/{id:guid}/print-receipt", async (Guid id, ClaimsPrincipal user, PrintService svc) =>
{
    // The receipt is queued for the sale in the route.
    var outcome = await svc.PrintReceiptAsync(CurrentUser.From(user), id);
    // The location uses outcome.Value?.Id.
    return outcome.ToResult($"/api/v1/print-jobs/{outcome.Value?.Id}");
}).RequirePermission("sale.create");
// The optional status query is passed as given.
printing.MapGet("/print-jobs", async (string? status, ClaimsPrincipal user, PrintService svc) =>
    Results.Ok(await svc.ListAsync(CurrentUser.From(user), status))).RequirePermission("sale.create");
// Reports the result of one print job.
printing.MapPost("/print-jobs/{id:guid}/result", async (Guid id, PrintResultRequest request, ClaimsPrincipal user,
    PrintService svc) => (await svc.ReportResultAsync(CurrentUser.From(user), id, request)).ToResult()).RequirePermission("sale.create");
// width defaults to 80 and drawer to false; the media folder path is passed in too.
printing.MapGet("/print-jobs/{id:guid}/escpos", async (Guid id, int? width, bool? drawer, ClaimsPrincipal user,
        PrintService svc, IOptions<MediaOptions> media) =>
{
    // The media path comes from MediaOptions.
    var outcome = await svc.EscPosAsync(CurrentUser.From(user), id, width ?? 80, drawer ?? false, media.Value.Path);
    // Bytes go out as application/octet-stream; a null value falls back to ToResult.
    return outcome.Value is { } bytes ? Results.File(bytes, "application/octet-stream") : outcome.ToResult();
}).RequirePermission("sale.create");
// Retry works on one job by route id.
printing.MapPost("/print-jobs/{id:guid}/retry", async (Guid id, ClaimsPrincipal user, PrintService svc) =>
    (await svc.RetryAsync(CurrentUser.From(user), id)).ToResult()).RequirePermission("sale.create");
// Printer listing needs only sale.create.
printing.MapGet("/printers", async (ClaimsPrincipal user, PrintService svc) =>
    Results.Ok(await svc.ListPrintersAsync(CurrentUser.From(user)))).RequirePermission("sale.create");
// Adding a printer needs establishment.manage.
printing.MapPost("/printers", async (CreatePrinterRequest request, ClaimsPrincipal user, PrintService svc) =>
{
    // CreatePrinterAsync takes the caller and the request.
    var outcome = await svc.CreatePrinterAsync(CurrentUser.From(user), request);
    // The location uses the new printer's id.
    return outcome.ToResult($"/api/v1/printers/{outcome.Value?.Id}");
}).RequirePermission("establishment.manage");
// A false return from DeactivatePrinterAsync becomes 404; true becomes 204.
printing.MapDelete("/printers/{id:guid}", async (Guid id, ClaimsPrincipal user, PrintService svc) =>
    await svc.DeactivatePrinterAsync(CurrentUser.From(user), id) ? Results.NoContent() : Results.NotFound(new { error = "Imprimante introuvable." }))
    .RequirePermission("establishment.manage");

// ----- Caisse -----
var cash = app.MapGroup("/api/v1").WithTags("Caisse");
// Registers are listed under cash.open.
cash.MapGet("/cash-registers", async (ClaimsPrincipal user, CashSessionService svc) =>
    Results.Ok(await svc.ListRegistersAsync(CurrentUser.From(user)))).RequirePermission("cash.open");
// The license check runs before opening a session.
cash.MapPost("/cash-sessions/open", async (OpenSessionRequest request, ClaimsPrincipal user, CashSessionService svc,
    LicenseService licenses) =>
{
    // A non-null guard result is returned as is and the session is not opened.
    if (await LicenseGuard(licenses, CurrentUser.From(user)) is { } refused) return refused;
    // OpenAsync runs only after the guard passes.
    var session = await svc.OpenAsync(CurrentUser.From(user), request);
    // The location uses session.Value?.Id.
    return session.ToResult($"/api/v1/cash-sessions/{session.Value?.Id}");
}).RequirePermission("cash.open");
// Only authentication is needed; no open session gives a JSON error with 404.
cash.MapGet("/cash-sessions/current", async (ClaimsPrincipal user, CashSessionService svc) =>
    await svc.CurrentAsync(CurrentUser.From(user)) is { } session
        ? Results.Ok(session) : Results.Json(new { error = "Aucune session de caisse ouverte." }, statusCode: 404))
    .RequireAuthorization();
// CanReadAudit(user) is passed as a flag with the caller and the session id.
cash.MapGet("/cash-sessions/{id:guid}", async (Guid id, ClaimsPrincipal user, CashSessionService svc) =>
    (await svc.GetAsync(CurrentUser.From(user), CanReadAudit(user), id)).ToResult()).RequireAuthorization();
// Movements need cash.movement and also receive the audit flag; the location points at the
// session.
cash.MapPost("/cash-sessions/{id:guid}/movements", async (Guid id, CashMovementRequest request, ClaimsPrincipal user,
    CashSessionService svc) => (await svc.AddMovementAsync(CurrentUser.From(user), CanReadAudit(user), id, request))
        .ToResult($"/api/v1/cash-sessions/{id}"))
    .RequirePermission("cash.movement");
// Closing needs cash.close and receives the same audit flag.
cash.MapPost("/cash-sessions/{id:guid}/close", async (Guid id, CloseSessionRequest request, ClaimsPrincipal user,
    CashSessionService svc) => (await svc.CloseAsync(CurrentUser.From(user), CanReadAudit(user), id, request)).ToResult())
    .RequirePermission("cash.close");

// Blocks until the host shuts down; all endpoints must be mapped before this call.
app.Run();
