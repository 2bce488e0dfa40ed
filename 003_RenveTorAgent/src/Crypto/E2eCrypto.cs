using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RenveTor.Agent.Crypto;

/// <summary>Session E2E encryption for existing channels. Key distinct from relay TLS.</summary>
public sealed class E2eCrypto : IDisposable
{
    public const string Suite = "ECDH-P256+HKDF-SHA256+A256GCM";
    private const int AesKeyBytes = 32;   // AES-256
    private const int NonceBytes = 12;    // GCM standard
    private const int TagBytes = 16;      // GCM tag
    private const int SaltBytes = 32;
    /// <summary>
    /// Equals NonceBytes + TagBytes (12 + 16). An encrypted frame is always plaintext length + 28,
    /// so a 100-byte plaintext gives a 128-byte frame.
    /// </summary>
    public const int FrameOverheadBytes = 28;

    private AesGcm? _aead;
    private ECDiffieHellman? _ephemeral;
    private long _sendCounter;
    private byte[]? _salt;
    private bool _disposed;

    public bool IsEstablished => _aead is not null;

    /// <summary>Starts a handshake with a fresh ephemeral key: returns its public key as SPKI base64.</summary>
    public string BeginHandshake()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _ephemeral?.Dispose();
        _ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(_ephemeral.PublicKey.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Fresh salt 32 bytes → base64.</summary>
    public string GenerateSalt()
    {
        _salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return Convert.ToBase64String(_salt);
    }

    /// <summary>Completes with the web peer public key (SPKI base64) + shared salt. Returns false if invalid.</summary>
    public bool CompleteHandshake(string peerPublicSpkiBase64, string? saltBase64 = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_ephemeral is null) return false;
        if (string.IsNullOrWhiteSpace(peerPublicSpkiBase64)) return false;
        try
        {
            if (!string.IsNullOrWhiteSpace(saltBase64)) _salt = Convert.FromBase64String(saltBase64);
            _salt ??= new byte[SaltBytes];
            var peerSpki = Convert.FromBase64String(peerPublicSpkiBase64);
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(peerSpki, out _);
            // The raw ECDH secret is never used as a key directly. It only feeds HKDF together
            // with the salt and the fixed info label.
            var rawSecret = _ephemeral.DeriveRawSecretAgreement(peer.PublicKey);
            try
            {
                var key = HKDF.DeriveKey(
                    HashAlgorithmName.SHA256,
                    rawSecret,
                    AesKeyBytes,
                    _salt,
                    System.Text.Encoding.ASCII.GetBytes("RenveTor-E2E-v1/video"));
                // A completed handshake replaces any earlier session key, and the old AesGcm
                // instance is disposed first. The swap and the counter reset happen under the send
                // lock, so no sender pairs the new key with the old counter.
                lock (_sendLock)
                {
                    _aead?.Dispose();
                    _aead = new AesGcm(key, TagBytes);
                    _sendCounter = 0;
                }
                // The derived key buffer is wiped once the cipher has been built from it.
                CryptographicOperations.ZeroMemory(key);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(rawSecret);
            }
            // The ephemeral key is single use. A second CompleteHandshake returns false until
            // BeginHandshake creates a new one.
            _ephemeral.Dispose();
            _ephemeral = null;
            // The counter was reset to 0 with the new key, so the first frame under it carries
            // counter 1, because the send path pre-increments.
            return true;
        }
        catch (Exception)
        {
            // Bad base64, an invalid SPKI or a failed agreement all report false instead of
            // throwing. A failure before the cipher is swapped leaves the previous session key in
            // place.
            return false;
        }
    }

    private readonly object _sendLock = new();

    /// <summary>Encrypts one frame: 12-byte nonce (counter in the first 8 bytes, little-endian) + ct + tag.</summary>
    public byte[]? EncryptFrame(ReadOnlySpan<byte> plaintext)
    {
        AesGcm? aead;
        long counter;
        lock (_sendLock)
        {
            // The key is read and the counter incremented under the lock so that concurrent
            // senders never share a counter value, and therefore never share a nonce under one key.
            aead = _aead;
            if (aead is null) return null;
            counter = ++_sendCounter;
        }
        Span<byte> nonce = stackalloc byte[NonceBytes];
        WriteNonce(nonce, counter);
        var ct = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        aead.Encrypt(nonce, plaintext, ct, tag);
        var packet = new byte[NonceBytes + ct.Length + TagBytes];
        nonce.CopyTo(packet.AsSpan(0, NonceBytes));
        ct.CopyTo(packet.AsSpan(NonceBytes, ct.Length));
        tag.CopyTo(packet.AsSpan(NonceBytes + ct.Length, TagBytes));
        return packet;
    }

    /// <summary>Encrypts one frame into the destination; returns the bytes written, or -1 when no session key exists.</summary>
    public int EncryptFrameInto(ReadOnlySpan<byte> plaintext, Span<byte> destination)
    {
        if (_aead is null) return -1;
        // Example: 100 plaintext bytes need 12 + 100 + 16 = 128 destination bytes. The layout is
        // identical to EncryptFrame.
        var total = NonceBytes + plaintext.Length + TagBytes;
        if (destination.Length < total)
            throw new ArgumentException("destination trop courte", nameof(destination));
        var nonce = destination.Slice(0, NonceBytes);
        var ct = destination.Slice(NonceBytes, plaintext.Length);
        var tag = destination.Slice(NonceBytes + plaintext.Length, TagBytes);
        AesGcm? aead;
        long counter;
        lock (_sendLock)
        {
            aead = _aead;
            if (aead is null) return -1;
            counter = ++_sendCounter;
        }
        WriteNonce(nonce, counter);
        aead.Encrypt(nonce, plaintext, ct, tag);
        return total;
    }

    /// <summary>Decrypts one frame (nonce + ct + tag); returns null when no key exists, the frame is too short or authentication fails.</summary>
    public byte[]? DecryptFrame(ReadOnlySpan<byte> packet)
    {
        var aead = _aead;
        if (aead is null) return null;
        // The shortest valid frame is 28 bytes, which carries an empty plaintext. Anything shorter
        // cannot hold a nonce and a tag.
        if (packet.Length < FrameOverheadBytes) return null;
        var nonce = packet.Slice(0, NonceBytes);
        var ctLength = packet.Length - NonceBytes - TagBytes;
        var ct = packet.Slice(NonceBytes, ctLength);
        var tag = packet.Slice(NonceBytes + ctLength, TagBytes);
        var plaintext = new byte[ctLength];
        try
        {
            // Authentication failure surfaces as CryptographicException and becomes null, so
            // callers cannot tell a forged frame from a missing key.
            aead.Decrypt(nonce, ct, tag, plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static void WriteNonce(Span<byte> nonce, long counter)
    {
        // Bytes 8 to 11 stay zero. Counter 1 yields 01 00 00 00 00 00 00 00 00 00 00 00.
        nonce.Clear();
        BinaryPrimitives.WriteInt64LittleEndian(nonce, counter);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _aead?.Dispose();
        _aead = null;
        _ephemeral?.Dispose();
        _ephemeral = null;
        if (_salt is not null) CryptographicOperations.ZeroMemory(_salt);
    }
}
