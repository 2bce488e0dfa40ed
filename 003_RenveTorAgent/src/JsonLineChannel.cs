using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RenveTor.Agent;

/// <summary>
/// Canal JSON ligne à ligne vers un processus compagnon (Helper, PowerShellHost, bridge WebRTC,
/// plugin-host, tray) : un objet JSON par ligne. Une requête porte un <c>id</c> ; la ligne qui
/// répond avec le même id (<c>result</c> ou <c>error</c>, au premier niveau ou sous
/// <c>replyProperty</c>) termine l'appel. Toute autre ligne est remontée par <see cref="OnMessage"/>.
/// </summary>
internal sealed class JsonLineChannel : IDisposable
{
    private readonly Stream _input;
    private readonly Stream _output;
    private readonly string? _replyProperty;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new(StringComparer.Ordinal);
    private readonly Logger _log = Logger.Instance;
    private readonly string _name;
    private int _closed;

    public event Action<JsonElement>? OnMessage;
    public event Action? OnClosed;

    public bool IsOpen => Volatile.Read(ref _closed) == 0;

    /// <summary>
    /// La lecture ne démarre qu'à <see cref="Start"/>, une fois les événements branchés.
    /// </summary>
    public JsonLineChannel(string name, Stream input, Stream output, string? replyProperty = null)
    {
        _name = name;
        _input = input;
        _output = output;
        _replyProperty = replyProperty;
    }

    public void Start() => _ = Task.Run(ReadLoopAsync);

    /// <summary>
    /// Lance <paramref name="exePath"/> avec ses entrée/sortie standard redirigées ; la sortie
    /// d'erreur va au journal de l'agent.
    /// </summary>
    public static Process StartProcess(string exePath, params string[] args)
    {
        var psi = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var process = Process.Start(psi) ?? throw new InvalidOperationException($"Process.Start({exePath}) a renvoyé null.");
        var name = Path.GetFileNameWithoutExtension(exePath);
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) Logger.Instance.Info($"[{name}] {e.Data}"); };
        process.BeginErrorReadLine();
        return process;
    }

    public static JsonLineChannel ForProcess(string name, Process process, string? replyProperty = null)
        => new(name, process.StandardOutput.BaseStream, process.StandardInput.BaseStream, replyProperty);

    /// <summary>Écrit une ligne sans attendre de réponse.</summary>
    public async Task PostAsync(byte[] json)
    {
        if (!IsOpen) throw new InvalidOperationException($"{_name}: canal fermé");
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await _output.WriteAsync(json).ConfigureAwait(false);
            _output.WriteByte((byte)'\n');
            await _output.FlushAsync().ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Écrit la requête <paramref name="json"/> (qui porte <paramref name="id"/>) et attend sa
    /// réponse ; une réponse <c>error</c> lève <see cref="InvalidOperationException"/>.
    /// </summary>
    public async Task<JsonElement> CallAsync(string id, byte[] json, TimeSpan timeout, CancellationToken ct = default)
    {
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        try
        {
            await PostAsync(json).ConfigureAwait(false);
            return await tcs.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            using var reader = new StreamReader(_input, Encoding.UTF8);
            string? line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                JsonElement root;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    root = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    _log.Warn($"[{_name}] ligne non JSON ignorée : {line[..Math.Min(line.Length, 120)]}");
                    continue;
                }
                if (TryCompleteReply(root)) continue;
                try { OnMessage?.Invoke(root); }
                catch (Exception ex) { _log.Warn($"[{_name}] traitement message : {ex.Message}"); }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        Close();
    }

    private bool TryCompleteReply(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return false;
        var reply = root;
        if (_replyProperty != null)
        {
            if (!root.TryGetProperty(_replyProperty, out reply) || reply.ValueKind != JsonValueKind.Object) return false;
        }
        if (!reply.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String) return false;
        bool hasResult = reply.TryGetProperty("result", out var result);
        bool hasError = reply.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null;
        // Une ligne avec id mais sans result ni error est une requête du compagnon, pas une réponse.
        if (!hasResult && !hasError) return false;
        if (!_pending.TryRemove(idEl.GetString()!, out var tcs)) return false;
        if (hasError)
            tcs.TrySetException(new InvalidOperationException(error.ValueKind == JsonValueKind.String ? error.GetString() : error.GetRawText()));
        else
            tcs.TrySetResult(result);
        return true;
    }

    private void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        foreach (var kv in _pending)
            kv.Value.TrySetException(new IOException($"{_name}: canal fermé"));
        try { OnClosed?.Invoke(); }
        catch (Exception ex) { _log.Warn($"[{_name}] OnClosed : {ex.Message}"); }
    }

    public void Dispose()
    {
        try { _output.Dispose(); } catch { }
        try { _input.Dispose(); } catch { }
        Close();
        _writeLock.Dispose();
    }
}
