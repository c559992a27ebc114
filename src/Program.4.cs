/*
 * Configures and starts the local HTTP service. It registers the application services and
 * validates the bridge configuration, and when the strict-production check holds it refuses to
 * start unless the bridge uses HTTPS on a private host with its credentials present. The request
 * pipeline then runs language selection, CORS, security headers, a plan-based request limiter, the
 * framework's IP-partitioned limiter, JWT authentication and permission-checked authorization.
 * Endpoints with no policy of their own fall under the fallback authorization policy unless they
 * allow anonymous access. Most handlers read the caller from claims with CurrentUser.From,
 * delegate to a service and turn its outcome into a response with ToResult.
 */
#nullable enable
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.RateLimiting;
using Dapper;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.IdentityModel.Tokens;
using Melvavel.LocalApi;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Cash;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Data;
using Melvavel.LocalApi.Inventory;
using Melvavel.LocalApi.Kitchen;
using Melvavel.LocalApi.Licensing;
using Melvavel.LocalApi.Hardware;
using Melvavel.LocalApi.Menus;
using Melvavel.LocalApi.Orders;
using Melvavel.LocalApi.Customers;
using Melvavel.LocalApi.Sales;
using Melvavel.LocalApi.Reporting;
using Melvavel.LocalApi.Security;
using Melvavel.LocalApi.Setup;
using Melvavel.LocalApi.Accounting;
using Melvavel.LocalApi.Costing;
using Melvavel.LocalApi.Taxes;
using Melvavel.LocalApi.Staff;
using Melvavel.LocalApi.Realtime;
using Melvavel.LocalApi.Settings;
using Melvavel.LocalApi.Sync;
using Melvavel.LocalApi.Tables;

var builder = WebApplication.CreateBuilder(args);
// When the process runs under the Windows service host, it registers under this service name; run
// from a console, the call has no effect.
builder.Host.UseWindowsService(options => options.ServiceName = "MelvavelLocalApi");
// Environment variables with this prefix are added after the JSON sources, so they override them;
// the prefix is stripped and a double underscore becomes a section separator, so
// MELVAVEL_Bridge__Url sets Bridge:Url.
builder.Configuration.AddEnvironmentVariables("MELVAVEL_");
// Binds the Local section as options for injection. The same section is bound a second time below,
// outside DI, to decide strict production before the container exists.
builder.Services.Configure<LocalOptions>(builder.Configuration.GetSection("Local"));
builder.Services.AddSingleton<IClock, SystemClock>();
builder.Services.AddSingleton<ApiRateLimiter>();
builder.Services.AddSingleton<EstablishmentMetrics>();
builder.Services.AddSingleton<Db>();
builder.Services.AddSingleton<AuditWriter>();
builder.Services.AddSingleton<LogStore>();
builder.Services.AddScoped<AuthService>();
builder.Services.AddScoped<ProductionReadiness>();
builder.Services.AddScoped<LicenseService>();
builder.Services.AddScoped<UserAdminService>();
builder.Services.AddScoped<UserDirectoryService>();
builder.Services.AddScoped<RealtimeNotifier>();
builder.Services.AddSignalR(options => options.KeepAliveInterval = TimeSpan.FromSeconds(15));
builder.Services.AddScoped<UserPermissionsTransformer>();
builder.Services.AddScoped<CatalogService>();
builder.Services.AddScoped<PromotionService>();
builder.Services.AddScoped<TableService>();
builder.Services.AddScoped<CashShiftService>();
builder.Services.AddScoped<SalesService>();
builder.Services.AddScoped<InventoryService>();
builder.Services.AddScoped<StockService>();
builder.Services.AddScoped<PurchaseService>();
builder.Services.AddScoped<RecipeCostService>();
builder.Services.AddScoped<TaxService>();
builder.Services.AddScoped<AuthorizationFacadeHolder>();
builder.Services.AddSingleton<Melvavel.LocalApi.Customers.CustomerService>();
builder.Services.AddSingleton<KitchenService>();
builder.Services.AddSingleton<KitchenRelayService>();
builder.Services.AddSingleton<ReceiptPublicationStore>();
builder.Services.AddHostedService<ReceiptPublicationWorker>();
builder.Services.AddScoped<InvoiceNumberingService>();
builder.Services.AddScoped<ReportService>();
builder.Services.AddScoped<BackupService>();
builder.Services.AddSingleton<ArchiveService>();
builder.Services.AddSingleton<BackupRestoreVerificationService>();
builder.Services.AddSingleton<BackupScheduleService>();
builder.Services.AddSingleton<BackupSecurityStore>();
builder.Services.AddSingleton<DatabaseChecksumService>();
builder.Services.AddScoped<KitchenAccountingService>();
builder.Services.AddSingleton<JournalHistoryService>();
builder.Services.AddSingleton<JournalRecoveryService>();
builder.Services.AddHostedService<JournalRecoveryService>();
builder.Services.AddHostedService<KitchenMaintenanceService>();
builder.Services.AddHostedService<AccountingAutomationService>();
builder.Services.AddScoped<AreaService>();
builder.Services.AddScoped<OrderService>();
builder.Services.AddHostedService<BackupScheduleService>();
builder.Services.AddSingleton<IAuthorizationHandler, ActiveUserPermissionsHandler>();
builder.Services.AddSingleton<IPasswordHasher, Argon2PasswordHasher>();
builder.Services.AddHttpClient();
builder.Services.AddSingleton<SyncSecrets>();
// Forwards the interface to the SyncSecrets singleton, so both resolve to one instance. The JWT
// options below read the signing key through this interface.
builder.Services.AddSingleton<ISyncSecrets>(sp => sp.GetRequiredService<SyncSecrets>());
builder.Services.AddSingleton<SyncService>();
builder.Services.AddSingleton<EstablishmentSettingsService>();
builder.Services.AddSingleton<TaxSettingsService>();
builder.Services.AddSingleton<AttendanceService>();
builder.Services.AddSingleton<IReceiptPrinter, LocalReceiptPrinter>();
builder.Services.AddSingleton<GavetteDriverBridge>();
builder.Services.AddSingleton<OnlineRemittanceService>();
builder.Services.AddSingleton<SettingsService>();
builder.Services.AddSingleton<ReceiptCategoryPublicationStore>();
builder.Services.AddHostedService<ReceiptCategorySettingsPublisher>();
builder.Services.AddSingleton<Melvavel.LocalApi.Notifications.NotificationService>();
builder.Services.AddScoped<OpeningService>();
builder.Services.AddScoped<MenuService>();
builder.Services.AddScoped<PartnerService>();
builder.Services.AddScoped<PurchaseDisputeService>();
builder.Services.AddScoped<RemittanceService>();
builder.Services.AddScoped<InterlocalTransferService>();
builder.Services.AddScoped<StockClosingService>();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();
// Bridge settings are validated here, before the container is built, so a bad configuration stops
// startup instead of failing on the first bridge call.
var bg = builder.Configuration.GetSection("Bridge");
// A missing Mode counts as "stub"; the value is lowercased, so "HTTP" and "http" both select the
// HTTP client.
var bridgeMode = (bg["Mode"] ?? "stub").ToLowerInvariant();
// The HTTP client needs both Url and DbPath; stub mode needs neither.
if (bridgeMode == "http" && (string.IsNullOrWhiteSpace(bg["Url"]) || string.IsNullOrWhiteSpace(bg["DbPath"])))
    throw new InvalidOperationException("Modo http requiere Bridge:Url y Bridge:DbPath.");
var bgUrl = bg["Url"] ?? "";
// Url is checked whenever it is set, even in stub mode, so a relative or malformed value always
// blocks startup.
if (bgUrl != "" && !Uri.TryCreate(bgUrl, UriKind.Absolute, out _)) throw new InvalidOperationException("Bridge:Url debe ser una URL absoluta válida.");
// Database falls back to a fixed default name, and ContractId may be null. The last argument is a
// predicate that returns true for exactly the four listed response codes and false for any other
// code.
if (bridgeMode == "http")
    builder.Services.AddSingleton<IBridgeClient>(new BridgeHttpClient(bg["Url"]!, bg["DbPath"]!, bg["Database"] ?? "FoodHouseTerminal", bg["ContractId"], code => code is "PRODUCT_ACTIVE" or "ItemActive" or "01058" or "01042"));
else builder.Services.AddSingleton<IBridgeClient, BridgeStubClient>();
// Decides whether a bridge host name is local. It accepts "localhost" in any case and IP literals
// in loopback, private or link-local ranges. For IPv4 that means first byte 10 or 127, 192.168,
// 169.254, or 172 with second byte 16 to 31, so a 172 address with second byte 20 passes and one
// with 32 fails. Any other DNS name returns false because it does not parse as an IP.
bool IsPrivateHost(string host)
{
    if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
    if (!IPAddress.TryParse(host, out var ip)) return false;
    // For IPv6 literals only link-local, unique-local and loopback count; the IPv4 byte tests
    // below are never reached for them.
    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || IPAddress.IsLoopback(ip);
    var bytes = ip.GetAddressBytes();
    return bytes[0] == 10 || bytes[0] == 127 || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) || (bytes[0] == 169 && bytes[1] == 254);
}
// Strict production is computed once, here, for the startup checks; the pipeline recomputes it
// after Build from the DI-bound options.
bool strictProduction = false;
try
{
    // Binds Local directly because the options service is not available yet. An absent section
    // yields default LocalOptions rather than null.
    var bootstrapOptions = builder.Configuration.GetSection("Local").Get<LocalOptions>() ?? new LocalOptions();
    strictProduction = IsProduction(builder.Environment, bootstrapOptions);
}
catch { strictProduction = builder.Environment.IsProduction(); }
if (strictProduction)
{
    // parsedBg is only read when TryCreate succeeded; otherwise bgUri is null, which the next
    // check treats as a failure.
    var bgUri = bgUrl != "" && Uri.TryCreate(bgUrl, UriKind.Absolute, out var parsedBg) ? parsedBg : null;
    // The bridge counts as production if Environment is "Production" in any case, or if
    // CertificationClone is "false", "0" or "no" in any case. Other values, or absence of both
    // keys, leave it false.
    var bridgeMarksProduction = (bg["Environment"] ?? "").Equals("Production", StringComparison.OrdinalIgnoreCase) || bg["CertificationClone"]?.ToLowerInvariant() is "false" or "0" or "no";
    // All five conditions must hold: HTTP mode, a parsed URL, the https scheme, a private host per
    // IsPrivateHost, and the production marker. Any one failing throws and the host never starts.
    if (bridgeMode != "http" || bgUri is null || bgUri.Scheme != Uri.UriSchemeHttps || !IsPrivateHost(bgUri.Host) || !bridgeMarksProduction)
        throw new InvalidOperationException("Producción requiere Bridge:Mode=http, HTTPS privado y Bridge:Environment=Production o Bridge:CertificationClone=false.");
    // A key that is missing, empty or only whitespace counts as missing; all four must be present.
    var missingBridgeCredential = string.IsNullOrWhiteSpace(bg["ApiKey"]) || string.IsNullOrWhiteSpace(bg["Certificate"]) || string.IsNullOrWhiteSpace(bg["Seed"]) || string.IsNullOrWhiteSpace(bg["ContractId"]);
    if (missingBridgeCredential)
        throw new InvalidOperationException("Producción requiere Bridge:ApiKey/Certificate/Seed y Bridge:ContractId tomados solo de configuración protegida o variables de entorno.");
}
// Registers CORS services only. The actual origins, methods and headers are given inline to
// UseCors after Build.
builder.Services.AddCors();
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // The global limiter is partitioned by bucket name plus client IP, so each private client gets
    // its own counters per bucket.
    options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, (string Bucket, IPAddress? Ip)>(http =>
    {
        var path = http.Request.Path.Value?.ToLowerInvariant() ?? "";
        // IPv4 clients reached through a dual-stack socket arrive as IPv4-mapped IPv6 addresses;
        // mapping them back lets the IPv4 range test below apply and keeps one partition per
        // client.
        var remote = http.Connection.RemoteIpAddress is { } remoteIp && remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : http.Connection.RemoteIpAddress;
        // Keeps the address only when it is IPv6 link-local, unique-local or loopback, or an IPv4
        // address in the same ranges IsPrivateHost accepts. The list pattern needs at least two
        // bytes. Any other address, or none at all, becomes null.
        IPAddress? ip = (remote?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? remote.IsIPv6LinkLocal || remote.IsIPv6UniqueLocal || IPAddress.IsLoopback(remote) : remote?.GetAddressBytes() is [var a, var b, ..] && (a == 127 || a == 10 || (a == 192 && b == 168) || (a == 172 && b is >= 16 and <= 31) || (a == 169 && b == 254))) ? remote : null;
        // Requests from non-private or unknown addresses share one partition with no limit, so
        // this global limiter only meters local-network clients.
        if (ip is null) return RateLimitPartition.GetNoLimiter<(string Bucket, IPAddress? Ip)>(("none", null));
        // Login attempts allow 60 POSTs per client IP in any 15-minute sliding window, tracked in
        // five 3-minute segments. QueueLimit 0 means excess requests are rejected at once with the
        // 429 status set above instead of waiting.
        if (http.Request.Method == HttpMethods.Post && path is "/api/v1/auth/login" or "/api/v1/auth/login/multi")
            return RateLimitPartition.GetSlidingWindowLimiter(("login", ip), _ => new SlidingWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(15), SegmentsPerWindow = 5, AutoReplenishment = true, QueueLimit = 0 });
        // The three password routes share one bucket: 20 POSTs per client IP per 10 minutes,
        // sliding in five 2-minute segments.
        if (http.Request.Method == HttpMethods.Post && path is "/api/v1/auth/change-password" or "/api/v1/auth/password/forgot" or "/api/v1/auth/password/reset")
            return RateLimitPartition.GetSlidingWindowLimiter(("password", ip), _ => new SlidingWindowRateLimiterOptions { PermitLimit = 20, Window = TimeSpan.FromMinutes(10), SegmentsPerWindow = 5, AutoReplenishment = true, QueueLimit = 0 });
        // Owner-level paths are backups, user administration, and a PUT on a physical-count path
        // ending in "/post". Paths are lowercased first, so prefix checks ignore the case used by
        // the client.
        var ownerManager = path.StartsWith("/api/v1/license/backups") || path.StartsWith("/api/v1/auth/users") || (path.StartsWith("/api/v1/inventory/physical-counts") && http.Request.Method == HttpMethods.Put && path.EndsWith("/post"));
        // Operator precedence makes this ownerManager OR (PUT AND any of the four path fragments).
        // Owner paths are therefore limited for every method, while register, area, table and
        // product paths are limited only on PUT.
        if (ownerManager || http.Request.Method == HttpMethods.Put && (path.Contains("/settings/registers/") || path.Contains("/areas/") || path.Contains("/tables/") || path.Contains("/catalog/products/")))
            return RateLimitPartition.GetFixedWindowLimiter(("manage", ip), _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(5), AutoReplenishment = true, QueueLimit = 0 });
        // Sync and internal bridge paths get the tightest bucket, 10 requests per minute per
        // client IP.
        if (path.StartsWith("/api/v1/sync") || path.StartsWith("/dot/internal"))
            return RateLimitPartition.GetFixedWindowLimiter(("sync", ip), _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1), AutoReplenishment = true, QueueLimit = 0 });
        // Every remaining request lands in one of three sliding buckets, each with 6 segments of
        // 10 seconds. Report and observability paths allow 120 per minute. POSTs ending in
        // "/print" allow 600. Everything else allows 900. The order matters: a report path ending
        // in "/print" counts as report.
        return RateLimitPartition.GetSlidingWindowLimiter((Bucket: path.StartsWith("/api/v1/reports") || path.StartsWith("/api/v1/observability") ? "report" : http.Request.Method == HttpMethods.Post && path.EndsWith("/print") ? "print" : "normal", Ip: ip), key => key.Bucket switch
        {
            "report" => new SlidingWindowRateLimiterOptions { PermitLimit = 120, Window = TimeSpan.FromMinutes(1), SegmentsPerWindow = 6, AutoReplenishment = true, QueueLimit = 0 },
            "print" => new SlidingWindowRateLimiterOptions { PermitLimit = 600, Window = TimeSpan.FromMinutes(1), SegmentsPerWindow = 6, AutoReplenishment = true, QueueLimit = 0 },
            _ => new SlidingWindowRateLimiterOptions { PermitLimit = 900, Window = TimeSpan.FromMinutes(1), SegmentsPerWindow = 6, AutoReplenishment = true, QueueLimit = 0 }
        });
    });
    // Named policies that never limit. Endpoints that name them with RequireRateLimiting still
    // resolve, and they stay limited only by the global limiter. These are rate-limiting policy
    // names, separate from the authorization policies of the same name below.
    options.AddPolicy("auth-login", _ => RateLimitPartition.GetNoLimiter("auth-login-unused"));
    options.AddPolicy("backup", _ => RateLimitPartition.GetNoLimiter("backup-unused"));
});
// Bearer tokens become the default scheme, so UseAuthentication validates them on every request
// that carries one.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer();
// Configuring the options through DI lets the signing key come from the ISyncSecrets singleton
// when the options are first built, rather than at registration time.
builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<ISyncSecrets, ILogger<JwtBearerOptions>>((options, secrets, logger) =>
{
    try
    {
        // Only HMAC-SHA256 tokens signed with the sync signing key are accepted, and they must
        // carry an expiry. Issuer and audience are not checked, and expiry allows 30 seconds of
        // clock drift.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true, IssuerSigningKey = secrets.SigningKey, ValidateIssuer = false, ValidateAudience = false,
            ValidateLifetime = true, RequireExpirationTime = true, RequireSignedTokens = true, TryAllDecodingKeys = false,
            ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 }, ClockSkew = TimeSpan.FromSeconds(30)
        };
    }
    catch (Exception ex) { logger.LogError(ex, "signing-key-unavailable"); throw; }
});
// Adds the handler for the HttpOnly requirements used in the fallback policy. Without a handler
// for a requirement, that requirement never succeeds.
builder.Services.AddSingleton<IAuthorizationHandler, HttpOnlyAuthHandler>();
// Named policies apply only where an endpoint names them. The fallback policy applies to every
// endpoint with no authorization metadata and no AllowAnonymous.
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("all-local-access", policy =>
    {
        // The assertion always succeeds, so an endpoint with this policy skips the fallback's
        // authentication, claim and permission checks.
        policy.RequireAssertion(_ => true);
    })
    .SetFallbackPolicy(new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme)
        .RequireAuthenticatedUser()
        .RequireClaim("tv", "2")
        .AddRequirements(new HttpOnlyAuthRequirement())
        .AddRequirements(new HttpOnlyReadOnlyRequirement())
        .AddRequirements(new ActiveUserPermissionsRequirement(Array.Empty<string>()))
        .Build())
    .AddPolicy("catalog-view", policy => policy.RequireAssertion(c => RolePermissionCatalog.GrantsAny(c.User, "catalog:view")))
    .AddPolicy("catalog-edit", policy => policy.RequireAssertion(c => RolePermissionCatalog.GrantsAny(c.User, "catalog:edit")))
    .AddPolicy("report", policy => policy.RequireAssertion(c => RolePermissionCatalog.GrantsAny(c.User, "me:view", "pos:sell", "sale:read", "order:read", "reports:sales", "reports:financial", "reports:inventory", "inventory:view")))
    .AddPolicy("staff-manage", policy => policy.RequireAssertion(c => RolePermissionCatalog.GrantsAny(c.User, "staff:manage")))
    .AddPolicy("backup", policy => policy.RequireAssertion(c => RolePermissionCatalog.GrantsAny(c.User, "admin:backup", "maintenance:backup")));
// Resolves the transformer registered as scoped above, so claim transformation uses the same
// per-request instance that other services in the scope get.
builder.Services.AddScoped<Microsoft.AspNetCore.Authentication.IClaimsTransformation>(sp => sp.GetRequiredService<UserPermissionsTransformer>());
// After Build the service collection is fixed; the rest of the file configures the pipeline and
// endpoints in the order they will run.
var app = builder.Build();
app.Use(async (http, next) =>
{
    // English is chosen when Accept-Language is exactly "en" or starts with "en-", or when a
    // culture route value starts with "en". A header such as "en-US,en;q=0.9" gives English, while
    // "fr, en" gives Spanish because only the start of the header is checked.
    if ((http.Request.Headers.TryGetValue("Accept-Language", out var requestLanguage) && (requestLanguage.ToString().Equals("en", StringComparison.OrdinalIgnoreCase) || requestLanguage.ToString().StartsWith("en-", StringComparison.OrdinalIgnoreCase)))
        || (http.Request.RouteValues.TryGetValue("culture", out var culture) && (culture?.ToString() ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase)))
        Melvavel.LocalApi.I18n.Language.Current = "en";
    else Melvavel.LocalApi.I18n.Language.Current = "es";
    await next();
});
// Only these three origins get CORS headers. Naming origins explicitly is required when
// credentials are allowed, because a wildcard origin cannot be combined with AllowCredentials.
// Requests may send only the Authorization and Content-Type headers.
app.UseCors(policy => policy.WithOrigins("https://app.terminal.example", "http://localhost:5173", "http://127.0.0.1:5173")
    .WithMethods("GET", "POST", "PUT", "DELETE", "OPTIONS")
    .WithHeaders("Authorization", "Content-Type")
    .AllowCredentials());
// The headers apply only to paths under /api and /ws; static and other responses are left alone.
app.UseWhen(http => http.Request.Path.StartsWithSegments("/api") || http.Request.Path.StartsWithSegments("/ws"), api =>
{
    api.Use(async (http, next) =>
    {
        // The headers are written before next() runs, while the response has not started; after
        // the body begins, header changes would throw.
        http.Response.Headers["Cache-Control"] = "no-store";
        http.Response.Headers["Pragma"] = "no-cache";
        http.Response.Headers["X-Content-Type-Options"] = "nosniff";
        http.Response.Headers["X-Frame-Options"] = "DENY";
        http.Response.Headers["Referrer-Policy"] = "no-referrer";
        http.Response.Headers["Permissions-Policy"] = "camera=(),microphone=(),geolocation=()";
        // The policy denies all content by default and allows connections only to the service's
        // own origin, any localhost or loopback port over ws or http, and the hosted app origin.
        http.Response.Headers["Content-Security-Policy"] = "default-src 'none'; frame-ancestors 'none'; connect-src 'self' ws://localhost:* http://localhost:* ws://127.0.0.1:* http://127.0.0.1:* https://app.terminal.example;";
        await next();
    });
});
// Application-level limiter based on the license plan. It runs before the framework limiter
// registered later, so a request must pass both.
app.Use(async (http, next) =>
{
    var limiter = http.RequestServices.GetRequiredService<ApiRateLimiter>();
    // The client IP, with IPv4-mapped addresses reduced to IPv4, keys every bucket. A connection
    // with no remote address shares the single key "no-ip".
    var key = (http.Connection.RemoteIpAddress is { } remote && remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : http.Connection.RemoteIpAddress)?.ToString() ?? "no-ip";
    var route = http.Request.Path.Value ?? "";
    var path = route.ToLowerInvariant();
    // Terminal punch POSTs go through their own terminal limiter and skip the license lookup
    // below, because the caller is a device rather than a logged-in user.
    if ((path.StartsWith("/api/v1/attendance/terminal/") || (path.StartsWith("/api/v1/staff/terminal/") && path.EndsWith("/punch"))) && http.Request.Method == HttpMethods.Post)
    {
        var lease = await limiter.AllowTerminalAsync("terminal-" + key, http.RequestAborted);
        // On rejection the response is 429 with a 60-second Retry-After, and the pipeline stops
        // without calling next.
        if (!lease.IsAcquired) { http.Response.Headers.RetryAfter = "60"; http.Response.StatusCode = 429; return; }
        lease.Dispose();
        await next();
        return;
    }
    // Loads the license for this installation on every non-terminal request; its plan and
    // establishment id choose the limits and the bucket key.
    var lic = http.RequestServices.GetRequiredService<LicenseService>().ByKey();
    // Normalizes the plan: Tortilleria is kept as is. Otherwise the lowercased text maps "starter"
    // or "basic" to Basico, "enterprise", "business" or "busin" to Empresa, and anything else,
    // including an unknown name, to Negocio. For example, "Business" becomes Empresa and "pro"
    // becomes Negocio.
    var plan = lic.Plan == LicensePlans.Tortilleria ? LicensePlans.Tortilleria : lic.Plan.ToLowerInvariant() switch { "starter" or "basic" => LicensePlans.Basico, "enterprise" or "business" or "busin" => LicensePlans.Empresa, _ => LicensePlans.Negocio };
    // The nested conditional gives Basico only when ApiRateLimiter.Basic is true for both the raw
    // and the normalized plan; in every other case the normalized plan's limits are used.
    var rate = RateLimits.For(ApiRateLimiter.Basic(lic.Plan) ? ApiRateLimiter.Basic(plan) ? LicensePlans.Basico : plan : plan);
    // Writes are the four state-changing methods; GET, HEAD and OPTIONS count as reads with their
    // own per-minute limit.
    var writing = http.Request.Method is "POST" or "PUT" or "PATCH" or "DELETE";
    // The bucket key joins route, establishment id and client IP, so each client has a separate
    // budget per route. For example, two terminals polling one route each get the full read limit.
    var rateLease = writing ? await limiter.AllowVendorWriteAsync($"{route}:{lic.EstablishmentId}:{key}", rate.VendorWritesPerMinute, http.RequestAborted) : await limiter.AllowReadAsync($"{route}:{lic.EstablishmentId}:{key}", rate.ReadsPerMinute, http.RequestAborted);
    if (rateLease.IsAcquired)
    {
        rateLease.Dispose();
        await next();
        return;
    }
    // Rejections report the limit that applied and zero remaining, and ask the client to wait 60
    // seconds. No body is written.
    http.Response.Headers["X-RateLimit-Limit"] = writing ? rate.VendorWritesPerMinute.ToString() : rate.ReadsPerMinute.ToString();
    http.Response.Headers["X-RateLimit-Remaining"] = "0";
    http.Response.Headers["Retry-After"] = "60";
    http.Response.Headers["Cache-Control"] = "no-store";
    http.Response.StatusCode = 429;
});
// Swagger JSON and UI are mapped in every environment. Under the fallback policy they are not
// exempt from authorization unless marked otherwise elsewhere.
app.UseSwagger();
app.UseSwaggerUI();
// An anonymous probe that reports which server implementation is answering.
app.MapGet("/__server", () => Results.Json(new { server = "csharp" })).AllowAnonymous();
app.UseHttpsRedirection();
// Replaces the connection's remote IP and scheme with the X-Forwarded-For and X-Forwarded-Proto
// values for the middleware registered after it.
app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto });
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();
// Reads the DI-bound Local options, which include the environment-variable overrides, to decide
// strictness again now that the container exists.
var options = app.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<LocalOptions>>().Value;
var strict = IsProduction(app.Environment, options);
// In strict mode HSTS is added, so browsers keep using HTTPS for this host after their first
// secure response.
if (strict) app.UseHttpsRedirection().UseHsts();
// Runs after authentication and authorization, so it sees the authenticated user and its
// transformed permission claims.
app.UseMiddleware<ActiveUserPermissionsMiddleware>();

// Health replies with fixed service facts and the lean license summary; the sync reachability
// flags are constants, not probes. The always-passing policy lets callers without a token read it.
app.MapGet("/health", (LicenseService licenses) =>
{
    return Results.Ok(new
    {
        status = "ok", lean = true, edition = "lean-local-api",
        attendance = true, license = licenses.LeanLicense(),
        sync = new { deviceReachable = false, cloudReachable = false }
    });
}).RequireAuthorization("all-local-access");

// Time-clock punches from attendance terminals. The caller proves identity with a terminal code in
// the route and a "Terminal" credential in the Authorization header; no user session is involved.
app.MapPost("/api/v1/attendance/terminal/{terminal}", async (string terminal, AttendanceTerminalPunch request, HttpContext http, Db db, Microsoft.Extensions.Options.IOptions<LocalOptions> options) =>
{
    // Splits Authorization on commas and takes the first entry that starts with "Terminal ", then
    // drops that prefix. For example, "Bearer x, Terminal abc" yields "abc". With no such entry
    // the token is empty.
    var token = (http.Request.Headers.Authorization.ToString().Split(',').Select(h => h.Trim()).FirstOrDefault(h => h.StartsWith("Terminal ", StringComparison.Ordinal)) ?? "Terminal ")["Terminal ".Length..];
    using var connection = db.Open();
    // The terminal code is matched without regard to case. crypt(@token, stored) rehashes the
    // token with the salt held in the stored hash, so equality means the token matches. The
    // establishment must also be ACTIVE.
    var establishmentId = await connection.ExecuteScalarAsync<Guid?>("select id from establishments where lower(timekeeper_code)=lower(@code) and timekeeper_api_key is not null and timekeeper_api_key=crypt(@token,timekeeper_api_key) and status='ACTIVE' limit 1", new { code = terminal, token });
    // The establishment also needs a Tortilleria license in ACTIVE or GRACE status; other plans
    // are refused here.
    if (establishmentId is null || !await connection.ExecuteScalarAsync<bool>("select exists(select 1 from licenses where establishment_id=@e and plan=@p and status in ('ACTIVE','GRACE'))", new { e = establishmentId, p = LicensePlans.Tortilleria }))
    {
        // Both rejection causes wait a random 250 to 449 milliseconds before returning 401, so a
        // failed lookup takes a varied time.
        await Task.Delay(TimeSpan.FromMilliseconds(250 + System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 200)));
        return Results.Unauthorized();
    }
    // Reads the stored terminal counter plus one as this punch's sequence number. The row is not
    // changed here; the value is passed on to PunchAsync.
    var terminalSequence = await connection.ExecuteScalarAsync<long>("select attendance_terminal_seq+1 from establishments where id=@e", new { e = establishmentId });
    // The delay for a device rejection is drawn before the device check: a random 200 to 299
    // milliseconds.
    var rejectDelayMs = 200 + System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 100);
    // The device code defaults to "principal" when blank and is otherwise trimmed and lowercased.
    // The same header token must match the device's own token hash, so a valid establishment key
    // alone is not enough.
    if (!await connection.ExecuteScalarAsync<bool>("select exists(select 1 from attendance_terminal_devices where establishment_id=@e and code=@code and status='ACTIVE' and token_hash is not null and token_hash=crypt(@token,token_hash))", new { e = establishmentId, code = string.IsNullOrWhiteSpace(request.Device) ? "principal" : request.Device.Trim().ToLowerInvariant(), token }))
    {
        await Task.Delay(TimeSpan.FromMilliseconds(rejectDelayMs));
        return Results.Unauthorized();
    }
    // Hands off to the shared staff punch logic with the establishment id, the sequence number and
    // the configured timezone. The mode defaults to "online" when the request omits it.
    return await StaffRoutes.StaffUseCases.PunchAsync(null!, establishmentId, null, null!, null, terminalSequence, new StaffRoutes.StaffPunch(request.Pin, request.Kind, request.Mode ?? "online", request.Latitude, request.Longitude, request.AccuracyMeters, request.ClientEventId), options.Value.Timezone);
});

// The attendance endpoints use the fallback policy and act for the establishment of the logged-in
// user from the claims.
app.MapGet("/api/v1/attendance/present", async (ClaimsPrincipal principal, AttendanceService service) =>
    Results.Ok(await service.PresentAsync(CurrentUser.From(principal))));
// from and to are required query strings. They are passed as text, and AttendanceService parses
// them.
app.MapGet("/api/v1/attendance/report", async (string from, string to, ClaimsPrincipal principal, AttendanceService service) =>
    Results.Ok(await service.ReportAsync(CurrentUser.From(principal), from, to)));
// Corrections and manual entries return whatever AttendanceService decides. The manual-entry route
// passes its collection path to ToResult; the correction passes null.
app.MapPut("/api/v1/attendance/{id:guid}", async (Guid id, AttendanceCorrection request, ClaimsPrincipal principal, AttendanceService service) =>
    (await service.CorrectAsync(CurrentUser.From(principal), id, request)).ToResult(null));
app.MapPost("/api/v1/attendance", async (ManualAttendance request, ClaimsPrincipal principal, AttendanceService service) =>
    (await service.AddAsync(CurrentUser.From(principal), request)).ToResult("/api/v1/attendance"));

// The current license is looked up by the caller's tenant and establishment, both taken from
// claims.
app.MapGet("/api/v1/license", async (ClaimsPrincipal principal, LicenseService licenses) =>
{
    var user = CurrentUser.From(principal);
    return Results.Ok(await licenses.CurrentAsync(user.TenantId, user.EstablishmentId));
});
// The three license routes return the SyncService task directly; the request-abort token is passed
// through so a dropped client cancels the call.
app.MapGet("/api/v1/license/billing", (ClaimsPrincipal principal, SyncService service, CancellationToken ct) =>
    service.BillingAsync(CurrentUser.From(principal), ct));
app.MapPost("/api/v1/license/promo/check", (SyncService.PromoCheck request, ClaimsPrincipal principal, SyncService service, CancellationToken ct) =>
    service.CheckPromoAsync(CurrentUser.From(principal), request, ct));
app.MapPost("/api/v1/license/payments", (SyncService.PaymentDeclaration request, ClaimsPrincipal principal, SyncService service, CancellationToken ct) =>
    service.DeclarePaymentAsync(CurrentUser.From(principal), request, ct));
// Backup status needs no user context. The POST passes the caller and HTTP context to
// BackupService.RequestAsync.
app.MapGet("/api/v1/license/backups", (BackupService service) => Results.Ok(service.Status()));
app.MapPost("/api/v1/license/backups", async (ClaimsPrincipal principal, BackupService service, HttpContext http) =>
    (await service.RequestAsync(CurrentUser.From(principal), http)).ToResult(null));

// Logout always answers 204 once LogoutAsync completes; failures inside it surface as exceptions,
// not as a status.
app.MapPost("/api/v1/auth/logout", async (ClaimsPrincipal principal, AuthService service, HttpContext http) =>
{
    await service.LogoutAsync(CurrentUser.From(principal), http);
    return Results.NoContent();
});
// A valid token whose user can no longer be loaded gets 401 rather than an empty body.
app.MapGet("/api/v1/auth/me", async (ClaimsPrincipal principal, AuthService service) =>
{
    var info = await service.GetCurrentAsync(CurrentUser.From(principal));
    return info is not null ? Results.Ok(info) : Results.Unauthorized();
});
// User creation forwards the caller's "perm" claims so UserAdminService can compare them against
// the permissions requested for the new user.
app.MapPost("/api/v1/auth/users", async (CreateUserRequest request, ClaimsPrincipal principal, UserAdminService service, HttpContext http) =>
{
    var permissions = principal.FindAll("perm").Select(c => c.Value).ToList();
    var result = await service.CreateAsync(CurrentUser.From(principal), permissions, request, http);
    // Created users get 201 with the new id. A rejection uses its own status and error text. Any
    // other result type becomes 500.
    return result switch
    {
        UserCreated created => Results.Created($"/api/v1/users/{created.UserId}", new { id = created.UserId }),
        UserRejected rejected => Results.Json(new { error = rejected.Error }, statusCode: rejected.StatusCode),
        _ => Results.StatusCode(500)
    };
});
// The directory routes delegate fully to UserDirectoryService; the PUT routes also pass the HTTP
// context.
app.MapGet("/api/v1/auth/users", async (ClaimsPrincipal principal, UserDirectoryService service) =>
    Results.Ok(await service.ListAsync(CurrentUser.From(principal))));
app.MapGet("/api/v1/auth/roles", async (ClaimsPrincipal principal, UserDirectoryService service) =>
    Results.Ok(await service.RolesAsync(CurrentUser.From(principal))));
app.MapPut("/api/v1/auth/users/{id:guid}", async (Guid id, UpdateUserRequest request, ClaimsPrincipal principal, UserDirectoryService service, HttpContext http) =>
    (await service.UpdateAsync(CurrentUser.From(principal), id, request, http)).ToResult(null));
app.MapPut("/api/v1/auth/users/{id:guid}/credentials", async (Guid id, CredentialsRequest request, ClaimsPrincipal principal, UserDirectoryService service, HttpContext http) =>
    (await service.SetCredentialsAsync(CurrentUser.From(principal), id, request, http)).ToResult(null));

// Settings routes act on the caller's establishment; updates return the service outcome through
// ToResult.
app.MapGet("/api/v1/settings", async (ClaimsPrincipal principal, SettingsService service) =>
    Results.Ok(await service.GetAsync(CurrentUser.From(principal))));
app.MapPut("/api/v1/settings", async (UpdateSettingsRequest request, ClaimsPrincipal principal, SettingsService service) =>
    (await service.UpdateAsync(CurrentUser.From(principal), request)).ToResult(null));
// The logo arrives as multipart form data with optional raster fields; a missing width or height
// is passed as 0. Antiforgery validation is turned off for this form post.
app.MapPost("/api/v1/settings/logo", async (IFormFile file, [Microsoft.AspNetCore.Mvc.FromForm] string? raster, [Microsoft.AspNetCore.Mvc.FromForm] int? rasterWidthBytes, [Microsoft.AspNetCore.Mvc.FromForm] int? rasterHeight, ClaimsPrincipal principal, SettingsService service) =>
    (await service.SaveLogoAsync(CurrentUser.From(principal), file, raster, rasterWidthBytes ?? 0, rasterHeight ?? 0)).ToResult(null)).DisableAntiforgery();
app.MapDelete("/api/v1/settings/logo", async (ClaimsPrincipal principal, SettingsService service) =>
    Results.Ok(await service.DeleteLogoAsync(CurrentUser.From(principal))));
app.MapPut("/api/v1/settings/modules", async (ModulesRequest request, ClaimsPrincipal principal, SettingsService service) =>
    (await service.UpdateModulesAsync(CurrentUser.From(principal), request)).ToResult(null));
app.MapPut("/api/v1/settings/brand", async (BrandSettings request, ClaimsPrincipal principal, SettingsService service) =>
    (await service.UpdateBrandAsync(CurrentUser.From(principal), request)).ToResult(null));
// Public brand lookup by establishment id, without authentication. A null brand from the service
// becomes 404.
app.MapGet("/api/v1/public/establishments/{id:guid}/brand", async (Guid id, SettingsService service, LicenseService licenses) =>
{
    var brand = await service.BrandAsync(id, licenses);
    return brand is not null ? Results.Ok(brand) : Results.NotFound();
}).AllowAnonymous();
// Public logo download by establishment id. The service builds the full response itself.
app.MapGet("/api/v1/public/establishments/{id:guid}/logo", async (Guid id, SettingsService service) =>
    await service.GetLogoAsync(id)).AllowAnonymous();
// Receipt previews are computed by a static method with no database access. An error outcome goes
// through ToResult, and success is wrapped as {preview}.
app.MapPost("/api/v1/settings/receipt/preview", (ReceiptPreviewRequest request, ClaimsPrincipal principal) =>
{
    var preview = SettingsService.Preview(CurrentUser.From(principal), request);
    if (preview.Error is not null) return preview.ToResult(null);
    return Results.Ok(new { preview = preview.Value });
});
app.MapGet("/api/v1/settings/registers", async (ClaimsPrincipal principal, SettingsService service) =>
    Results.Ok(await service.RegistersAsync(CurrentUser.From(principal))));
// The same SaveRegisterAsync creates (id null) and updates (route id) registers.
app.MapPost("/api/v1/settings/registers", async (RegisterRequest request, ClaimsPrincipal principal, SettingsService service) =>
    (await service.SaveRegisterAsync(CurrentUser.From(principal), null, request)).ToResult("/api/v1/settings/registers"));
app.MapPut("/api/v1/settings/registers/{id:guid}", async (Guid id, RegisterRequest request, ClaimsPrincipal principal, SettingsService service) =>
    (await service.SaveRegisterAsync(CurrentUser.From(principal), id, request)).ToResult(null));
app.MapGet("/api/v1/settings/areas", async (ClaimsPrincipal principal, SettingsService service) =>
    Results.Ok(await service.AreasAsync(CurrentUser.From(principal))));
app.MapPut("/api/v1/settings/areas/{id:guid}", async (Guid id, AreaUpdateRequest request, ClaimsPrincipal principal, SettingsService service) =>
    (await service.UpdateAreaAsync(CurrentUser.From(principal), id, request)).ToResult(null));
// Table and area deletes return {deleted} with the service's value on success and the error result
// otherwise.
app.MapDelete("/api/v1/settings/tables/{id:guid}", async (Guid id, ClaimsPrincipal principal, SettingsService service) =>
{
    var outcome = await service.DeleteTableAsync(CurrentUser.From(principal), id);
    return outcome.Error is null ? Results.Ok(new { deleted = outcome.Value }) : outcome.ToResult(null);
});
app.MapDelete("/api/v1/settings/areas/{id:guid}", async (Guid id, ClaimsPrincipal principal, SettingsService service) =>
{
    var outcome = await service.DeleteAreaAsync(CurrentUser.From(principal), id);
    return outcome.Error is null ? Results.Ok(new { deleted = outcome.Value }) : outcome.ToResult(null);
});
app.MapPut("/api/v1/settings/tables/{id:guid}", async (Guid id, TableUpdateRequest request, ClaimsPrincipal principal, SettingsService service) =>
    (await service.UpdateTableAsync(CurrentUser.From(principal), id, request)).ToResult(null));

// The optional establishmentId query value is checked by EstablishmentAccessDeniedAsync, which
// also receives the audit writer. A non-null result is returned as is, before any catalog data is
// read.
app.MapGet("/api/v1/pos/catalog", async (Guid? establishmentId, ClaimsPrincipal principal, CatalogService catalog, AuditWriter audit, HttpContext http) =>
{
    var user = CurrentUser.From(principal);
    var denied = await EstablishmentAccessDeniedAsync(user, null, establishmentId, audit, http);
    if (denied is not null) return denied;
    return Results.Ok(await catalog.PosCatalogAsync(user));
});
app.MapGet("/api/v1/catalog/products", async (ClaimsPrincipal principal, CatalogService catalog) =>
    Results.Ok(await catalog.ListAsync(CurrentUser.From(principal), null)));
// The Location header points at the new product only when the outcome carries a value; on failure
// ToResult gets null.
app.MapPost("/api/v1/catalog/products", async (ProductInput request, ClaimsPrincipal principal, CatalogService catalog) =>
{
    var outcome = await catalog.CreateAsync(CurrentUser.From(principal), request);
    var product = outcome.Value;
    return outcome.ToResult(product is not null ? $"/api/v1/catalog/products/{product.Id}" : null);
});
app.MapPut("/api/v1/catalog/products/{id:guid}", async (Guid id, ProductInput request, ClaimsPrincipal principal, CatalogService catalog) =>
    (await catalog.UpdateAsync(CurrentUser.From(principal), id, request)).ToResult(null));
app.MapGet("/api/v1/catalog/products/{id:guid}/prices", async (Guid id, ClaimsPrincipal principal, CatalogService catalog) =>
    Results.Ok(await catalog.PriceHistoryAsync(CurrentUser.From(principal), id)));
app.MapPost("/api/v1/catalog/products/{id:guid}/image", async (Guid id, IFormFile file, ClaimsPrincipal principal, CatalogService catalog) =>
    (await catalog.SaveImageAsync(CurrentUser.From(principal), id, file)).ToResult(null)).DisableAntiforgery();
app.MapGet("/api/v1/catalog/products/{id:guid}/recipe", async (Guid id, ClaimsPrincipal principal, CatalogService catalog) =>
    (await catalog.RecipeAsync(CurrentUser.From(principal), id)).ToResult(null));
app.MapPut("/api/v1/catalog/products/{id:guid}/recipe", async (Guid id, RecipeInput request, ClaimsPrincipal principal, CatalogService catalog) =>
    (await catalog.SaveRecipeAsync(CurrentUser.From(principal), id, request)).ToResult(null));
app.MapGet("/api/v1/catalog/promotions", async (ClaimsPrincipal principal, PromotionService service) =>
    Results.Ok(await service.ListAsync(CurrentUser.From(principal))));
app.MapPost("/api/v1/catalog/promotions", async (PromotionInput request, ClaimsPrincipal principal, PromotionService service) =>
    (await service.SaveAsync(CurrentUser.From(principal), null, request)).ToResult("/api/v1/catalog/promotions"));
app.MapPut("/api/v1/catalog/promotions/{id:guid}", async (Guid id, PromotionInput request, ClaimsPrincipal principal, PromotionService service) =>
    (await service.SaveAsync(CurrentUser.From(principal), id, request)).ToResult(null));
app.MapGet("/api/v1/catalog/categories", async (ClaimsPrincipal principal, CatalogService catalog) =>
    Results.Ok(await catalog.CategoriesAsync(CurrentUser.From(principal))));
app.MapPost("/api/v1/catalog/categories", async (CategoryInput request, ClaimsPrincipal principal, CatalogService catalog) =>
    (await catalog.SaveCategoryAsync(CurrentUser.From(principal), null, request)).ToResult("/api/v1/catalog/categories"));
app.MapPut("/api/v1/catalog/categories/{id:guid}", async (Guid id, CategoryInput request, ClaimsPrincipal principal, CatalogService catalog) =>
    (await catalog.SaveCategoryAsync(CurrentUser.From(principal), id, request)).ToResult(null));
// Preview and import share ImportAsync: false only evaluates the request, true applies it.
app.MapPost("/api/v1/catalog/import/preview", async (ImportRequest request, ClaimsPrincipal principal, CatalogService catalog) =>
    (await catalog.ImportAsync(CurrentUser.From(principal), request, false)).ToResult(null));
app.MapPost("/api/v1/catalog/import", async (ImportRequest request, ClaimsPrincipal principal, CatalogService catalog) =>
    (await catalog.ImportAsync(CurrentUser.From(principal), request, true)).ToResult(null));
// Product images are served without authentication, so image URLs work in contexts that send no
// bearer token.
app.MapGet("/api/v1/catalog/products/{id:guid}/image", async (Guid id, CatalogService catalog) =>
    await catalog.GetImageAsync(id)).AllowAnonymous();

// Balances pass null as the second argument, so StockService chooses its default scope.
app.MapGet("/api/v1/inventory/balances", async (ClaimsPrincipal principal, StockService stock) =>
    Results.Ok(await stock.BalancesAsync(CurrentUser.From(principal), null)));
app.MapGet("/api/v1/inventory/products/{id:guid}/movements", async (Guid id, ClaimsPrincipal principal, StockService stock) =>
    Results.Ok(await stock.MovementsAsync(CurrentUser.From(principal), id)));
// A recorded movement gives the balances list as its location, not the movement itself.
app.MapPost("/api/v1/inventory/movements", async (StockMovementRequest request, ClaimsPrincipal principal, StockService stock) =>
    (await stock.RecordAsync(CurrentUser.From(principal), request)).ToResult("/api/v1/inventory/balances"));
app.MapGet("/api/v1/inventory/establishments", async (ClaimsPrincipal principal, StockService stock) =>
    Results.Ok(await stock.OtherEstablishmentsAsync(CurrentUser.From(principal))));
app.MapGet("/api/v1/inventory/transfers", async (ClaimsPrincipal principal, StockService stock) =>
    Results.Ok(await stock.TransfersAsync(CurrentUser.From(principal))));
// Transfers are created through StockService, with the transfer list as the location.
app.MapPost("/api/v1/inventory/transfers", async (StockTransferRequest request, ClaimsPrincipal principal, StockService stock) =>
    (await stock.TransferAsync(CurrentUser.From(principal), request)).ToResult("/api/v1/inventory/transfers"));
app.MapGet("/api/v1/inventory/suppliers", async (ClaimsPrincipal principal, PurchaseService service) =>
    Results.Ok(await service.SuppliersAsync(CurrentUser.From(principal))));
// Suppliers and purchase orders use one save method each: a null id creates and a route id
// updates.
app.MapPost("/api/v1/inventory/suppliers", async (SupplierInput request, ClaimsPrincipal principal, PurchaseService service) =>
    (await service.SaveSupplierAsync(CurrentUser.From(principal), null, request)).ToResult("/api/v1/inventory/suppliers"));
app.MapPut("/api/v1/inventory/suppliers/{id:guid}", async (Guid id, SupplierInput request, ClaimsPrincipal principal, PurchaseService service) =>
    (await service.SaveSupplierAsync(CurrentUser.From(principal), id, request)).ToResult(null));
app.MapGet("/api/v1/inventory/purchase-orders", async (ClaimsPrincipal principal, PurchaseService service) =>
    Results.Ok(await service.OrdersAsync(CurrentUser.From(principal))));
app.MapGet("/api/v1/inventory/purchase-orders/{id:guid}", async (Guid id, ClaimsPrincipal principal, PurchaseService service) =>
    (await service.OrderAsync(CurrentUser.From(principal), id)).ToResult(null));
// A new purchase order's Location uses the id of the saved order, or null when the save failed.
app.MapPost("/api/v1/inventory/purchase-orders", async (PurchaseOrderInput request, ClaimsPrincipal principal, PurchaseService service) =>
{
    var outcome = await service.SaveOrderAsync(CurrentUser.From(principal), null, request);
    var order = outcome.Value;
    return outcome.ToResult(order is not null ? $"/api/v1/inventory/purchase-orders/{order.Id}" : null);
});
app.MapPut("/api/v1/inventory/purchase-orders/{id:guid}", async (Guid id, PurchaseOrderInput request, ClaimsPrincipal principal, PurchaseService service) =>
    (await service.SaveOrderAsync(CurrentUser.From(principal), id, request)).ToResult(null));

// Starts the server and blocks until the host shuts down, for example when the Windows service
// stops.
app.Run();

public partial class Program { }
