/*
 * Checks that TlsCertificate.LoadOrCreate writes a certificate into an empty folder and that a
 * second call on the same folder loads it back with its private key, the same fingerprint and SPKI
 * pin, and the host given at creation, even though the second call passes null for the host.
 */
using Xunit;
using Melvavel.LocalApi.Security;

namespace Melvavel.LocalApi.Tests;

public sealed class StartTests
{
    [Fact]
    public void TlsCertificateIsCreatedOnceThenReloadedWithTheSamePins()
    {
        var folder = Path.Combine(Path.GetTempPath(), "melvavel-tls-" + Guid.NewGuid());
        try
        {
            using var created = TlsCertificate.LoadOrCreate(folder, "192.168.1.20");
            using var reloaded = TlsCertificate.LoadOrCreate(folder, null);
            Assert.True(reloaded.HasPrivateKey);
            Assert.Equal(TlsCertificate.Fingerprint(created), TlsCertificate.Fingerprint(reloaded));
            Assert.Equal(TlsCertificate.SpkiPin(created), TlsCertificate.SpkiPin(reloaded));
            Assert.True(reloaded.MatchesHostname("192.168.1.20"));
        }
        finally { Directory.Delete(folder, true); }
    }
}
