/*
 * Turns a value into a JSON string, signs that string's UTF-8 bytes with ECDSA over SHA-256, and
 * carries the string and a base64 signature together. Verification imports a PEM public key and
 * checks the same bytes. It deserializes only when that check passes. Both directions share one
 * options instance, and a helper gives lowercase hex SHA-256 digests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ClanPatch.Shared;

/// <summary>
/// ECDSA-P256 envelope signing. The signing side holds the private key; the
/// verifying side only needs the public key. Canonical bytes = UTF-8 of the
/// payload JSON string in the envelope — both sides sign/verify the exact
/// string that travels, so there is no re-serialization ambiguity.
///
/// An envelope is { "Payload": "<json string>", "Signature": "<base64>" }.
/// Sender: Seal -> send JSON; Receiver: Open (returns null unless the
/// signature verifies against the public key supplied by the caller).
/// </summary>
public static class Signing
{
    /// <summary>
    /// Seal writes and Open reads with these same web defaults (camelCase names, case-insensitive
    /// matching), so property names line up on both sides.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Sign a value with our private key (server side).</summary>
    public static SignedEnvelope Seal<T>(ECDsa privateKey, T value)
    {
        string payload = JsonSerializer.Serialize(value, Json);
        // The signature covers exactly these bytes, so any change to the payload text, even
        // whitespace, fails verification in Open.
        byte[] signature = privateKey.SignData(
            Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
        return new SignedEnvelope(payload, Convert.ToBase64String(signature));
    }

    /// <summary>
    /// Verify an envelope against a public key (launcher side). Returns the
    /// deserialized payload only on a valid signature; otherwise null. Never
    /// throws on hostile input.
    /// </summary>
    public static T? Open<T>(string publicKeyPem, SignedEnvelope envelope)
        where T : class
    {
        if (envelope == null || string.IsNullOrEmpty(envelope.Payload)
            || string.IsNullOrEmpty(envelope.Signature))
            return null;
        try
        {
            using var ecdsa = ECDsa.Create();
            // A malformed or non-EC PEM throws here, and the catch below turns that into null.
            ecdsa.ImportFromPem(publicKeyPem);
            bool valid = ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(envelope.Payload),
                Convert.FromBase64String(envelope.Signature),
                HashAlgorithmName.SHA256);
            // Unverified JSON is never parsed; a verified payload of the literal null also yields
            // null.
            return valid ? JsonSerializer.Deserialize<T>(envelope.Payload, Json) : null;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException
                                   or JsonException or ArgumentException)
        {
            // Bad base64, a bad key or bad JSON all give the same null as a failed signature, so
            // callers cannot tell which check failed.
            return null;
        }
    }

    /// <summary>Lowercase-hex SHA-256 of arbitrary bytes.</summary>
    public static string Sha256Hex(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha256Hex(string text)
        => Sha256Hex(Encoding.UTF8.GetBytes(text));
}
