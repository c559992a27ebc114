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

// When running as a Windows service the working directory is not the install folder, so the
// content root is pinned to the binaries. Null keeps the default content root for console runs.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService()
        ? AppContext.BaseDirectory
        : null,
});
builder.Host.UseWindowsService(options => options.ServiceName = "Melvavel Local API");

// Configuration partagée avec l'UI d'administration (Windows), si elle existe.
var adminConfig = Melvavel.LocalApi.Common.WindowsHosting.ConfigFile();
if (adminConfig is not null)
{
    // This file is added after the default sources, so its keys override appsettings, environment
    // variables and command-line values. A missing file is tolerated, and edits only take effect
    // after a restart.
    builder.Configuration.AddJsonFile(adminConfig, optional: true, reloadOnChange: false);
}

// Les clés de protection servent à des secrets persistés (2FA chiffré côté
// serveur) : depuis Security:DataPath, sinon à côté du dossier des médias.
var protectionPath = builder.Configuration["Security:DataPath"]
    ?? Path.GetFullPath(Path.Combine(builder.Configuration["Media:Path"] ?? "data/media", "..", "securite"));
// The fixed application name and key folder are what let previously protected secrets be read
// back. Changing either one, or losing the "cles" folder, makes the stored encrypted 2FA secrets
// unreadable.
builder.Services.AddDataProtection()
    .SetApplicationName("melvavel-local")
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(protectionPath, "cles")));

// TLS facultatif : actif seulement si un port HTTPS est configuré, avec un
// certificat chargé ou créé dans le dossier de sécurité.
var tls = TlsInfo.Disabled;
// With no HTTPS port configured, TLS stays off and Kestrel keeps its default bindings. Everything
// inside this block is skipped.
var httpsPort = builder.Configuration.GetValue<int?>("Tls:HttpsPort");
if (httpsPort is { } kioskHttpsPort)
{
    var publicHost = builder.Configuration["Tls:PublicHost"];
    if (string.IsNullOrWhiteSpace(publicHost)
        && builder.Configuration.GetValue<bool>("Tls:DetectHost"))
    {
        // LAN detection is used only when no explicit host is configured and DetectHost is true.
        // It may still return null, and the host is then published as null.
        publicHost = WindowsHosting.DetectLanAddress();
    }
    var httpLoopbackOnly = builder.Configuration.GetValue<bool>("Tls:HttpLoopbackOnly");
    var certificate = TlsCertificate.LoadOrCreate(protectionPath, publicHost);
    var kioskHttpPort = builder.Configuration.GetValue<int>("Tls:HttpPort", 8080);
    builder.WebHost.ConfigureKestrel(kestrel =>
    {
        // With HttpLoopbackOnly set, plain HTTP listens on loopback only; the LAN gets HTTPS.
        if (httpLoopbackOnly)
        {
            kestrel.ListenLocalhost(kioskHttpPort);
        }
        else
        {
            kestrel.ListenAnyIP(kioskHttpPort);
        }
        // Explicit listeners take precedence over URL-based bindings. Once TLS is configured, only
        // the ports declared in this callback are served.
        kestrel.ListenAnyIP(kioskHttpsPort, listen =>
            listen.UseHttps(https => https.ServerCertificate = certificate));
    });

    // The port advertised to clients can differ from the listening port, for example when a
    // forwarder exposes 443 in front of 8443. It falls back to the listening port.
    var publishedHttpsPort = builder.Configuration.GetValue<int?>("Tls:PublishedPort") ?? kioskHttpsPort;
    // The fingerprint and SPKI pin are computed once from the loaded certificate. Replacing the
    // certificate file requires a restart before clients see the new values.
    tls = new TlsInfo(
        Enabled: true,
        HttpsPort: publishedHttpsPort,
        Fingerprint: TlsCertificate.Fingerprint(certificate),
        SpkiPin: TlsCertificate.SpkiPin(certificate),
        PublicHost: string.IsNullOrWhiteSpace(publicHost) ? null : publicHost.Trim(),
        NotAfter: certificate.NotAfter.ToUniversalTime());
}
// Always registered, as Disabled when there is no HTTPS port, so the endpoints that take TlsInfo
// can always resolve it.
builder.Services.AddSingleton(tls);
builder.Services.AddScoped<DeviceService>();
builder.Services.AddScoped<MfaService>();
builder.Services.AddScoped<BackupService>();
builder.Services.Configure<BackupOptions>(builder.Configuration.GetSection("Backups"));
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(options =>
{
    options.SwaggerDoc("v1", new OpenApiInfo { Title = "Melvavel Local API", Version = "v1" });
    options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
    {
        Type = SecuritySchemeType.Http,
        Scheme = "bearer",
        BearerFormat = "JWT",
        Description = "Jeton d'accès JWT (type Bearer), valable 15 minutes.",
    });
    options.AddSecurityRequirement(new OpenApiSecurityRequirement
    {
        {
            new OpenApiSecurityScheme
            {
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
builder.Services.AddCors(options => options.AddPolicy("web", policy =>
{
    if (builder.Environment.IsDevelopment())
    {
        policy.SetIsOriginAllowed(origin =>
            {
                var isLocalAuthority = Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                    && (uri.Host == "localhost"
                        || uri.Host == "127.0.0.1"
                        || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                    && (uri.HostNameType != UriHostNameType.IPv4
                        || System.Net.IPAddress.TryParse(uri.Host, out var remote)
                        && Melvavel.LocalApi.Common.LocalNetwork.IsPrivateOrLoopback(remote));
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
        // The Location header is exposed so that browser scripts can read the URL of a resource
        // the API has just created.
        policy.SetIsOriginAllowed(_ => true)
            .AllowAnyHeader()
            .AllowAnyMethod()
            .WithExposedHeaders("Location");
    }
}));

// The connection string is read when the data source is first resolved. A missing value throws at
// that point, which is normally during startup migration.
builder.Services.AddSingleton(sp =>
    new NpgsqlDataSourceBuilder(sp.GetRequiredService<IConfiguration>().GetConnectionString("Database")
        ?? throw new InvalidOperationException("ConnectionStrings:Database manquant.")).Build());
builder.Services.AddSingleton<DatabaseMigrator>();
builder.Services.AddSingleton<AuditWriter>();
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
builder.Services.Configure<MediaOptions>(builder.Configuration.GetSection("Media"));
builder.Services.AddSingleton<LiveEvents>();
builder.Services.AddSignalR();
builder.Services.Configure<PrintingOptions>(builder.Configuration.GetSection("Printing"));
builder.Services.AddHostedService<PrintWorker>();
builder.Services.Configure<SyncOptions>(builder.Configuration.GetSection("Sync"));
builder.Services.AddHttpClient("central", client =>
{
    client.Timeout = TimeSpan.FromMinutes(2);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("Melvavel-Local/2.1");
});
builder.Services.AddHttpClient("central-gros", client =>
{
    // Traitements longs côté API centrale.
    client.Timeout = TimeSpan.FromMinutes(35);
    client.DefaultRequestHeaders.UserAgent.ParseAdd("Melvavel-Local/2.1");
});
builder.Services.AddSingleton<CentralHttp>();
builder.Services.AddScoped<SyncService>();
builder.Services.AddScoped<RemoteCommandService>();
builder.Services.AddScoped<UpdateService>();
builder.Services.Configure<UpdateOptions>(builder.Configuration.GetSection("Updates"));
builder.Services.AddScoped<SetupService>();
builder.Services.Configure<SetupOptions>(builder.Configuration.GetSection("Setup"));
builder.Services.AddHostedService<SyncAgent>();
builder.Services.Configure<LicensingOptions>(builder.Configuration.GetSection("Licensing"));
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<LicenseService>();
builder.Services.Configure<AuthOptions>(builder.Configuration.GetSection("Auth"));
builder.Services.AddAuthentication("Bearer")
    .AddJwtBearer();
// The options name "Bearer" must match the scheme name passed to AddAuthentication, otherwise
// these validation settings are never applied.
builder.Services.AddOptions<Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions>("Bearer")
    .Configure<Microsoft.Extensions.Options.IOptions<AuthOptions>>((o, auth) =>
    {
        // Keeps "sub", "tid" and the other short claim names that CurrentUser.From reads.
        o.MapInboundClaims = false;
        o.TokenValidationParameters = AuthService.ValidationParameters(auth.Value);
        // Une désactivation ou un changement de rôle coupe la session sans
        // attendre l'expiration du JWT.
        o.Events = UserStatusGuard.JwtEvents();
    });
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

var app = builder.Build();

// Placed first in the pipeline so that it sees every request, including static files and Swagger,
// before anything else handles them.
app.UseMelvavelProtection();

var authOptions = app.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<AuthOptions>>().Value;
// Evaluated once at startup, before migrations and before any request is served.
AuthService.SigningKey(authOptions);
// Migration runs by default; demo data is opt-in. Startup awaits both, so the app does not listen
// until they finish or throw.
if (app.Configuration.GetValue<bool>("Database:MigrateOnStartup", true))
{
    var seed = app.Configuration.GetValue<bool>("Database:SeedDemoData", false);
    await app.Services.GetRequiredService<DatabaseMigrator>().MigrateAsync(seed);
    if (seed)
    {
        // Applied only after migration has created the schema, and only when demo data was seeded.
        await DemoSecrets.ApplyAsync(app.Services.GetRequiredService<NpgsqlDataSource>(), authOptions);
    }
}

// Must come before UseStaticFiles so that "/" is rewritten to the default document before the file
// lookup.
app.UseDefaultFiles();
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = context =>
    {
        // Le service worker (précache de l'index) et son manifeste
        // doivent toujours être revalidés.
        var path = context.File.Name;
        if (path == "service-worker.js" || path == "manifest.webmanifest")
        {
            context.Context.Response.Headers.CacheControl = "no-cache";
        }
    },
});
// CORS runs before authentication, so preflight requests get answered without a token. Static
// files served above get no CORS headers.
app.UseCors("web");
if (app.Configuration.GetValue<bool>("Api:Swagger", true))
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

app.UseAuthentication();
app.UseAuthorization();
// Runs after authentication and authorization so that the user's claims are available to the gate.
app.UseMiddleware<Melvavel.LocalApi.Licensing.LicenseFeatureGate>();

// ----- Mises à jour -----
var updates = app.MapGroup("/api/v1/updates").WithTags("Mises à jour");
// The group carries no authorization of its own. Each route states its own requirement, and some
// routes below are anonymous.
updates.MapGet("", (UpdateService service) => service.PublicInfoAsync())
    .RequirePermission("establishment.manage");
updates.MapPost("/check", (SyncService sync, UpdateService updates) => updates.VersionContributionAsync(sync))
    .RequirePermission("establishment.manage");
updates.MapPost("/server/install", (UpdateService service, ClaimsPrincipal user, AuditWriter audit, HttpContext http) =>
        service.ApplyServerUpdateAsync(user, audit, http))
    .RequirePermission("establishment.manage");

app.MapGet("/api/v1/onboarding", async (ClaimsPrincipal user, NpgsqlDataSource ds) =>
{
    // Every count is filtered by the caller's establishment, so each check reads 0 for an
    // establishment with nothing configured.
    var estId = CurrentUser.From(user).EstablishmentId;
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
    // Onboarding counts as complete only when all five counts are positive. A single zero keeps it
    // open.
    var done = c.hasUsers > 0 && c.hasProducts > 0 && c.hasAreas > 0 && c.hasTables > 0 && c.hasPin > 0;
    return Results.Ok(new
    {
        completed = done,
        checks = c,
    });
}).RequirePermission("establishment.manage").WithTags("Établissement");

updates.MapGet("/news", (UpdateService service) => service.NewsAsync())
    .RequireAuthorization();
// Anonymous so that clients can fetch update metadata and files before signing in.
updates.MapGet("/{component}/latest", (string component, UpdateService service) => service.LatestAsync(component))
    .AllowAnonymous();
updates.MapGet("/{component}/file", (string component, UpdateService service) => service.FileAsync(component))
    .AllowAnonymous();

// ----- Installation initiale -----
app.MapGet("/api/v1/setup", async (SetupService setup, HttpContext http) => Results.Ok(await setup.StatusAsync(http)))
    .AllowAnonymous();
// Anonymous because no user exists yet during first setup. It shares the "connexion" rate limit
// with the login routes.
app.MapPost("/api/v1/setup", (SetupRequest request, SetupService setup, HttpContext http) =>
        setup.RunAsync(request, http))
    .AllowAnonymous()
    .RequireRateLimiting("connexion");

// ----- Santé -----
app.MapGet("/health", async (NpgsqlDataSource db) =>
{
    // Any failure, connection or query, is reported as "degraded" with a 200 status. The probe
    // never fails with an error status.
    var databaseOk = true;
    try
    {
        await using var conn = await db.OpenConnectionAsync();
        await conn.ExecuteScalarAsync("SELECT 1");
    }
    catch
    {
        databaseOk = false;
    }
    return Results.Ok(new
    {
        status = databaseOk ? "ok" : "degraded",
        database = databaseOk,
    });
}).AllowAnonymous();

// ----- Auth -----
var auth = app.MapGroup("/api/v1/auth").WithTags("Auth");
auth.MapPost("/login", async (LoginRequest req, AuthService svc, HttpContext http) =>
        ApiAuth(await svc.LoginWithPasswordAsync(req, http)))
    .AllowAnonymous()
    .RequireRateLimiting("connexion");
auth.MapPost("/pin-login", async (PinLoginRequest req, AuthService svc, HttpContext http) =>
        ApiAuth(await svc.LoginWithPinAsync(req, http)))
    .AllowAnonymous()
    .RequireRateLimiting("connexion");
auth.MapPost("/mfa/verify", async (MfaVerifyRequest req, AuthService svc, HttpContext http) =>
        ApiAuth(await svc.VerifyMfaAsync(req, http)))
    .AllowAnonymous()
    .RequireRateLimiting("connexion");
auth.MapGet("/mfa", (ClaimsPrincipal user, MfaService svc) => svc.StatusAsync(CurrentUser.From(user), PermsOf(user)))
    .RequireAuthorization();
auth.MapPost("/mfa/setup", async (ClaimsPrincipal user, MfaService svc) =>
        (await svc.SetupAsync(CurrentUser.From(user))).ToResult())
    .RequireAuthorization();
auth.MapPost("/mfa/enable", async (MfaCodeRequest req, ClaimsPrincipal user, MfaService svc, HttpContext http) =>
    (await svc.EnableAsync(CurrentUser.From(user), req, http)).ToResult()).RequireAuthorization();
auth.MapPost("/mfa/disable", async (MfaDisableRequest req, ClaimsPrincipal user, MfaService svc, HttpContext http) =>
    (await svc.DisableAsync(CurrentUser.From(user), req, http)).ToResult()).RequireAuthorization();
app.MapPost("/api/v1/users/{id:guid}/mfa/reset", async (Guid id, ClaimsPrincipal user, MfaService svc, HttpContext http) =>
    (await svc.ResetAsync(CurrentUser.From(user), id, http)).ToResult()).WithTags("Auth").RequirePermission("user.manage");

// ----- Infos serveur (endpoint public : identité et test de connexion) -----
app.MapGet("/api/v1/server-info", async (TlsInfo tls, NpgsqlDataSource db) =>
{
    // L'identité d'un établissement est lue en base seulement pour
    // l'afficher, jamais pour bloquer les écrans de connexion.
    object? establishment = null;
    // Any failure here leaves establishment null, and the endpoint still answers with the server
    // identity.
    try
    {
        await using var ds = await db.OpenConnectionAsync();
        // Takes the establishment with the lowest id. An empty table yields null and no
        // establishment block.
        var id = await ds.ExecuteScalarAsync<Guid?>("SELECT id FROM etablissements ORDER BY id LIMIT 1");
        if (id is not null)
        {
            string? name;
            string? network;
            string? logoVersion;
            // SQLSTATE 42703 means an undefined column. This retry reads only the name and returns
            // null for network and logo version.
            try
            {
                (name, network, logoVersion) = await ds.QuerySingleAsync<(string, string?, string?)>(
                    """
                    SELECT nom,
                           nullif(trim(brand_settings->>'network_code'), ''),
                           nullif(trim(brand_settings->>'kiosk_logo_version'), '')
                    FROM etablissements WHERE id = @id
                    """, new { id });
            }
            catch (Npgsql.PostgresException ex) when (ex.SqlState == "42703")
            {
                // Base sans JSONB de marque.
                (name, network, logoVersion) = await ds.QuerySingleAsync<(string, string?, string?)>(
                    "SELECT nom, NULL, NULL FROM etablissements WHERE id = @id", new { id });
            }
            establishment = new { id, name, network, logoVersion };
        }
    }
    catch { }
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
    // The QR code always points to HTTPS, so it is refused when TLS is off.
    if (!tls.Enabled)
    {
        return Results.BadRequest(new { code = "tls_disabled",
            message = "HTTPS non activé sur ce serveur." });
    }
    // Host fallback order: configured public host, then the detected LAN address, then
    // "localhost".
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
    using var generator = new QRCoder.QRCodeGenerator();
    // Error correction level Q lets the code be read with about a quarter of it damaged.
    using var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q);
    using var qr = new QRCoder.PngByteQRCode(data);
    // Drawn at 8 pixels per module.
    return Results.File(qr.GetGraphic(8), "image/png");
}).AllowAnonymous().WithTags("Sécurité");

// ----- Postes enrôlés -----
var devices = app.MapGroup("/api/v1/devices").WithTags("Sécurité");
// Anonymous because a device enrolls before it has any credentials. It is rate limited like
// logins.
devices.MapPost("/enroll", async (EnrollRequest req, DeviceService svc, HttpContext http) =>
    (await svc.EnrollAsync(req, http)).ToResult()).AllowAnonymous().RequireRateLimiting("connexion");
devices.MapGet("", async (ClaimsPrincipal user, DeviceService svc) =>
    Results.Ok(await svc.ListAsync(CurrentUser.From(user)))).RequirePermission("establishment.manage");
devices.MapPost("/enrollment-codes", async (EnrollmentCodeRequest request, ClaimsPrincipal user, DeviceService svc) =>
    (await svc.CreateCodeAsync(CurrentUser.From(user), request)).ToResult()).RequirePermission("establishment.manage");
devices.MapPost("/{id:guid}/revoke", async (Guid id, RevokeDeviceRequest request, ClaimsPrincipal user,
        DeviceService svc, HttpContext http) => (await svc.RevokeAsync(CurrentUser.From(user), id, request, http)).ToResult())
    .RequirePermission("establishment.manage");
var hardening = app.MapGroup("/api/v1/security").WithTags("Sécurité");
hardening.MapGet("/settings", async (ClaimsPrincipal user, DeviceService devices) =>
        Results.Ok(await devices.GetSettingsAsync(CurrentUser.From(user))))
    .RequirePermission("establishment.manage");
hardening.MapPut("/settings", async (SecuritySettingsInput input, ClaimsPrincipal user, DeviceService devices,
        HttpContext http) =>
    (await devices.SetSettingsAsync(CurrentUser.From(user), input, http)).ToResult()).RequirePermission("establishment.manage");

// ----- Gestion de la synchronisation -----
var sync = app.MapGroup("/api/v1/sync").WithTags("Synchronisation")
    .RequirePermission("establishment.manage");
sync.MapGet("/status", (ClaimsPrincipal user, SyncService service) =>
    service.StatusAsync(user.EstablishmentId()));
sync.MapPost("/activate", (ActivateCentralRequest request, ClaimsPrincipal user, SyncService service, HttpContext http) =>
    service.ActivateAsync(request, user, http));
sync.MapPost("/disable", (ClaimsPrincipal user, SyncService service, HttpContext http) =>
    service.DisableAsync(user, http));
sync.MapPost("/run", (ClaimsPrincipal user, SyncService service) =>
    service.RunOnceAsync(user.EstablishmentId()));
sync.MapPost("/retry-failed", (ClaimsPrincipal user, SyncService service) =>
    service.RetryFailedAsync(user.EstablishmentId()));

// ----- Présence : badges, pointages -----
var attendance = app.MapGroup("/api/v1/attendance").WithTags("Présence");
attendance.MapGet("/badges", (ClaimsPrincipal user, AttendanceService service) =>
    service.BadgesAsync(user.EstablishmentId())).RequirePermission("report.read");
attendance.MapPost("/capture", (CaptureRequest request, ClaimsPrincipal user, AttendanceService service) =>
    service.CaptureAsync(user.EstablishmentId(), Guid.Parse(user.FindFirst("uid")!.Value), request))
    .RequireAuthorization();
attendance.MapGet("/{id:guid}/photos", (Guid id, ClaimsPrincipal user, AttendanceService service) =>
    service.PhotosAsync(user.EstablishmentId(), id)).RequirePermission("report.read");
// Aperçu réservé aux rôles qui contrôlent la présence.
attendance.MapGet("/photos/{id:guid}", (
        Guid id, ClaimsPrincipal user, AttendanceService service, HttpContext http) =>
    service.PhotoAsync(user.EstablishmentId(), id, http.RequestAborted))
    .RequirePermission("report.read");
// Pointage par totem authentifié.
attendance.MapPost("/clock", (ClockRequest request, ClaimsPrincipal user, AttendanceService service,
        HttpContext http) =>
    service.ClockAsync(user, request, http.RequestAborted)).RequireAuthorization();
attendance.MapGet("/present", (ClaimsPrincipal user, AttendanceService service) =>
    service.PresentNowAsync(user.EstablishmentId())).RequireAuthorization();
attendance.MapGet("/report", (string? fromUtc, string? toUtc, ClaimsPrincipal user, AttendanceService service) =>
    service.ReportAsync(user.EstablishmentId(), fromUtc, toUtc)).RequirePermission("report.read");
attendance.MapPost("/{id:guid}/correct", (Guid id, AttendanceCorrection request, ClaimsPrincipal user, AttendanceService service) =>
    service.CorrectAsync(user.EstablishmentId(), id, request)).RequirePermission("report.read");
attendance.MapPost("", (ManualAttendance request, ClaimsPrincipal user, AttendanceService service) =>
    service.ManualAsync(user, request)).RequirePermission("report.read");

// ----- Licence, facturation, promotions -----
var licenses = app.MapGroup("/api/v1/licenses").WithTags("Licence");
licenses.MapGet("/current", (ClaimsPrincipal user, LicenseService licenses) =>
    licenses.CurrentAsync(user.EstablishmentId())).RequireAuthorization();
licenses.MapGet("/billing", (ClaimsPrincipal user, SyncService sync, CancellationToken ct) =>
    sync.BillingAsync(user.EstablishmentId(), ct)).RequirePermission("establishment.manage");
licenses.MapPost("/promo", (SyncService.PromoCheck request, ClaimsPrincipal user,
        SyncService sync, CancellationToken ct) => sync.CheckPromoAsync(user.EstablishmentId(), request, ct))
    .RequirePermission("establishment.manage");
licenses.MapPost("/payments", (SyncService.PaymentDeclaration request, ClaimsPrincipal user,
        SyncService sync, CancellationToken ct) => sync.DeclarePaymentAsync(user.EstablishmentId(), request, ct))
    .RequirePermission("establishment.manage");

// ----- Sauvegardes -----
var backups = app.MapGroup("/api/v1/backups").WithTags("Sécurité");
backups.MapGet("", (BackupService backups) => backups.Status())
    .RequirePermission("establishment.manage");
backups.MapPost("/run", async (ClaimsPrincipal user, BackupService backups, HttpContext http) =>
        (await backups.RequestAsync(CurrentUser.From(user), http)).ToResult())
    .RequirePermission("establishment.manage");

// ----- Session, utilisateurs -----
auth.MapPost("/logout", async (ClaimsPrincipal user, AuthService svc, HttpContext http) =>
    {
        await svc.LogoutAsync(CurrentUser.From(user), http);
        return Results.NoContent();
    })
    .RequireAuthorization();
auth.MapGet("/me", async (ClaimsPrincipal user, AuthService svc) =>
        await svc.GetCurrentAsync(CurrentUser.From(user)) is { } info ? Results.Ok(info) : Results.Unauthorized())
    .RequireAuthorization();

var userApi = app.MapGroup("/api/v1/users").WithTags("Utilisateurs");
userApi.MapPost("", async (CreateUserRequest request, ClaimsPrincipal user, UserAdminService svc, HttpContext http) =>
        await svc.CreateAsync(CurrentUser.From(user), PermsOf(user), request, http) switch
        {
            UserCreated created => Results.Created($"/api/v1/users/{created.UserId}", new { id = created.UserId }),
            UserRejected rejected => Results.Json(new { error = rejected.Error }, statusCode: rejected.StatusCode),
            _ => Results.StatusCode(500)
        })
    .RequirePermission("user.manage");
userApi.MapGet("", (ClaimsPrincipal user, UserDirectoryService svc) =>
    svc.ListAsync(CurrentUser.From(user))).RequirePermission("user.manage");
app.MapGet("/api/v1/roles", (ClaimsPrincipal user, UserDirectoryService svc) =>
    svc.RolesAsync(CurrentUser.From(user))).RequirePermission("user.manage").WithTags("Utilisateurs");
userApi.MapPut("/{id:guid}", async (Guid id, UpdateUserRequest request, ClaimsPrincipal user,
        UserDirectoryService svc, HttpContext http) =>
    (await svc.UpdateAsync(CurrentUser.From(user), id, request, http)).ToResult()).RequirePermission("user.manage");
userApi.MapPost("/{id:guid}/credentials", async (Guid id, CredentialsRequest request, ClaimsPrincipal user,
        UserDirectoryService svc, HttpContext http) =>
    (await svc.SetCredentialsAsync(CurrentUser.From(user), id, request, http)).ToResult()).RequirePermission("user.manage");

// ----- Paramètres de l'établissement -----
var settings = app.MapGroup("/api/v1/settings").WithTags("Paramètres")
    .RequirePermission("establishment.manage");
settings.MapGet("", (ClaimsPrincipal user, SettingsService svc) =>
    svc.GetAsync(user.EstablishmentId()));
settings.MapPut("", (UpdateSettingsRequest request, ClaimsPrincipal user, SettingsService svc) =>
    svc.UpdateAsync(user.EstablishmentId(), request));
// DisableAntiforgery is needed because form-file binding would otherwise require an antiforgery
// token, which token-based clients do not send.
settings.MapPost("/logo", (IFormFile file, string? variant, int? width, int? height, ClaimsPrincipal user,
        SettingsService svc) => svc.UploadLogoAsync(user.EstablishmentId(), file, variant, width, height))
    .DisableAntiforgery();
settings.MapDelete("/logo", (ClaimsPrincipal user, SettingsService svc) =>
    svc.DeleteLogoAsync(user.EstablishmentId()));
settings.MapPut("/modules", (ModulesRequest request, ClaimsPrincipal user, SettingsService svc) =>
    svc.SaveModulesAsync(user.EstablishmentId(), request));
settings.MapPut("/brand", (BrandSettings brand, ClaimsPrincipal user, SettingsService svc) =>
    svc.SaveBrandAsync(user.EstablishmentId(), brand));
app.MapGet("/api/v1/establishments/{id:guid}/brand", (Guid id, SettingsService svc, LicenseService licenses) =>
    svc.BrandAsync(id, licenses)).WithTags("Paramètres");
// Anonymous so that login and kiosk screens can show the logo before anyone signs in.
app.MapGet("/api/v1/establishments/{id:guid}/logo", (Guid id, SettingsService svc) =>
    svc.LogoAsync(id)).AllowAnonymous().WithTags("Paramètres");
settings.MapPost("/receipt-preview", (ReceiptPreviewRequest request, ClaimsPrincipal user) =>
    SettingsService.ReceiptPreview(request, user.EstablishmentId()));
settings.MapGet("/registers", (ClaimsPrincipal user, SettingsService svc) =>
    svc.RegistersAsync(user.EstablishmentId()));
settings.MapPost("/registers", (RegisterRequest request, ClaimsPrincipal user, SettingsService svc) =>
    svc.SaveRegisterAsync(user.EstablishmentId(), null, request));
settings.MapPut("/registers/{id:guid}", (Guid id, RegisterRequest request, ClaimsPrincipal user, SettingsService svc) =>
    svc.SaveRegisterAsync(user.EstablishmentId(), id, request));
settings.MapGet("/areas", (ClaimsPrincipal user, SettingsService svc) =>
    svc.AreasAsync(user.EstablishmentId()));
settings.MapPut("/areas/{id:guid}", (Guid id, AreaUpdateRequest request, ClaimsPrincipal user, SettingsService svc) =>
    svc.UpdateAreaAsync(user.EstablishmentId(), id, request));
settings.MapDelete("/tables/{id:guid}", (Guid id, ClaimsPrincipal user, SettingsService svc) =>
    svc.DeleteTableAsync(user.EstablishmentId(), id));
settings.MapDelete("/areas/{id:guid}", (Guid id, ClaimsPrincipal user, SettingsService svc) =>
    svc.DeleteAreaAsync(user.EstablishmentId(), id));
settings.MapPut("/tables/{id:guid}", (Guid id, TableUpdateRequest request, ClaimsPrincipal user, SettingsService svc) =>
    svc.UpdateTableAsync(user.EstablishmentId(), id, request));

// ----- Catalogue, stock -----
app.MapGet("/api/v1/products", (Guid? categoryId, ClaimsPrincipal user, CatalogService svc, AuditWriter audit,
        HttpContext http) => svc.ProductsAsync(user.EstablishmentId(), categoryId, user, audit, http))
    .RequirePermission("catalog.read").WithTags("Catalogue");
var catalog = app.MapGroup("/api/v1/catalog").WithTags("Catalogue");
catalog.MapGet("/products", (ClaimsPrincipal user, CatalogService svc) =>
    svc.ListAsync(user.EstablishmentId())).RequirePermission("catalog.read");
catalog.MapPost("/products", (ProductInput input, ClaimsPrincipal user, CatalogService svc) =>
    svc.SaveAsync(user.EstablishmentId(), null, input)).RequirePermission("catalog.manage");
catalog.MapPut("/products/{id:guid}", (Guid id, ProductInput input, ClaimsPrincipal user, CatalogService svc) =>
    svc.SaveAsync(user.EstablishmentId(), id, input)).RequirePermission("catalog.manage");
catalog.MapGet("/products/{id:guid}/prices", (Guid id, ClaimsPrincipal user, CatalogService svc) =>
    svc.GetPricesAsync(user.EstablishmentId(), id)).RequirePermission("catalog.read");
catalog.MapPost("/products/{id:guid}/image", (Guid id, IFormFile? image, ClaimsPrincipal user,
    CatalogService svc) => svc.UploadImageAsync(user.EstablishmentId(), id, image))
    .RequirePermission("catalog.manage").DisableAntiforgery();
catalog.MapGet("/products/{id:guid}/recipe", (Guid id, ClaimsPrincipal user, CatalogService svc) =>
    svc.RecipeAsync(user.EstablishmentId(), id)).RequirePermission("catalog.read");
catalog.MapPut("/products/{id:guid}/recipe", (Guid id, RecipeInput input, ClaimsPrincipal user,
    CatalogService svc) => svc.SaveRecipeAsync(user.EstablishmentId(), id, input))
    .RequirePermission("catalog.manage");
catalog.MapGet("/promotions", (ClaimsPrincipal user, PromotionService svc) =>
    svc.ListAsync(user.EstablishmentId())).RequirePermission("catalog.read");
catalog.MapPost("/promotions", (PromotionInput input, ClaimsPrincipal user, PromotionService svc) =>
    svc.CreateAsync(user.EstablishmentId(), input)).RequirePermission("catalog.manage");
catalog.MapPut("/promotions/{id:guid}", (Guid id, PromotionInput input, ClaimsPrincipal user, PromotionService svc) =>
    svc.UpdateAsync(user.EstablishmentId(), id, input)).RequirePermission("catalog.manage");
catalog.MapGet("/categories", (ClaimsPrincipal user, CatalogService svc) =>
    svc.CategoriesAsync(user.EstablishmentId())).RequirePermission("catalog.read");
catalog.MapPost("/categories", (CategoryInput input, ClaimsPrincipal user, CatalogService svc) =>
    svc.SaveCategoryAsync(user.EstablishmentId(), null, input)).RequirePermission("catalog.manage");
catalog.MapPut("/categories/{id:guid}", (Guid id, CategoryInput input, ClaimsPrincipal user, CatalogService svc) =>
    svc.SaveCategoryAsync(user.EstablishmentId(), id, input)).RequirePermission("catalog.manage");
catalog.MapPost("/import/preview", (ImportRequest request, ClaimsPrincipal user, CatalogService svc) =>
    svc.ImportAsync(user.EstablishmentId(), request, true)).RequirePermission("catalog.manage");
catalog.MapPost("/import/commit", (ImportRequest request, ClaimsPrincipal user, CatalogService svc) =>
    svc.ImportAsync(user.EstablishmentId(), request, false)).RequirePermission("catalog.manage");
// Anonymous so that product images load as plain image URLs, with no Authorization header.
app.MapGet("/api/v1/products/{id:guid}/image", (Guid id, CatalogService svc) =>
    svc.ImageAsync(id)).WithTags("Catalogue").AllowAnonymous();

var stock = app.MapGroup("/api/v1/inventory").WithTags("Stock");
stock.MapGet("/balances", (ClaimsPrincipal user, StockService svc) =>
    svc.BalancesAsync(user.EstablishmentId())).RequirePermission("stock.read");
stock.MapGet("/products/{id:guid}/movements", (Guid id, ClaimsPrincipal user, StockService svc) =>
    svc.MovementsAsync(user.EstablishmentId(), id)).RequirePermission("stock.read");
stock.MapPost("/movements", (StockMovementRequest request, ClaimsPrincipal user, StockService svc) =>
    svc.CreateMovementAsync(user.EstablishmentId(), user.UserId(), request)).RequirePermission("stock.manage");
stock.MapGet("/establishments", (ClaimsPrincipal user, StockService svc) =>
    svc.UserSitesAsync(user.EstablishmentId(), user.DepartmentId())).RequirePermission("stock.read");
stock.MapGet("/transfers", (ClaimsPrincipal user, StockService svc) =>
    svc.TransfersAsync(user.EstablishmentId())).RequirePermission("stock.read");
stock.MapPost("/transfers", (StockTransferRequest request, ClaimsPrincipal user, StockService svc) =>
    svc.CreateTransferAsync(user.EstablishmentId(), user.UserId(), request)).RequirePermission("stock.manage");
stock.MapGet("/suppliers", (ClaimsPrincipal user, PurchaseService svc) =>
    svc.SuppliersAsync(user.EstablishmentId())).RequirePermission("stock.read");
stock.MapPost("/suppliers", (SupplierInput input, ClaimsPrincipal user, PurchaseService svc) =>
    svc.SaveSupplierAsync(user.EstablishmentId(), null, input)).RequirePermission("stock.manage");
stock.MapPut("/suppliers/{id:guid}", (Guid id, SupplierInput input, ClaimsPrincipal user, PurchaseService svc) =>
    svc.SaveSupplierAsync(user.EstablishmentId(), id, input)).RequirePermission("stock.manage");
stock.MapGet("/purchase-orders", (ClaimsPrincipal user, PurchaseService svc) =>
    svc.OrdersAsync(user.EstablishmentId())).RequirePermission("stock.read");
stock.MapGet("/purchase-orders/{id:guid}", (Guid id, ClaimsPrincipal user, PurchaseService svc) =>
    svc.GetOrderAsync(user.EstablishmentId(), id)).RequirePermission("stock.read");
stock.MapPost("/purchase-orders", (PurchaseOrderInput input, ClaimsPrincipal user, PurchaseService svc) =>
    svc.SaveOrderAsync(user.EstablishmentId(), null, input)).RequirePermission("stock.manage");
stock.MapPut("/purchase-orders/{id:guid}", (Guid id, PurchaseOrderInput input, ClaimsPrincipal user,
    PurchaseService svc) => svc.SaveOrderAsync(user.EstablishmentId(), id, input)).RequirePermission("stock.manage");
stock.MapPost("/purchase-orders/{id:guid}/send", (Guid id, PurchaseActionInput input, ClaimsPrincipal user,
    PurchaseService svc) => svc.SendAsync(user.EstablishmentId(), id, user.UserId(), input)).RequirePermission("stock.manage");
stock.MapPost("/purchase-orders/{id:guid}/cancel", (Guid id, PurchaseActionInput input, ClaimsPrincipal user,
    PurchaseService svc) => svc.CancelAsync(user.EstablishmentId(), id, user.UserId(), input)).RequirePermission("stock.manage");
stock.MapPost("/purchase-orders/{id:guid}/receive", (Guid id, ReceiveInput input, ClaimsPrincipal user,
    PurchaseService svc) => svc.ReceiveAsync(user.EstablishmentId(), id, user.UserId(), input)).RequirePermission("stock.manage");
stock.MapGet("/policy", (ClaimsPrincipal user, StockService svc) =>
    svc.PolicyAsync(user.EstablishmentId())).RequirePermission("stock.read");
stock.MapPut("/policy", (StockPolicyRequest request, ClaimsPrincipal user, StockService svc) =>
    svc.SetPolicyAsync(user.EstablishmentId(), request)).RequirePermission("establishment.manage");

// ----- Clients, fidélité, coupons -----
var customers = app.MapGroup("/api/v1/customers").WithTags("Clients");
customers.MapGet("", (string? search, bool? inactive, ClaimsPrincipal user, CustomerService s) =>
    s.ListAsync(user.EstablishmentId(), search, inactive)).RequirePermission("customer.read");
customers.MapGet("/{id:guid}", (Guid id, ClaimsPrincipal user, CustomerService s) =>
    s.DetailAsync(user.EstablishmentId(), id)).RequirePermission("customer.read");
customers.MapPost("", (CustomerInput input, ClaimsPrincipal user, CustomerService s) =>
    s.SaveAsync(user.EstablishmentId(), null, input)).RequirePermission("customer.manage");
customers.MapPut("/{id:guid}", (Guid id, CustomerInput input, ClaimsPrincipal user, CustomerService s) =>
    s.SaveAsync(user.EstablishmentId(), id, input)).RequirePermission("customer.manage");
customers.MapPost("/{id:guid}/settlements", (Guid id, SettlementRequest request, ClaimsPrincipal user, CustomerService s) =>
    s.SettleAsync(user.EstablishmentId(), id, user.UserId(), request)).RequirePermission("payment.record");
customers.MapGet("/{id:guid}/loyalty", (Guid id, ClaimsPrincipal user, LoyaltyService s) =>
    s.CustomerAsync(user.EstablishmentId(), id)).RequirePermission("customer.read");
customers.MapPost("/{id:guid}/loyalty/adjust", (Guid id, LoyaltyAdjustRequest request,
    ClaimsPrincipal user, LoyaltyService s) => s.AdjustCustomerAsync(user.EstablishmentId(), id, user.UserId(), request))
    .RequirePermission("customer.credit");
app.MapGet("/api/v1/loyalty/rules", (ClaimsPrincipal user, LoyaltyService s) =>
    s.RulesAsync(user.EstablishmentId())).WithTags("Fidélité").RequireAuthorization();
app.MapPut("/api/v1/loyalty/rules", (LoyaltyRulesInput input, ClaimsPrincipal user, LoyaltyService s) =>
    s.SaveRulesAsync(user.EstablishmentId(), input))
    .WithTags("Fidélité").RequirePermission("establishment.manage");
app.MapGet("/api/v1/coupons/check", (string code, decimal? subtotal, ClaimsPrincipal user, LoyaltyService s) =>
    s.CheckCouponAsync(user.EstablishmentId(), code, subtotal)).WithTags("Fidélité").RequirePermission("sale.create");
catalog.MapGet("/coupons", (ClaimsPrincipal user, LoyaltyService s) =>
    s.CouponsAsync(user.EstablishmentId())).RequirePermission("catalog.manage");
catalog.MapPost("/coupons", (CouponInput input, ClaimsPrincipal user, LoyaltyService s) =>
    s.SaveCouponAsync(user.EstablishmentId(), null, input)).RequirePermission("catalog.manage");
catalog.MapPut("/coupons/{id:guid}", (Guid id, CouponInput input, ClaimsPrincipal user, LoyaltyService s) =>
    s.SaveCouponAsync(user.EstablishmentId(), id, input)).RequirePermission("catalog.manage");

// ----- Rapports, clôtures -----
var reports = app.MapGroup("/api/v1/reports").WithTags("Rapports");
reports.MapGet("/summary", (string? from, string? to, ClaimsPrincipal user, ReportService svc) =>
    svc.SummaryAsync(user.EstablishmentId(), from, to)).RequirePermission("report.read");
reports.MapGet("/sales.csv", (string? from, string? to, ClaimsPrincipal user, ReportService svc) =>
    svc.SalesCsvAsync(user.EstablishmentId(), from, to)).RequirePermission("report.read");

var closings = app.MapGroup("/api/v1/closings").WithTags("Clôtures");
closings.MapGet("/preview", (ClaimsPrincipal user, ClosingService svc) =>
    svc.PreviewAsync(user.EstablishmentId())).RequirePermission("report.read");
closings.MapPost("", (ClosingRequest request, ClaimsPrincipal user, ClosingService svc) =>
    svc.CloseAsync(user.EstablishmentId(), user.UserId(), request)).RequirePermission("report.read");
closings.MapGet("", (int? limit, ClaimsPrincipal user, ClosingService svc) =>
    svc.ListAsync(user.EstablishmentId(), limit)).RequirePermission("report.read");
closings.MapGet("/verify", (ClaimsPrincipal user, ClosingService svc) =>
    svc.VerifyAsync(user.EstablishmentId())).RequirePermission("report.read");
closings.MapGet("/{id:guid}", (Guid id, ClaimsPrincipal user, ClosingService svc) =>
    svc.GetAsync(user.EstablishmentId(), id)).RequirePermission("report.read");

// ----- Ventes -----
app.MapPost("/api/v1/sales", (CreateSaleRequest request, ClaimsPrincipal user, SaleService svc,
    AuditWriter audit, LicenseService licenses, HttpContext http, CancellationToken ct) =>
        GatedCommand(() => svc.CreateAsync(request, user, audit, http, ct), user.EstablishmentId(),
            licenses, ct))
    .RequirePermission("sale.create").WithTags("Ventes");
app.MapPost("/api/v1/payments", (RecordPaymentRequest request, ClaimsPrincipal user, PaymentService svc) =>
        svc.RecordAsync(request, user))
    .RequirePermission("payment.record").WithTags("Paiements");
// Actions après vente : ventes du vendeur, remboursement et annulation.
app.MapGet("/api/v1/sales/mine", (ClaimsPrincipal user, AfterSaleService svc) =>
        svc.MyRecentAsync(user.EstablishmentId(), user.UserId()))
    .RequirePermission("sale.create").WithTags("Ventes");
app.MapGet("/api/v1/sales", (ClaimsPrincipal user, AfterSaleService svc) =>
        svc.RecentAsync(user.EstablishmentId(), user.UserId()))
    .RequirePermission("sale.create").WithTags("Ventes");
app.MapGet("/api/v1/sales/{id:guid}", (Guid id, ClaimsPrincipal user, AfterSaleService svc) =>
        svc.DetailAsync(user.EstablishmentId(), user.UserId(), id))
    .RequirePermission("sale.create").WithTags("Ventes");
app.MapPost("/api/v1/sales/{id:guid}/refunds", (Guid id, RefundRequest request, ClaimsPrincipal user,
        AfterSaleService svc) =>
    svc.RefundAsync(user.EstablishmentId(), user.UserId(), id, request))
    .RequirePermission("sale.void").WithTags("Ventes");
app.MapPost("/api/v1/sales/{id:guid}/void", (Guid id, VoidSaleRequest request, ClaimsPrincipal user,
        AfterSaleService svc) =>
    svc.VoidAsync(user.EstablishmentId(), user.UserId(), id, request))
    .RequirePermission("sale.void").WithTags("Ventes");
app.MapPost("/api/v1/payments/{id:guid}/confirm", (Guid id, PaymentDecisionRequest request, ClaimsPrincipal user,
        AfterSaleService svc) =>
    svc.DecidePendingAsync(user.EstablishmentId(), user, id, request, true))
    .RequirePermission("payment.confirm").WithTags("Paiements");
app.MapPost("/api/v1/payments/{id:guid}/fail", (Guid id, PaymentDecisionRequest request, ClaimsPrincipal user,
        AfterSaleService svc) =>
    svc.DecidePendingAsync(user.EstablishmentId(), user, id, request, false))
    .RequirePermission("payment.confirm").WithTags("Paiements");

// WebSocket temps réel (supervision, cuisine) — voir EventsHub.
app.MapHub<EventsHub>("/hubs/events");

// ----- Salle et cuisine -----
var orders = app.MapGroup("/api/v1").WithTags("Tables et commandes");
orders.MapGet("/tables", (ClaimsPrincipal user, OrderService svc) =>
    svc.TablesStateAsync(user.EstablishmentId())).RequireAuthorization("orders.view");
orders.MapGet("/orders", (ClaimsPrincipal user, OrderService svc) =>
    svc.OrdersAsync(user.EstablishmentId())).RequireAuthorization("orders.view");
orders.MapGet("/orders/{id:guid}", (Guid id, ClaimsPrincipal user, OrderService svc) =>
    svc.GetOpenAsync(user.EstablishmentId(), id)).RequireAuthorization("orders.view");
orders.MapGet("/kitchen", (string? station, ClaimsPrincipal user, OrderService svc) =>
    svc.KitchenAsync(user.EstablishmentId(), station)).RequireAuthorization("orders.view");
orders.MapPost("/orders", (OpenOrderRequest request, ClaimsPrincipal user, OrderService svc, LiveEvents live,
    LicenseService licenses) => GatedCommand(async () =>
    {
        // Orders from this server are tagged with the "local" connectivity source. The event is
        // published only after OpenAsync returns without throwing.
        var order = await svc.OpenAsync(user.EstablishmentId(), Connectivity.From(user, "local"), request);
        live.Publish(new OrderEvent("order.opened", order.OrderId, order.TableId), user.EstablishmentId());
        // The cast gives the lambda a single IResult return type for GatedCommand.
        return (IResult)Results.Ok(order);
    }, user.EstablishmentId(), licenses)).RequireAuthorization("orders.write");
orders.MapPost("/orders/{id:guid}/items", (Guid id, AddItemsRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    svc.AddItemsAsync(user.EstablishmentId(),
        Connectivity.From(user, "local"), id, request, () => live.Publish(new OrderEvent("order.changed", id, null), user.EstablishmentId())))
    .RequireAuthorization("orders.write");
orders.MapPost("/orders/{id:guid}/send", (Guid id, OrderVersionRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    svc.SendAsync(user.EstablishmentId(),
        Connectivity.From(user, "local"),
        user.EstablishmentId(),
        user, id, request, () => live.Publish(new OrderEvent("order.sent", id, null), user.EstablishmentId())))
    .RequireAuthorization("orders.write");
orders.MapPost("/orders/{id:guid}/items/{itemId:guid}/cancel",
    (Guid id, Guid itemId, CancelRequest request, ClaimsPrincipal user, OrderService svc, LiveEvents live) =>
        svc.CancelItemAsync(user, Connectivity.From(user, "local"),
            user.EstablishmentId(), id, itemId, request,
            () => live.Publish(new OrderEvent("item.cancelled", id, null), user.EstablishmentId())))
    .RequireAuthorization("orders.write");
orders.MapGet("/reservations", (string? date, ClaimsPrincipal user, ReservationService svc) =>
        svc.ListAsync(user.EstablishmentId(), date))
    .RequireAuthorization("orders.view");
orders.MapPost("/reservations", (ReservationInput input, ClaimsPrincipal user, ReservationService svc) =>
        svc.CreateAsync(user, input))
    .RequireAuthorization("orders.write");
orders.MapPut("/reservations/{id:guid}", (Guid id, ReservationInput input, ClaimsPrincipal user,
        ReservationService svc) => svc.UpdateAsync(user, id, input))
    .RequireAuthorization("orders.write");
orders.MapPost("/reservations/{id:guid}/status", (Guid id, ReservationStatusRequest request, ClaimsPrincipal user,
        ReservationService svc) => svc.ChangeStatusAsync(user, id, request.Status))
    .RequireAuthorization("orders.write");
orders.MapPost("/reservations/{id:guid}/seat", (Guid id, SeatRequest request, ClaimsPrincipal user,
        ReservationService svc, LicenseService licenses, LiveEvents live) =>
    GatedCommand(async () =>
    {
        var result = await svc.SeatAsync(user, id, request.OrderId);
        // Published only after seating succeeds. An exception from SeatAsync skips the event.
        live.Publish(new OrderEvent("order.changed", request.OrderId, null), user.EstablishmentId());
        return result;
    }, user.EstablishmentId(), licenses))
    .RequireAuthorization("orders.write");
orders.MapGet("/deliveries", (bool? pending, ClaimsPrincipal user, DeliveryService svc) =>
        svc.ListAsync(user.EstablishmentId(), pending))
    .RequireAuthorization("orders.view");
orders.MapGet("/deliveries/staff", (ClaimsPrincipal user, DeliveryService svc) =>
        svc.StaffAsync(user.EstablishmentId())).RequireAuthorization("orders.view");
orders.MapPost("/deliveries", (DeliveryInput input, ClaimsPrincipal user, DeliveryService svc, LicenseService licenses) =>
    GatedCommand(() => svc.UpsertAsync(user, input), user.EstablishmentId(), licenses))
    .RequireAuthorization("orders.write");
orders.MapPost("/deliveries/{orderId:guid}/status", (Guid orderId, DeliveryStatusRequest request, ClaimsPrincipal user, DeliveryService svc) =>
        svc.ChangeStatusAsync(user, orderId, request.Status)).RequireAuthorization("orders.write");
orders.MapPost("/orders/{id:guid}/items/{itemId:guid}/split",
    (Guid id, Guid itemId, SplitItemRequest request, ClaimsPrincipal user, OrderService svc, LiveEvents live) =>
        svc.SplitItemAsync(user, Connectivity.From(user, "local"),
            user.EstablishmentId(), id, itemId, request,
            () => live.Publish(new OrderEvent("order.changed", id, null), user.EstablishmentId())))
    .RequireAuthorization("orders.write");
orders.MapPost("/orders/{id:guid}/transfer", (Guid id, TransferRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    svc.TransferAsync(user, Connectivity.From(user, "local"),
        user.EstablishmentId(), id, request,
        () => live.Publish(new OrderEvent("order.transferred", id, null), user.EstablishmentId())))
    .RequireAuthorization("orders.write");
orders.MapPost("/orders/{id:guid}/request-bill", (Guid id, OrderVersionRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    svc.RequestBillAsync(user, Connectivity.From(user, "local"),
        user.EstablishmentId(), id, request,
        () => live.Publish(new OrderEvent("bill.requested", id, null), user.EstablishmentId())))
    .RequireAuthorization("orders.write");
orders.MapPost("/orders/{id:guid}/cancel", (Guid id, CancelRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    svc.CancelOrderAsync(user, Connectivity.From(user, "local"),
        user.EstablishmentId(), id, request,
        () => live.Publish(new OrderEvent("order.changed", id, null), user.EstablishmentId())))
    .RequireAuthorization("orders.write");
orders.MapPost("/orders/{id:guid}/checkout", (Guid id, CheckoutRequest request, ClaimsPrincipal user,
        SaleService svc, LiveEvents live, CancellationToken ct) =>
    svc.CheckoutOrderAsync(user, user.EstablishmentId(), id, request,
        () => live.Publish(new OrderEvent("order.changed", id, null), user.EstablishmentId()), ct)).RequirePermission("sale.create");
orders.MapPost("/order-items/{id:guid}/status", (Guid id, ItemStatusRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    svc.ItemStatusAsync(user.EstablishmentId(), id, request.Status,
        () => live.Publish(new OrderEvent("item.status", null, null), user.EstablishmentId())))
    .RequireAuthorization("kitchen.write");
orders.MapPost("/tables/{id:guid}/status", (Guid id, TableStatusRequest request, ClaimsPrincipal user,
        OrderService svc, LiveEvents live) =>
    svc.TableStatusAsync(user.EstablishmentId(), id, request.Status,
        () => live.Publish(new OrderEvent("table.status", null, id), user.EstablishmentId())))
    .RequireAuthorization("orders.write");
// Paramétrage du plan de salle : réservé à l'encadrement.
orders.MapPost("/dining-areas", (CreateAreaRequest request,
        ClaimsPrincipal user, OrderService svc) =>
            svc.CreateAreaAsync(user.EstablishmentId(), request))
        .RequirePermission("establishment.manage");
orders.MapPost("/tables", (CreateTableRequest request,
        ClaimsPrincipal user, OrderService svc) =>
            svc.CreateTableAsync(user.EstablishmentId(), request))
        .RequirePermission("establishment.manage");

// ----- Impression -----
var printing = app.MapGroup("/api/v1").WithTags("Impression");
printing.MapPost("/sales/{id:guid}/print-receipt", (Guid id, ClaimsPrincipal user, PrintService svc) =>
    svc.PrintReceiptAsync(user.EstablishmentId(), id)).RequirePermission("sale.create");
printing.MapGet("/print-jobs", (string? status, ClaimsPrincipal user, PrintService svc) =>
    svc.JobsAsync(user.EstablishmentId(), status)).RequirePermission("sale.create");
printing.MapPost("/print-jobs/{id:guid}/result", (Guid id, PrintResultRequest request, ClaimsPrincipal user,
    PrintService svc) => svc.ReportAsync(user.EstablishmentId(), id, request)).RequirePermission("sale.create");
printing.MapGet("/print-jobs/{id:guid}/escpos", (Guid id, int? width, bool? raw, ClaimsPrincipal user,
        PrintService svc, IOptions<MediaOptions> media) =>
    svc.EscposAsync(user.EstablishmentId(), id, width, raw == true, media.Value))
    .RequirePermission("sale.create");
printing.MapPost("/print-jobs/{id:guid}/retry", (Guid id, ClaimsPrincipal user, PrintService svc) =>
    svc.RetryAsync(user.EstablishmentId(), id)).RequirePermission("sale.create");
printing.MapGet("/printers", (ClaimsPrincipal user, PrintService svc) =>
    svc.PrintersAsync(user.EstablishmentId())).RequirePermission("sale.create");
printing.MapPost("/printers", (CreatePrinterRequest request, ClaimsPrincipal user, PrintService svc) =>
    svc.CreatePrinterAsync(user.EstablishmentId(), request)).RequirePermission("establishment.manage");
printing.MapDelete("/printers/{id:guid}", (Guid id, ClaimsPrincipal user, PrintService svc) =>
    svc.DeletePrinterAsync(user.EstablishmentId(), id)).RequirePermission("establishment.manage");

// ----- Caisse -----
var cash = app.MapGroup("/api/v1").WithTags("Caisse");
cash.MapGet("/cash-registers", (ClaimsPrincipal user, CashSessionService svc) =>
    svc.RegistersAsync(user.EstablishmentId())).RequirePermission("cash.open");
cash.MapPost("/cash-sessions/open", (OpenSessionRequest request, ClaimsPrincipal user, CashSessionService svc,
    LicenseService licenses) => GatedCommand(() => svc.OpenAsync(user.EstablishmentId(), user.UserId(), request),
        user.EstablishmentId(), licenses)).RequirePermission("cash.open");
cash.MapGet("/cash-sessions/current", (ClaimsPrincipal user, CashSessionService svc) =>
    svc.CurrentAsync(user.EstablishmentId())).RequireAuthorization();
cash.MapGet("/cash-sessions/{id:guid}", (Guid id, ClaimsPrincipal user, CashSessionService svc) =>
    svc.DetailAsync(user.EstablishmentId(), id)).RequireAuthorization();
cash.MapPost("/cash-sessions/{id:guid}/movements", (Guid id, CashMovementRequest request, ClaimsPrincipal user,
    CashSessionService svc) => svc.MovementAsync(user.EstablishmentId(), user.UserId(), id, request))
    .RequirePermission("cash.movement");
cash.MapPost("/cash-sessions/{id:guid}/close", (Guid id, CloseSessionRequest request, ClaimsPrincipal user,
    CashSessionService svc) => svc.CloseAsync(user.EstablishmentId(), user.UserId(), id, request))
    .RequirePermission("cash.close");

// Blocks until the host shuts down, for example when the Windows service is stopped.
app.Run();
