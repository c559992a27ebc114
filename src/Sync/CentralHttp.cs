using System.Net.Http;

namespace Melvavel.LocalApi.Sync;

/// <summary>
/// Point unique de fabrication du client HTTP vers le centre.
/// </summary>
public sealed class CentralHttp
{
    private readonly IHttpClientFactory _factory;

    public CentralHttp(IHttpClientFactory factory) => _factory = factory;

    /// <summary>
    /// Client à employer, fourni tel quel. Laissé à null, la fabrique prend le relais.
    /// </summary>
    public HttpClient? Override { get; set; }

    /// <summary>
    /// An Override set here is returned as is and replaces the factory client.
    /// </summary>
    public HttpClient Client()
        => Override ?? _factory.CreateClient("central");

    /// <summary>
    /// Uses the separate "central-gros" client, but an Override still wins.
    /// </summary>
    public HttpClient Large()
        => Override ?? _factory.CreateClient("central-gros");
}
