using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelroVik.Licensing;

/// <summary>The content of a signed sponsoring licence.</summary>
public sealed record SponsoringLicense(string Tier, string? SponsorName, DateTimeOffset? SponsorSince, DateTimeOffset? ValidUntil);

/// <summary>
/// Verifies a sponsoring licence: <c>base64url(payload JSON) "." base64url(ECDSA P-256/SHA-256 signature)</c>,
/// signed by the project's licence key and checked against its public key.
/// </summary>
public static class SponsoringLicenseVerifier
{
    /// <summary>
    /// The project's public verification key (SubjectPublicKeyInfo, DER). It is not part of this source tree,
    /// so no licence can be verified and every licence is refused.
    /// </summary>
    private static readonly byte[] PublicKey = [];

    public static SponsoringLicense? Verify(string? text)
    {
        // While the key is empty, every licence returns null.
        if (PublicKey.Length == 0 || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The text must contain exactly one dot, splitting the payload from the signature.
        var parts = text.Trim().Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            var payload = Base64Url.DecodeFromChars(parts[0]);
            var signature = Base64Url.DecodeFromChars(parts[1]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(PublicKey, out _);
            // The signature is checked over the decoded payload bytes before any JSON is parsed.
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                return null;
            }

            // Web options read camelCase names without regard to case. A licence with a missing or
            // empty Tier counts as invalid.
            return JsonSerializer.Deserialize<SponsoringLicense>(payload, JsonSerializerOptions.Web) is { Tier.Length: > 0 } license ? license : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }
}
