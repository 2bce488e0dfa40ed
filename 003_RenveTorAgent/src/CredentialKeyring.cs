using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

/// <summary>
/// Agent-side RSA + AES-GCM hybrid credential decryption.
///
/// On startup the agent generates a 3072-bit RSA keypair and a self-signed
/// X.509 certificate in memory. The certificate + raw SPKI are published
/// so a peer can seal each credential with the matching public key.
/// The private key never leaves the process.
///
/// Decryption per the v1 envelope:
///   1. RSA-OAEP-SHA256 unwrap → 32 byte AES key
///   2. AES-256-GCM decrypt with 12 byte IV, 16 byte tag
///   3. UTF-8 decode → passphrase / password string
/// </summary>
internal sealed class CredentialKeyring : IDisposable
{
    /// <summary>
    /// Compared ordinally in DecryptPassword and also published by BuildPublicMessage, so a sender
    /// must echo this exact value back in "alg".
    /// </summary>
    public const string Algorithm = "RSA-OAEP-256+A256GCM";

    private const int RsaKeySizeBits = 3072;
    private const int AesKeySizeBytes = 32;
    private const int AesGcmIvSizeBytes = 12;
    private const int AesGcmTagSizeBytes = 16;
    /// <summary>
    /// Caps every base64 field, including the wrapped key, before decoding: 8192 characters decode
    /// to at most 6144 bytes, which bounds allocation before any RSA or GCM work.
    /// </summary>
    private const int MaxBase64FieldChars = 8192;

    private readonly RSA _rsa;
    private readonly X509Certificate2 _certificate;
    private readonly string _spkiBase64;
    private readonly string _certBase64;
    /// <summary>
    /// Both timestamps are fixed at construction, so every public message from one instance repeats
    /// the same values.
    /// </summary>
    private readonly string _issuedAt;
    private readonly string _expiresAt;

    public CredentialKeyring()
    {
        _rsa = RSA.Create(RsaKeySizeBits);
        var spki = _rsa.ExportSubjectPublicKeyInfo();
        // The key id is the lowercase hex SHA-256 of the DER SPKI: "sha256:" plus 64 hex
        // characters gives 71 characters, which fits the 96-character limit DecryptPassword
        // applies to "kid".
        KeyId = "sha256:" + Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
        _spkiBase64 = Convert.ToBase64String(spki);

        var now = DateTimeOffset.UtcNow;
        // Backdating by one minute keeps the certificate from looking not-yet-valid to a peer
        // whose clock runs slightly behind.
        var notBefore = now.AddMinutes(-1);
        var notAfter = now.AddDays(365);

        var request = new CertificateRequest(
            "CN=RenveTor Agent Credential Key",
            _rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        // The critical key-usage extension restricts the certificate to encipherment, matching its
        // only role of wrapping AES keys.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment,
            critical: true));
        _certificate = request.CreateSelfSigned(notBefore, notAfter);
        _certBase64 = Convert.ToBase64String(_certificate.Export(X509ContentType.Cert));
        _issuedAt = now.ToString("O");
        _expiresAt = notAfter.ToString("O");
    }

    public string KeyId { get; }

    public JsonObject BuildPublicMessage(string? requestId = null)
    {
        var message = new JsonObject
        {
            ["type"] = "agent:credential_key",
            ["v"] = 1,
            ["alg"] = Algorithm,
            ["kid"] = KeyId,
            ["spki"] = _spkiBase64,
            ["cert"] = _certBase64,
            ["issuedAt"] = _issuedAt,
            ["expiresAt"] = _expiresAt,
            ["encoding"] = "base64"
        };
        // requestId is added only when it is non-blank, so it can tie this reply to a specific
        // request.
        if (!string.IsNullOrWhiteSpace(requestId)) message["requestId"] = requestId;
        return message;
    }

    public string DecryptPassword(JsonElement credential)
    {
        if (credential.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("credential_invalid");
        }

        // Algorithm and key id are checked before any base64 decoding or RSA work, so an envelope
        // meant for another key is rejected cheaply.
        var alg = RequiredString(credential, "alg", 64);
        var kid = RequiredString(credential, "kid", 96);
        if (!string.Equals(alg, Algorithm, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("credential_alg_unsupported");
        }
        if (!string.Equals(kid, KeyId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("credential_key_mismatch");
        }

        byte[]? aesKey = null;
        byte[]? iv = null;
        byte[]? wrapped = null;
        byte[]? ciphertext = null;
        byte[]? body = null;
        byte[]? tag = null;
        byte[]? plaintext = null;
        try
        {
            wrapped = FromBase64Field(credential, "encryptedKey");
            iv = FromBase64Field(credential, "iv");
            ciphertext = FromBase64Field(credential, "ciphertext");
            if (iv.Length != AesGcmIvSizeBytes)
            {
                throw new InvalidOperationException("credential_iv_invalid");
            }
            // The 16-byte tag is appended to the ciphertext, so exactly 16 bytes would leave an
            // empty body; this check therefore rejects empty passwords too.
            if (ciphertext.Length <= AesGcmTagSizeBytes)
            {
                throw new InvalidOperationException("credential_ciphertext_invalid");
            }
            // A wrong key or bad padding makes RSA throw a CryptographicException, which is not
            // mapped to an InvalidOperationException, so callers see both exception types.
            aesKey = _rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
            if (aesKey.Length != AesKeySizeBytes)
            {
                throw new InvalidOperationException("credential_key_invalid");
            }

            // Example: a 40-byte ciphertext gives a 24-byte body (bytes 0..23) and a tag taken
            // from bytes 24..39.
            var bodyLen = ciphertext.Length - AesGcmTagSizeBytes;
            body = new byte[bodyLen];
            tag = new byte[AesGcmTagSizeBytes];
            Buffer.BlockCopy(ciphertext, 0, body, 0, bodyLen);
            Buffer.BlockCopy(ciphertext, bodyLen, tag, 0, AesGcmTagSizeBytes);
            plaintext = new byte[bodyLen];
            using var aesGcm = new AesGcm(aesKey, AesGcmTagSizeBytes);
            // No associated data is passed, so only key, IV, body and tag are authenticated; a tag
            // mismatch throws here and the finally block still clears every buffer.
            aesGcm.Decrypt(iv, body, tag, plaintext);
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            // Runs on both success and failure; buffers that were never assigned are still null,
            // and Zero skips them.
            Zero(wrapped);
            Zero(aesKey);
            Zero(iv);
            Zero(ciphertext);
            Zero(body);
            Zero(tag);
            Zero(plaintext);
        }
    }

    private static string RequiredString(JsonElement root, string name, int maxLen)
    {
        if (!root.TryGetProperty(name, out var node) || node.ValueKind != JsonValueKind.String)
        {
            // The error code embeds the field name, for example "credential_iv_missing", so
            // callers can tell which field failed.
            throw new InvalidOperationException($"credential_{name}_missing");
        }
        var s = node.GetString() ?? string.Empty;
        if (s.Length == 0 || s.Length > maxLen)
        {
            throw new InvalidOperationException($"credential_{name}_invalid");
        }
        return s;
    }

    private static byte[] FromBase64Field(JsonElement root, string name)
    {
        var b64 = RequiredString(root, name, MaxBase64FieldChars);
        try
        {
            return Convert.FromBase64String(b64);
        }
        catch (FormatException ex)
        {
            // The base64 error also names the field and keeps the original FormatException as the
            // inner exception.
            throw new InvalidOperationException($"credential_{name}_base64_invalid", ex);
        }
    }

    private static void Zero(byte[]? bytes)
    {
        if (bytes is not null)
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Disposes the certificate and the RSA key that holds the private key; the instance must not
    /// be used for decryption after this.
    /// </summary>
    public void Dispose()
    {
        _certificate.Dispose();
        _rsa.Dispose();
    }
}
