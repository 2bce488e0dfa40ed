using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RenveTor.Shared;

namespace RenveTor.Agent.Crypto;

/// <summary>
/// Result of the inspection: cert presented by the relay or by an interception proxy.
/// Detection heuristics combine several signals — no definitive "MITM" assertion:
/// a visible alert is preferred over silence.
/// </summary>
public sealed record TlsInspectionResult(
    bool Detected,
    string Fingerprint,
    string Issuer,
    string Subject,
    string? Reason);

/// <summary>
/// Detection by pinning (strongest) or by chain observation (heuristic).
///
/// Corporate TLS-inspection products install their roots in the OS trust store so
/// that managed endpoints accept them (data loss prevention, malware scanning).
///
/// Therefore the agent CANNOT detect a MITM purely by "this cert is trusted".
/// It detects two complementary signals:
///
/// 1) Pinning: RWS_RELAY_CERT_SHA256=AA:BB:..,CC:DD:.. (SHA-256 fingerprints of the
///    allowed certificates). As soon as the relay cert ≠ pins,
///    inspection is signaled.
///
/// 2) Observation: if no pin is set, detection relies on a self-signed root in the chain
///    whose subject matches none of the known public CA names.
///    This is a weaker criterion than a pin (it brings false positives on relays
///    using a private CA); it is only a weak signal.
/// </summary>
public static class TlsInspectionDetector
{
    /// <summary>
    /// Pins and hints are read once, at type initialization. Changing the settings takes effect
    /// only after a process restart.
    /// </summary>
    private static readonly string[] PinnedFingerprints = ReadPins();
    private static readonly string[] PublicCaHints = ReadPublicCaHints();

    /// <summary>Detection is on unless the setting is "0".</summary>
    public static bool Enabled =>
        !string.Equals(
            WindowsRuntimeSettings.GetString("Agent", "RWS_TLS_INSPECTION_DETECT", "TlsInspectionDetect"),
            "0",
            StringComparison.Ordinal);

    public static TlsInspectionResult Inspect(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // TLS policy errors are deliberately ignored here. The verdict rests only on pins or on
        // the shape of the chain.
        _ = sslPolicyErrors;
        if (certificate is null) return new(false, "", "", "", "no_certificate");

        using var leaf = certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));

        // Lowercase hex with no separators, always 64 characters. This matches the form ReadPins
        // normalizes configured pins into.
        var fingerprint = Convert.ToHexString(SHA256.HashData(leaf.RawData)).ToLowerInvariant();
        var issuer = leaf.Issuer;
        var subject = leaf.Subject;

        // Once any valid pin is configured, the chain heuristic is skipped entirely, and a match
        // always reports no inspection.
        if (PinnedFingerprints.Length > 0)
        {
            if (!PinnedFingerprints.Contains(fingerprint))
                return new(true, fingerprint, issuer, subject, "pin_mismatch");
            return new(false, fingerprint, issuer, subject, "pin_ok");
        }

        var root = ResolveRoot(chain, leaf);
        if (root is not null)
        {
            // Equal subject and issuer are taken as self-signed. No signature is checked, and the
            // comparison ignores case.
            var rootIsSelfSigned = string.Equals(root.Subject, root.Issuer, StringComparison.OrdinalIgnoreCase);
            var rootLower = (root.Subject ?? "").ToLowerInvariant();
            // Hints are plain substrings of the lowercased subject. Any root whose name merely
            // contains a hint, such as "amazon", counts as public.
            var looksPublic = PublicCaHints.Any(h => rootLower.Contains(h));
            if (rootIsSelfSigned && !looksPublic)
                return new(true, fingerprint, issuer, subject, $"non_public_root:{Truncate(root.Subject, 120)}");
        }

        return new(false, fingerprint, issuer, subject, "chain_public");
    }

    /// <summary>Returns the last chain element; without a chain, the leaf if it is self-signed, else null.</summary>
    private static X509Certificate2? ResolveRoot(X509Chain? chain, X509Certificate2 leaf)
    {
        var elements = chain?.ChainElements;
        // When a chain was built, its last element is the topmost certificate reached, which is
        // treated as the root.
        if (elements is { Count: > 0 }) return elements[^1].Certificate;
        // With no chain, only a leaf whose subject equals its issuer can serve as its own root.
        // Otherwise there is nothing to judge, and the result falls through to "chain_public".
        if (!string.Equals(leaf.Subject, leaf.Issuer, StringComparison.OrdinalIgnoreCase)) return null;
        return leaf; // a self-signed leaf is its own root
    }

    private static string Truncate(string? s, int max) => s is null ? "" : s.Length <= max ? s : s[..max];

    private static string[] ReadPins()
    {
        var raw = WindowsRuntimeSettings.GetString("Agent", "RWS_RELAY_CERT_SHA256", "RelayCertSha256");
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.Replace(":", "").Replace(" ", "").ToLowerInvariant())
            .Where(s => s.Length == 64)
            .ToArray();
    }

    private static string[] ReadPublicCaHints()
    {
        var raw = WindowsRuntimeSettings.GetString("Agent", "RWS_PUBLIC_CA_HINTS", "PublicCaHints");
        if (string.IsNullOrWhiteSpace(raw))
            return new[] {
                "digicert", "sectigo", "comodo", "globalsign", "go daddy", "godaddy",
                "let's encrypt", "lets encrypt", "isrg", "amazon", "google trust", "baltimore",
                "entrust", "verisign", "thawte", "geotrust", "rapidssl", "usertrust", "certum",
                "buypass", "actalis", "ssl.com", "microsoft", "starfield", "quovadis",
                "identrust", "cybertrust",
            };
        // Configured hints extend the built-in list and never replace it. They are lowercased to
        // match the lowercased root subject.
        var extra = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant());
        return new[] {
            "digicert", "sectigo", "comodo", "globalsign", "go daddy", "godaddy",
            "let's encrypt", "lets encrypt", "isrg", "amazon", "google trust", "baltimore",
            "entrust", "verisign", "thawte", "geotrust", "rapidssl", "usertrust", "certum",
            "buypass", "actalis", "ssl.com", "microsoft", "starfield", "quovadis",
            "identrust", "cybertrust",
        }.Concat(extra).ToArray();
    }
}
