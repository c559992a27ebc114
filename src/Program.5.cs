using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.IdentityModel.Tokens;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Cash;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Common;
using Melvavel.LocalApi.Licensing;
using Melvavel.LocalApi.Orders;
using Melvavel.LocalApi.Printing;
using Melvavel.LocalApi.Sales;

public partial class Program {
    private sealed partial class oy
    {
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edp(System.Guid id, Melvavel.LocalApi.Orders.TransferRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service, Melvavel.LocalApi.Orders.LiveEvents live) {
            Melvavel.LocalApi.Common.Outcome<Melvavel.LocalApi.Orders.OrderDetail> outcome = await service.TransferAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, request);
            return await Program.ckk(live, principal, outcome, "table.updated", null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edq(System.Guid id, Melvavel.LocalApi.Orders.OrderVersionRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service, Melvavel.LocalApi.Orders.LiveEvents live) {
            Melvavel.LocalApi.Auth.CurrentUser user = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
            Melvavel.LocalApi.Orders.OrderVersionRequest versionRequest = request ?? new Melvavel.LocalApi.Orders.OrderVersionRequest(default(System.Nullable<long>));
            Melvavel.LocalApi.Common.Outcome<Melvavel.LocalApi.Orders.OrderDetail> outcome = await service.RequestBillAsync(user, id, versionRequest);
            return await Program.ckk(live, principal, outcome, "table.updated", new System.Func<Melvavel.LocalApi.Orders.OrderDetail, string>((Melvavel.LocalApi.Orders.OrderDetail o) => {
                return "Addition demandée · " + (o.TableName ?? o.OrderNumber);
            }
            ));
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eds(System.Guid id, Melvavel.LocalApi.Orders.CancelRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service, Melvavel.LocalApi.Orders.LiveEvents live) {
            Melvavel.LocalApi.Common.Outcome<Melvavel.LocalApi.Orders.OrderDetail> outcome = await service.CancelOrderAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), Program.ckj(principal), id, request);
            return await Program.ckk(live, principal, outcome, "order.cancelled", null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edt(System.Guid id, Melvavel.LocalApi.Sales.CheckoutRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Sales.SaleService sales, Melvavel.LocalApi.Orders.LiveEvents live, System.Threading.CancellationToken ct) {
            Melvavel.LocalApi.Auth.CurrentUser user = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
            Melvavel.LocalApi.Sales.SaleResult result = await sales.CreateAsync(new Melvavel.LocalApi.Sales.SaleContext(user.TenantId, user.EstablishmentId, user.UserId, System.Linq.Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)Program.ckj(principal), "sale.discount")), new Melvavel.LocalApi.Sales.CreateSaleRequest(default(System.Nullable<System.Guid>), default(System.Nullable<System.Guid>), request.IdempotencyKey, new System.Collections.Generic.List<Melvavel.LocalApi.Sales.SaleLine>(), request.CashSessionId, request.Payments, new System.Nullable<System.Guid>(id), request.ExpectedVersion, request.CustomerId, request.Discount, request.CouponCode, request.RedeemPoints, request.ItemIds), ct);
            if (result is Melvavel.LocalApi.Sales.SaleCreated) {
                System.Collections.Generic.List<System.Guid> itemIds = request.ItemIds;
                await live.PublishAsync(user.EstablishmentId, new Melvavel.LocalApi.Orders.LiveEvent((itemIds != null && itemIds.Count > 0) ? "order.updated" : "order.closed", new System.Nullable<System.Guid>(id), default(System.Nullable<System.Guid>), (string)null, (string)null));
            }
            return Program.ckh(result);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edu(System.Guid id, Melvavel.LocalApi.Orders.ItemStatusRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service, Melvavel.LocalApi.Orders.LiveEvents live) {
            Melvavel.LocalApi.Auth.CurrentUser user = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
            Melvavel.LocalApi.Common.Outcome<Melvavel.LocalApi.Orders.OrderItemDto> outcome = await service.SetItemStatusAsync(user, id, request);
            Melvavel.LocalApi.Orders.OrderItemDto item = outcome.Value;
            if (item != null)
                await live.PublishAsync(user.EstablishmentId, new Melvavel.LocalApi.Orders.LiveEvent("item.status", new System.Nullable<System.Guid>(item.OrderId), default(System.Nullable<System.Guid>), item.Station, (item.Status == "ready") ? $"Prêt : {item.Quantity:0.##} × {item.ProductName}" : null));
            return outcome.ToResult(null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edv(System.Guid id, Melvavel.LocalApi.Orders.TableStatusRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service, Melvavel.LocalApi.Orders.LiveEvents live) {
            Melvavel.LocalApi.Auth.CurrentUser user = Melvavel.LocalApi.Auth.CurrentUser.From(principal);
            Melvavel.LocalApi.Common.Outcome<Melvavel.LocalApi.Orders.TableDto> outcome = await service.SetTableStatusAsync(user, id, request);
            if (outcome.Error == null)
                await live.PublishAsync(user.EstablishmentId, new Melvavel.LocalApi.Orders.LiveEvent("table.updated", default(System.Nullable<System.Guid>), new System.Nullable<System.Guid>(id), (string)null, (string)null));
            return outcome.ToResult(null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edw(Melvavel.LocalApi.Orders.CreateAreaRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service) {
            return (await service.CreateAreaAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request)).ToResult("/api/v1/tables");
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edx(Melvavel.LocalApi.Orders.CreateTableRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Orders.OrderService service) {
            return (await service.CreateTableAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request)).ToResult("/api/v1/tables");
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edy(System.Guid id, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Printing.PrintService service) {
            Melvavel.LocalApi.Common.Outcome<Melvavel.LocalApi.Printing.PrintJobDto> outcome = await service.PrintReceiptAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id);
            Melvavel.LocalApi.Printing.PrintJobDto job = outcome.Value;
            return outcome.ToResult((job != null) ? $"/api/v1/print-jobs/{job.Id}" : null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> edz(string status, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Printing.PrintService service) {
            return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<Melvavel.LocalApi.Printing.PrintJobDto>>(await service.ListAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), status));
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eea(System.Guid id, Melvavel.LocalApi.Printing.PrintResultRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Printing.PrintService service) {
            return (await service.ReportResultAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, request)).ToResult(null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eeb(System.Guid id, System.Nullable<int> width, System.Nullable<bool> drawer, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Printing.PrintService service, Microsoft.Extensions.Options.IOptions<Melvavel.LocalApi.Catalog.MediaOptions> media) {
            Melvavel.LocalApi.Common.Outcome<byte[]> outcome = await service.EscPosAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id, width ?? 80, drawer ?? false, media.Value.Path);
            byte[] bytes = outcome.Value;
            return (bytes != null) ? Microsoft.AspNetCore.Http.Results.File(bytes, "application/octet-stream", (string)null, false, default(System.Nullable<System.DateTimeOffset>), (Microsoft.Net.Http.Headers.EntityTagHeaderValue)null) : outcome.ToResult(null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eec(System.Guid id, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Printing.PrintService service) {
            return (await service.RetryAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id)).ToResult(null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eed(System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Printing.PrintService service) {
            return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<Melvavel.LocalApi.Printing.PrinterDto>>(await service.ListPrintersAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)));
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eee(Melvavel.LocalApi.Printing.CreatePrinterRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Printing.PrintService service) {
            Melvavel.LocalApi.Common.Outcome<Melvavel.LocalApi.Printing.PrinterDto> outcome = await service.CreatePrinterAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request);
            Melvavel.LocalApi.Printing.PrinterDto printer = outcome.Value;
            return outcome.ToResult((printer != null) ? $"/api/v1/printers/{printer.Id}" : null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eef(System.Guid id, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Printing.PrintService service) {
            return await service.DeactivatePrinterAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), id) ? Microsoft.AspNetCore.Http.Results.NoContent() : Microsoft.AspNetCore.Http.Results.Json<ar<string>>(new ar<string>("Imprimante introuvable."), (System.Text.Json.JsonSerializerOptions)null, (string)null, new System.Nullable<int>(404));
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eeg(System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Cash.CashSessionService service) {
            return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<Melvavel.LocalApi.Cash.CashRegisterDto>>(await service.ListRegistersAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal)));
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eeh(Melvavel.LocalApi.Cash.OpenSessionRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Cash.CashSessionService service, Melvavel.LocalApi.Licensing.LicenseService licenses) {
            Microsoft.AspNetCore.Http.IResult licenseError = await Program.cki(licenses, Melvavel.LocalApi.Auth.CurrentUser.From(principal));
            if (licenseError != null) {
                return licenseError;
            }

            Melvavel.LocalApi.Common.Outcome<Melvavel.LocalApi.Cash.CashSessionSummary> outcome = await service.OpenAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), request);
            Melvavel.LocalApi.Cash.CashSessionSummary session = outcome.Value;
            return outcome.ToResult(session != null ? $"/api/v1/cash-sessions/{session.Id}" : null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eei(System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Cash.CashSessionService service) {
            Melvavel.LocalApi.Cash.CashSessionSummary session = await service.CurrentAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal));
            return session != null ? Microsoft.AspNetCore.Http.Results.Ok<Melvavel.LocalApi.Cash.CashSessionSummary>(session) : Microsoft.AspNetCore.Http.Results.Json<ar<string>>(new ar<string>("Aucune session de caisse ouverte."), (System.Text.Json.JsonSerializerOptions)null, (string)null, new System.Nullable<int>(404));
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eej(System.Guid id, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Cash.CashSessionService service) {
            return (await service.GetAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), Program.ckl(principal), id)).ToResult(null);
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eek(System.Guid id, Melvavel.LocalApi.Cash.CashMovementRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Cash.CashSessionService service) {
            return (await service.AddMovementAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), Program.ckl(principal), id, request)).ToResult($"/api/v1/cash-sessions/{id}");
        }

        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> eel(System.Guid id, Melvavel.LocalApi.Cash.CloseSessionRequest request, System.Security.Claims.ClaimsPrincipal principal, Melvavel.LocalApi.Cash.CashSessionService service) {
            return (await service.CloseAsync(Melvavel.LocalApi.Auth.CurrentUser.From(principal), Program.ckl(principal), id, request)).ToResult(null);
        }
    }

    private sealed class oz
    {
        public int httpsPort;

        public bool httpLoopbackOnly;

        public int httpPort;

        public System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;

        public System.Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions> httpsListenConfigurator;

        public oz()
        {
        }

        internal void eeo(Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions kestrel) {
            if (httpLoopbackOnly)
                kestrel.ListenLocalhost(httpPort);
            else
                kestrel.ListenAnyIP(httpPort);
            kestrel.ListenAnyIP(httpsPort, httpsListenConfigurator ?? (httpsListenConfigurator = new System.Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions>(eep)));
        }

        internal void eep(Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions listen) {
            listen.UseHttps(certificate);
        }
    }
}
