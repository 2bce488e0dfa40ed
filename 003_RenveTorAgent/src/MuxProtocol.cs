using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RenveTor.Shared;

namespace RenveTor.Agent;

/// <summary>
/// Codec C# du protocole MUX V1.
///
/// Portée livrée ici : enveloppe + validation fail-fast + helpers JSON par canal.
/// </summary>
public static class MuxProtocol
{
    public const int Version = 1;
    /// <summary>
    /// Header layout, all little-endian: magic 0-3, payload length 4-7, channel 8-9, flags 10-11,
    /// from peer 12-13, to peer 14-15, stream 16-19, plugin 20-21, routing scope 22, target
    /// operator 23-24. That totals 25 bytes.
    /// </summary>
    public const int HeaderSize = 25;
    public const uint Magic = 0x00535752; // little-endian, octets sur le fil : "RWS\0".
    public const int DefaultMaxPayloadBytes = 16 * 1024 * 1024;
    public const ushort PluginNone = 0xFFFF;

    private static readonly MuxChannelId[] s_supportedChannels =
    {
        MuxChannelId.Control,
        MuxChannelId.PluginData,
        MuxChannelId.PluginControl
    };

    private static readonly MuxChannelId[] s_supportedDataPlaneChannels =
    {
        MuxChannelId.Control,
        MuxChannelId.Video,
        MuxChannelId.Input,
        MuxChannelId.File,
        MuxChannelId.PluginData,
        MuxChannelId.PluginControl,
        MuxChannelId.Rdp
    };

    /// <summary>
    /// Only the low six flag bits may be set. Decode and encode both reject anything above them.
    /// </summary>
    private const ushort AllowedFlagsMask = 0x3F;

    public static bool Enabled
    {
        // Only the exact string "0" disables the feature; any other value, or no value, leaves it
        // on. The second key is consulted only when the first lookup yields null.
        get
        {
            // Opt-out via env/ini : valeurs canoniques RWS_MUX_ENABLED / [Agent] MuxEnabled.
            bool disabled = string.Equals(
                WindowsRuntimeSettings.GetString("Agent", "RWS_MUX_ENABLED", "MuxEnabled")
                    ?? WindowsRuntimeSettings.GetString("Agent", "RWS_MUX_AGENT_CSHARP", "MuxAgentCSharp"),
                "0",
                StringComparison.Ordinal);
            return !disabled;
        }
    }

    public static bool DataPlaneEnabled => Enabled;

    public static IReadOnlyList<MuxChannelId> SupportedChannels
        => DataPlaneEnabled ? s_supportedDataPlaneChannels : s_supportedChannels;

    public static bool HasMagic(ReadOnlySpan<byte> data)
        => data.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data[..4]) == Magic;

    public static bool IsKnownChannel(MuxChannelId channel)
        => (ushort)channel <= 10;

    public static bool IsKnownRoutingScope(MuxRoutingScope scope)
        => (byte)scope <= 3;

    public static bool IsJsonPayloadChannel(MuxChannelId channel)
        => channel is MuxChannelId.Control or MuxChannelId.Input
            or MuxChannelId.PluginData or MuxChannelId.PluginControl;

    public static MuxDeliveryClass DeliveryClass(MuxChannelId channel) => channel switch
    {
        MuxChannelId.Video or MuxChannelId.Metrics => MuxDeliveryClass.DroppableRealtime,
        MuxChannelId.File => MuxDeliveryClass.Bulk,
        MuxChannelId.PluginData or MuxChannelId.Rdp => MuxDeliveryClass.ReliableData,
        _ => MuxDeliveryClass.ReliableControl,
    };

    /// <summary>
    /// Détecte les trames custom historiques (VB/RD/FB) avant migration complète.
    /// </summary>
    public static MuxChannelId? LegacyBinaryChannel(ReadOnlySpan<byte> frame)
    {
        if (frame.Length >= 2 && frame[0] == (byte)'V' && frame[1] == (byte)'B')
            return MuxChannelId.Video;
        // RD and FB frames need at least 18 bytes because their fixed header is that long. Shorter
        // ones are not classified.
        if (frame.Length >= 18 && frame[0] == (byte)'R' && frame[1] == (byte)'D')
            return MuxChannelId.Rdp;
        if (frame.Length >= 18 && frame[0] == (byte)'F' && frame[1] == (byte)'B')
            return MuxChannelId.File;
        return null;
    }

    /// <summary>StreamId 32 bits pour le lane data MUX : fnv1a de l'identifiant ou du nom de fichier, 1 par défaut.</summary>
    public static uint LegacyBinaryStreamId(MuxChannelId channel, ReadOnlySpan<byte> frame)
    {
        return channel switch
        {
            MuxChannelId.Video => 1u,
            MuxChannelId.Rdp when frame.Length >= 18 => Fnv1a32(frame.Slice(2, 16)),
            MuxChannelId.File when frame.Length >= 18 => FileFrameStreamId(frame),
            _ => 1u,
        };
    }

    private static uint FileFrameStreamId(ReadOnlySpan<byte> frame)
    {
        // Unlike the MUX header, the name length here is big-endian and sits at offset 4. The name
        // bytes follow the 18-byte header.
        ushort nameLen = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(4, 2));
        const int headerSize = 18;
        // An empty or truncated name falls back to stream 1 rather than hashing partial data.
        if (nameLen == 0 || frame.Length < headerSize + nameLen)
        {
            return 1u;
        }

        return Fnv1a32(frame.Slice(headerSize, nameLen));
    }

    private static uint Fnv1a32(ReadOnlySpan<byte> data)
    {
        uint hash = 2166136261u;
        foreach (byte b in data)
        {
            hash ^= b;
            hash *= 16777619u;
        }

        // Zero is remapped to 1, so a derived stream id is never 0.
        return hash == 0 ? 1u : hash;
    }

    public static string ChannelName(MuxChannelId channel) => channel switch
    {
        MuxChannelId.Control => "CONTROL",
        MuxChannelId.Video => "VIDEO",
        MuxChannelId.Input => "INPUT",
        MuxChannelId.Audio => "AUDIO",
        MuxChannelId.File => "FILE",
        MuxChannelId.PluginData => "PLUGIN_DATA",
        MuxChannelId.PluginControl => "PLUGIN_CONTROL",
        MuxChannelId.Rdp => "RDP",
        MuxChannelId.Chat => "CHAT",
        MuxChannelId.Metrics => "METRICS",
        MuxChannelId.Upgrade => "UPGRADE",
        _ => $"UNKNOWN_{checked((ushort)channel):X4}",
    };

    public static byte[] Encode(MuxFrame frame, int maxPayloadBytes = DefaultMaxPayloadBytes)
    {
        ValidateHeader(frame.Header, frame.Payload.Length, maxPayloadBytes);
        var bytes = new byte[HeaderSize + frame.Payload.Length];
        WriteHeader(bytes.AsSpan(0, HeaderSize), frame.Header);
        frame.Payload.CopyTo(bytes.AsSpan(HeaderSize));
        return bytes;
    }

    public static MuxFrame Decode(
        ReadOnlySpan<byte> data,
        int maxPayloadBytes = DefaultMaxPayloadBytes)
    {
        if (!TryDecode(data, out var frame, out string? error, maxPayloadBytes))
        {
            throw new FormatException(error ?? "Trame MUX invalide.");
        }

        return frame!;
    }

    public static bool TryDecode(
        ReadOnlySpan<byte> data,
        out MuxFrame? frame,
        out string? error,
        int maxPayloadBytes = DefaultMaxPayloadBytes)
    {
        frame = null;
        error = null;
        if (data.Length < HeaderSize)
        {
            error = $"mux_header_too_short length={data.Length}";
            return false;
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(data[..4]) != Magic)
        {
            error = "mux_bad_magic";
            return false;
        }

        uint payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4, 4));
        // This check runs before the checked cast so that lengths of 2^31 and above produce an
        // error instead of an OverflowException.
        if (payloadLength > int.MaxValue)
        {
            error = $"mux_payload_too_large length={payloadLength}";
            return false;
        }

        int payloadLengthInt = checked((int)payloadLength);
        if (payloadLengthInt > maxPayloadBytes)
        {
            error = $"mux_payload_exceeds_max length={payloadLengthInt} max={maxPayloadBytes}";
            return false;
        }

        // The buffer must hold exactly one frame. Trailing bytes count as a mismatch, just like a
        // short payload does.
        if (data.Length - HeaderSize != payloadLengthInt)
        {
            error = $"mux_length_mismatch declared={payloadLengthInt} actual={data.Length - HeaderSize}";
            return false;
        }

        var channel = (MuxChannelId)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(8, 2));
        if (!IsKnownChannel(channel))
        {
            error = $"mux_unknown_channel id={checked((ushort)channel)}";
            return false;
        }

        var flags = (MuxFlags)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(10, 2));
        if (((ushort)flags & ~AllowedFlagsMask) != 0)
        {
            error = $"mux_reserved_flags flags=0x{checked((ushort)flags):X4}";
            return false;
        }

        var scope = (MuxRoutingScope)data[22];
        if (!IsKnownRoutingScope(scope))
        {
            error = $"mux_unknown_routing_scope scope=0x{data[22]:X2}";
            return false;
        }

        var header = new MuxHeader(
            payloadLength,
            channel,
            flags,
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(12, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(14, 2)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(16, 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(20, 2)),
            scope,
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(23, 2)));
        // Validation is skipped because every field was checked above. The payload is copied, so
        // the frame does not alias the caller's buffer.
        frame = new MuxFrame(header, data.Slice(HeaderSize, payloadLengthInt).ToArray(), skipValidation: true);
        return true;
    }

    /// <summary>Construit un payload UTF-8 JSON MUX V1 via System.Text.Json.</summary>
    public static byte[] EncodeJsonPayload(MuxChannelId channel, Action<Utf8JsonWriter> writeJson)
    {
        if (!IsJsonPayloadChannel(channel))
        {
            throw new ArgumentException(
                $"Le canal {ChannelName(channel)} ne porte pas de payload JSON MUX V1.",
                nameof(channel));
        }

        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes it before ToArray. Without
        // this, the returned bytes could be incomplete.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writeJson(writer);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// On success the caller owns the returned JsonDocument and must dispose it. On failure the
    /// document is null and the error text is set.
    /// </summary>
    public static bool TryParseJsonPayload(
        MuxFrame frame,
        out JsonDocument? document,
        out string? error)
    {
        document = null;
        error = null;
        // Channels that carry binary payloads are refused before any parsing is attempted.
        if (!IsJsonPayloadChannel(frame.Header.ChannelId))
        {
            error = "mux_channel_not_json channel=" + ChannelName(frame.Header.ChannelId);
            return false;
        }

        try
        {
            document = JsonDocument.Parse(frame.Payload);
            return true;
        }
        catch (JsonException ex)
        {
            error = "mux_json_invalid " + ex.Message;
            return false;
        }
    }

    internal static void ValidateHeader(
        MuxHeader header,
        int payloadLength,
        int maxPayloadBytes = DefaultMaxPayloadBytes)
    {
        // A zero-length payload is allowed. The maximum is inclusive, so exactly maxPayloadBytes
        // passes.
        if (payloadLength < 0 || payloadLength > maxPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(payloadLength),
                payloadLength,
                $"Payload MUX > max ({maxPayloadBytes}).");
        }

        // Frames built through MuxFrame never fail here, because their constructor rewrites
        // PayloadLength from the actual payload.
        if (header.PayloadLength != payloadLength)
        {
            throw new ArgumentException(
                $"Longueur payload MUX incohérente header={header.PayloadLength} actual={payloadLength}.",
                nameof(header));
        }

        if (!IsKnownChannel(header.ChannelId))
        {
            throw new ArgumentException($"Canal MUX inconnu : {checked((ushort)header.ChannelId)}.", nameof(header));
        }

        if (((ushort)header.Flags & ~AllowedFlagsMask) != 0)
        {
            throw new ArgumentException(
                $"Flags MUX réservés posés : 0x{checked((ushort)header.Flags):X4}.",
                nameof(header));
        }

        if (!IsKnownRoutingScope(header.RoutingScope))
        {
            throw new ArgumentException(
                $"RoutingScope MUX inconnu : {checked((byte)header.RoutingScope)}.",
                nameof(header));
        }
    }

    private static void WriteHeader(Span<byte> target, MuxHeader header)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(0, 4), Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(4, 4), header.PayloadLength);
        BinaryPrimitives.WriteUInt16LittleEndian(target.Slice(8, 2), checked((ushort)header.ChannelId));
        BinaryPrimitives.WriteUInt16LittleEndian(target.Slice(10, 2), checked((ushort)header.Flags));
        BinaryPrimitives.WriteUInt16LittleEndian(target.Slice(12, 2), header.FromPeerIdx);
        BinaryPrimitives.WriteUInt16LittleEndian(target.Slice(14, 2), header.ToPeerIdx);
        BinaryPrimitives.WriteUInt32LittleEndian(target.Slice(16, 4), header.StreamId);
        BinaryPrimitives.WriteUInt16LittleEndian(target.Slice(20, 2), header.PluginId);
        // The checked casts throw if a scope or channel value does not fit its wire field. Encode
        // validates both before reaching this point.
        target[22] = checked((byte)header.RoutingScope);
        BinaryPrimitives.WriteUInt16LittleEndian(target.Slice(23, 2), header.TargetOperatorId);
    }
}

public readonly record struct MuxHeader(
    uint PayloadLength,
    MuxChannelId ChannelId,
    MuxFlags Flags,
    ushort FromPeerIdx,
    ushort ToPeerIdx,
    uint StreamId,
    ushort PluginId,
    MuxRoutingScope RoutingScope,
    ushort TargetOperatorId);

public sealed class MuxFrame
{
    public MuxHeader Header { get; }
    public byte[] Payload { get; }

    public MuxFrame(MuxHeader header, byte[]? payload = null)
        : this(header, payload, false)
    {
    }

    /// <summary>
    /// A null payload becomes an empty array. The header's PayloadLength always reflects the real
    /// payload, whatever the caller passed in. Validation here uses the default maximum, not a
    /// caller-supplied one.
    /// </summary>
    internal MuxFrame(MuxHeader header, byte[]? payload, bool skipValidation)
    {
        Payload = payload ?? Array.Empty<byte>();
        Header = header with { PayloadLength = checked((uint)Payload.Length) };
        if (!skipValidation)
        {
            MuxProtocol.ValidateHeader(Header, Payload.Length);
        }
    }
}

public enum MuxChannelId : ushort
{
    Control,
    Video,
    Input,
    Audio,
    File,
    PluginData,
    PluginControl,
    Rdp,
    Chat,
    Metrics,
    Upgrade
}

[Flags]
public enum MuxFlags : ushort
{
    None = 0,
    Keyframe = 1
}

public enum MuxRoutingScope : byte
{
    UnicastPeer
}

public enum MuxDeliveryClass
{
    ReliableControl,
    ReliableData,
    Bulk,
    DroppableRealtime
}
