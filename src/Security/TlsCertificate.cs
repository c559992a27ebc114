using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Melvavel.LocalApi.Security;

/// <summary>
/// Certificat auto-signé du serveur LAN, créé une fois dans le dossier de sécurité puis rechargé :
/// les postes épinglent son empreinte et sa clé publique (SPKI), aucune autorité n'est requise.
/// </summary>
public static class TlsCertificate
{
    const string FileName = "tls.pfx";

    public static X509Certificate2 LoadOrCreate(string directory, string? publicHost)
    {
        var path = Path.Combine(directory, FileName);
        if (File.Exists(path))
            return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Melvavel Local", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        var host = publicHost?.Trim();
        if (!string.IsNullOrEmpty(host))
        {
            if (IPAddress.TryParse(host, out var ip)) names.AddIpAddress(ip);
            else names.AddDnsName(host);
        }
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = created.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(path, pfx);
        // Reloaded from the PKCS#12 bytes so the private key is usable by Kestrel on every OS.
        return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>SHA-256 du certificat, en hexadécimal séparé par « : » (affiché à l'opérateur).</summary>
    public static string Fingerprint(X509Certificate2 certificate) =>
        string.Join(':', SHA256.HashData(certificate.RawData).Select(b => b.ToString("X2")));

    /// <summary>SHA-256 de la clé publique (SubjectPublicKeyInfo), en base64, pour l'épinglage.</summary>
    public static string SpkiPin(X509Certificate2 certificate) =>
        Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
}
