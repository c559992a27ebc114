/*
 * Turns a password or PIN into a salted Argon2id string and checks a secret against such a string.
 * Hash writes the cost settings and the salt into the result, and Verify reads them back from it,
 * so strings made with other settings still verify.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace Melvavel.LocalApi.Auth;

/// <summary>
/// Hash des mots de passe et PIN : Argon2id salé, au format autodescriptif
/// <c>$argon2id$v=19$m=…,t=…,p=…$sel$hash</c> (base64), pour que les paramètres puissent évoluer.
/// </summary>
public static class SecretHasher
{
    const int MemoryKb = 19456, Iterations = 2, Parallelism = 1, SaltBytes = 16, HashBytes = 32;

    public static string Hash(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(secret, salt, MemoryKb, Iterations, Parallelism, HashBytes);
        return $"$argon2id$v=19$m={MemoryKb},t={Iterations},p={Parallelism}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>A null or unreadable hash still costs one derivation, then gives false.</summary>
    public static bool Verify(string secret, string? storedHash)
    {
        // For a string from Hash, splitting on '$' gives six parts: an empty one, "argon2id",
        // "v=19", "m=19456,t=2,p=1", the salt and the hash. Within parts[3], each value is read by
        // its position in m, t, p order.
        var parts = storedHash?.Split('$') ?? [];
        try
        {
            if (parts.Length == 6 && parts[1] == "argon2id")
            {
                var p = parts[3].Split(',').Select(kv => int.Parse(kv[2..])).ToArray();
                var expected = Convert.FromBase64String(parts[5]);
                var actual = Derive(secret, Convert.FromBase64String(parts[4]), p[0], p[1], p[2], expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
        }
        catch (FormatException) { }
        catch (IndexOutOfRangeException) { }
        // This keeps a rejected or unreadable string from returning faster than a real check.
        Derive(secret, new byte[SaltBytes], MemoryKb, Iterations, Parallelism, HashBytes);
        return false;
    }

    static byte[] Derive(string secret, byte[] salt, int memoryKb, int iterations, int parallelism, int length)
    {
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(secret))
        {
            Salt = salt, MemorySize = memoryKb, Iterations = iterations, DegreeOfParallelism = parallelism
        };
        return argon.GetBytes(length);
    }
}
