using System.Buffers.Binary;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RenveTor.Agent.Crypto;

namespace RenveTor.Tests;

/// <summary>RWS_FILE_DOWNLOAD_DIR and RWS_RELAY_CERT_SHA256 are process-wide settings: these run alone.</summary>
[CollectionDefinition(nameof(FileTransferAndTlsTests), DisableParallelization = true)]
[Collection(nameof(FileTransferAndTlsTests))]
public class FileTransferAndTlsTests
{
    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>FB frame: "FB", version 1, flags (bit 0 last), then big-endian id length, offset, length; id, bytes.</summary>
    private static byte[] FbFrame(string fileId, long offset, byte[] chunk, bool last)
    {
        var id = Encoding.UTF8.GetBytes(fileId);
        var frame = new byte[18 + id.Length + chunk.Length];
        frame[0] = (byte)'F'; frame[1] = (byte)'B'; frame[2] = 1; frame[3] = (byte)(last ? 1 : 0);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)id.Length);
        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(6), (ulong)offset);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(14), (uint)chunk.Length);
        id.CopyTo(frame, 18);
        chunk.CopyTo(frame, 18 + id.Length);
        return frame;
    }

    [Fact]
    public async Task An_upload_is_kept_in_the_download_folder_only_when_its_sha256_matches()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rws-dl-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("RWS_FILE_DOWNLOAD_DIR", dir);
        try
        {
            using var harness = new RouterHarness();
            await harness.JoinAsync();
            var bytes = RandomNumberGenerator.GetBytes(300_000);
            var sha = Sha256(bytes);
            foreach (var (name, doneSha) in new[] { ("good.bin", sha), ("bad.bin", new string('0', 64)) })
            {
                var id = Guid.NewGuid().ToString("N");
                await harness.HandleAsync($$"""{"type":"file:offer","fileId":"{{id}}","name":"{{name}}","size":{{bytes.Length}},"sha256":"{{sha}}"}""");
                Assert.Equal(0, harness.Expect("file:resume").GetProperty("ackedOffset").GetInt64());
                harness.Router.HandleBinary(FbFrame(id, 0, bytes[..200_000], last: false));
                harness.Router.HandleBinary(FbFrame(id, 200_000, bytes[200_000..], last: true));
                await harness.HandleAsync($$"""{"type":"file:done","fileId":"{{id}}","sha256":"{{doneSha}}"}""");
                var complete = harness.Expect("file:complete");
                Assert.Equal(doneSha == sha, complete.GetProperty("ok").GetBoolean());
                Assert.Equal(sha, complete.GetProperty("sha256").GetString());
            }
            var kept = Assert.Single(Directory.GetFiles(dir));
            Assert.Equal("good.bin", Path.GetFileName(kept));
            Assert.Equal(sha, Sha256(File.ReadAllBytes(kept)));
        }
        finally { Environment.SetEnvironmentVariable("RWS_FILE_DOWNLOAD_DIR", null); }
    }

    [Fact]
    public async Task An_upload_offered_again_resumes_at_its_acked_offset_and_leaves_the_file_free()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rws-dl-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("RWS_FILE_DOWNLOAD_DIR", dir);
        try
        {
            using var harness = new RouterHarness();
            await harness.JoinAsync();
            var bytes = RandomNumberGenerator.GetBytes(3000);
            var id = Guid.NewGuid().ToString("N");
            var offer = $$"""{"type":"file:offer","fileId":"{{id}}","name":"again.bin","size":{{bytes.Length}},"sha256":"{{Sha256(bytes)}}"}""";
            await harness.HandleAsync(offer);
            harness.Expect("file:resume");
            await Task.Delay(600); // past the ack interval: the first chunk is acked.
            harness.Router.HandleBinary(FbFrame(id, 0, bytes[..1000], last: false));
            Assert.Equal(1000, harness.Expect("file:ack").GetProperty("ackedOffset").GetInt64());
            // The connection drops and the viewer offers the same file again while the receive is still open.
            await harness.HandleAsync(offer);
            Assert.Equal(1000, harness.Expect("file:resume").GetProperty("ackedOffset").GetInt64());
            harness.Router.HandleBinary(FbFrame(id, 1000, bytes[1000..], last: true));
            await harness.HandleAsync($$"""{"type":"file:done","fileId":"{{id}}","sha256":"{{Sha256(bytes)}}"}""");
            Assert.True(harness.Expect("file:complete").GetProperty("ok").GetBoolean());
            using var kept = File.Open(Path.Combine(dir, "again.bin"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            Assert.Equal(bytes.Length, kept.Length);
        }
        finally { Environment.SetEnvironmentVariable("RWS_FILE_DOWNLOAD_DIR", null); }
    }

    [Fact]
    public async Task A_requested_file_comes_as_FB_frames_that_hash_to_the_sha256_of_file_done()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(600_000));
        using var harness = new RouterHarness();
        await harness.JoinAsync();
        var id = Guid.NewGuid().ToString("N");
        await harness.HandleAsync($$"""{"type":"file:request","fileId":"{{id}}","path":"{{path}}"}""");
        Assert.Equal(600_000, harness.Expect("file:offer").GetProperty("size").GetInt64());
        await harness.HandleAsync($$"""{"type":"file:resume","fileId":"{{id}}","ackedOffset":0}""");
        var doneSha = harness.Expect("file:done").GetProperty("sha256").GetString();

        var received = new MemoryStream();
        while (harness.SentBinary.TryTake(out var frame))
        {
            var idLen = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(4));
            Assert.Equal(received.Length, (long)BinaryPrimitives.ReadUInt64BigEndian(frame.AsSpan(6)));
            received.Write(frame, 18 + idLen, (int)BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(14)));
        }
        Assert.Equal(Sha256(File.ReadAllBytes(path)), doneSha);
        Assert.Equal(doneSha, Sha256(received.ToArray()));
        File.Delete(path);
    }

    [Fact]
    public async Task A_file_requested_again_while_its_first_send_waits_is_sent_by_the_new_send()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(100_000));
        using var harness = new RouterHarness();
        await harness.JoinAsync();
        var id = Guid.NewGuid().ToString("N");
        var request = $$"""{"type":"file:request","fileId":"{{id}}","path":"{{path}}"}""";
        await harness.HandleAsync(request);
        harness.Expect("file:offer");
        // The second request cancels the first send, which ends while the new one runs.
        await harness.HandleAsync(request);
        harness.Expect("file:offer");
        await harness.HandleAsync($$"""{"type":"file:resume","fileId":"{{id}}","ackedOffset":0}""");
        Assert.Equal(Sha256(File.ReadAllBytes(path)), harness.Expect("file:done").GetProperty("sha256").GetString());
        File.Delete(path);
    }

    [Fact]
    public async Task A_relay_certificate_off_the_pins_is_detected_and_reported_only_after_the_join()
    {
        static X509Certificate2 SelfSigned(string subject)
        {
            using var key = ECDsa.Create();
            return new CertificateRequest(subject, key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        }
        using var relayCert = SelfSigned("CN=relay");
        using var proxyCert = SelfSigned("CN=inspecting proxy");
        var proxyFingerprint = Sha256(proxyCert.RawData); // Inspect disposes the certificate it is given.
        // The pins are read once per process, on the first Inspect: no other test calls it.
        Environment.SetEnvironmentVariable("RWS_RELAY_CERT_SHA256", Convert.ToHexString(SHA256.HashData(relayCert.RawData)));
        try
        {
            Assert.False(TlsInspectionDetector.Inspect(relayCert, null, SslPolicyErrors.None).Detected);
            var result = TlsInspectionDetector.Inspect(proxyCert, null, SslPolicyErrors.None);
            Assert.True(result.Detected);
            Assert.Equal("pin_mismatch", result.Reason);

            using var harness = new RouterHarness();
            harness.Router.NotifyTlsInspection(result);
            Assert.DoesNotContain(harness.Sent.ToArray(), m => m.TryGetProperty("type", out var t) && t.GetString() == "e2e:inspection-detected");
            await harness.JoinAsync();
            var alert = harness.Expect("e2e:inspection-detected");
            Assert.Equal(proxyFingerprint, alert.GetProperty("fingerprint").GetString());
            Assert.Equal("pin_mismatch", alert.GetProperty("reason").GetString());
        }
        finally { Environment.SetEnvironmentVariable("RWS_RELAY_CERT_SHA256", null); }
    }
}
