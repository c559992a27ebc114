using System.Security.Cryptography;

namespace Melvavel.LocalApi.Security;

/// <summary>
/// Codes à usage unique basés sur le temps (RFC 6238 : HMAC-SHA1, pas de 30 s, 6 chiffres), secret en
/// base32 pour les applications d'authentification. Un pas de décalage est toléré de chaque côté.
/// </summary>
public static class Totp
{
    const int StepSeconds = 30, Digits = 6;
    const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret() =>
        string.Concat(RandomNumberGenerator.GetBytes(20).Chunk(5).SelectMany(chunk =>
        {
            var bits = chunk.Aggregate(0L, (acc, b) => acc << 8 | b);
            return Enumerable.Range(0, 8).Select(i => Base32[(int)(bits >> (35 - 5 * i) & 31)]);
        }));

    public static string OtpAuthUri(string issuer, string account, string secret) =>
        $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}" +
        $"?secret={secret}&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";

    /// <summary>
    /// True when <paramref name="code"/> matches a step within one of now; <paramref name="step"/> is
    /// that step. A step at or before <paramref name="lastUsedStep"/> is refused (a code is used once).
    /// </summary>
    public static bool Verify(string secret, string code, DateTimeOffset now, long? lastUsedStep, out long step)
    {
        step = 0;
        code = (code ?? "").Replace(" ", "");
        if (code.Length != Digits || !code.All(char.IsAsciiDigit)) return false;
        var key = Decode(secret);
        var current = now.ToUnixTimeSeconds() / StepSeconds;
        for (var candidate = current - 1; candidate <= current + 1; candidate++)
        {
            if (candidate <= (lastUsedStep ?? long.MinValue)) continue;
            if (CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(Code(key, candidate)), System.Text.Encoding.ASCII.GetBytes(code)))
            {
                step = candidate;
                return true;
            }
        }
        return false;
    }

    static string Code(byte[] key, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0f;
        var binary = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6");
    }

    static byte[] Decode(string secret)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in secret.TrimEnd('=').ToUpperInvariant())
        {
            buffer = buffer << 5 | Base32.IndexOf(c);
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return bytes.ToArray();
    }
}
