using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

/// <summary>Gère les abonnements live-data : démarre une Task par topic
/// qui ré-invoque le plugin toutes les intervalMs ms.</summary>
internal sealed class SubscriptionManager
{
    private readonly Func<string, JsonElement, Task<(bool ok, object? result, string? error)>> _invokePlugin;
    private readonly Func<bool> _isVideoStreaming;
    private readonly int _minimumIntervalMs;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _subs = new();
    private readonly Func<object, Task> _sendToOperator;
    private static readonly HashSet<string> HighCostLiveTopics = new(StringComparer.OrdinalIgnoreCase)
    {
        "process",
        "processes",
        "services",
        "service",
        "system",
        "system_health",
        "cpu",
        "memory",
        "disk",
        "disk_io",
        "network"
    };

    private static readonly Logger _log = Logger.Instance;

    public SubscriptionManager(
        Func<string, JsonElement, Task<(bool ok, object? result, string? error)>> invokePlugin,
        Func<object, Task> sendToOperator,
        Func<bool>? isVideoStreaming = null,
        int minimumIntervalMs = 0)
    {
        _invokePlugin = invokePlugin;
        _isVideoStreaming = isVideoStreaming ?? (() => false);
        // The floor is kept within 0..60000 ms; zero means no throttling.
        _minimumIntervalMs = Math.Clamp(minimumIntervalMs, 0, 60000);
        _sendToOperator = sendToOperator;
    }

    public void HandleSubscribe(string topic, JsonElement paramsEl, int intervalMs)
    {
        // Resubscribing to a topic cancels the running loop so at most one poller per topic stays
        // in the map.
        if (_subs.TryRemove(topic, out var old)) old.Cancel();
        var cts = new CancellationTokenSource();
        // The old source is cancelled but not disposed; its loop leaves at its next delay.
        _subs[topic] = cts;

        _ = Task.Run(async () =>
        {
            var toolName = TopicToTool(topic);
            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    // Plugin failures and exceptions are dropped, and polling goes on at the next
                    // interval.
                    var (ok, result, _) = await _invokePlugin(toolName, paramsEl);
                    if (ok && result != null)
                        await _sendToOperator(WsMessages.PanelData(topic, result));
                }
                catch { }
                // The interval is recomputed each pass, so throttling follows video streaming as
                // it starts and stops.
                try { await Task.Delay(GetEffectiveInterval(topic, intervalMs), cts.Token); }
                catch (OperationCanceledException) { return; }
            }
        }, CancellationToken.None);
    }

    private int GetEffectiveInterval(string topic, int intervalMs)
    {
        // Only while video streams are costly topics slowed to at least the floor, e.g. 1000 ms
        // becomes 5000 ms with a 5000 ms floor.
        if (_isVideoStreaming() && IsHighCostTopic(topic))
            return Math.Max(intervalMs, _minimumIntervalMs);
        return intervalMs;
    }

    private static bool IsHighCostTopic(string topic)
    {
        if (string.IsNullOrWhiteSpace(topic)) return false;
        // Substring checks also catch derived names such as "disk:io" or "cpu-per-core".
        return HighCostLiveTopics.Contains(topic)
            || topic.Contains("cpu", StringComparison.OrdinalIgnoreCase)
            || topic.Contains("memory", StringComparison.OrdinalIgnoreCase)
            || topic.Contains("process", StringComparison.OrdinalIgnoreCase)
            || topic.Contains("service", StringComparison.OrdinalIgnoreCase)
            || topic.Contains("network", StringComparison.OrdinalIgnoreCase)
            || topic.Contains("disk", StringComparison.OrdinalIgnoreCase);
    }

    public void HandleUnsubscribe(string topic)
    {
        if (_subs.TryRemove(topic, out var cts)) cts.Cancel();
    }

    public void CancelAll()
    {
        foreach (var cts in _subs.Values) cts.Cancel();
        _subs.Clear();
    }

    /// <summary>
    /// Topic "disk:io" calls tool "disk_io"; dashes map the same way.
    /// </summary>
    private static string TopicToTool(string topic) =>
        topic.Replace(':', '_').Replace('-', '_');
}
