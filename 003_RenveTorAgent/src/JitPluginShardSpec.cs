using System;
using System.Collections.Generic;
using System.Linq;

namespace RenveTor.Agent
{
    /// <summary>
    /// The mapping of which plugins reside inside which JIT shards.
    /// </summary>
    public sealed record JitPluginShardSpec(string Id, IReadOnlySet<string> Plugins)
    {
        /// <summary>
        /// The statically defined shard groupings.
        /// </summary>
        public static IReadOnlyList<JitPluginShardSpec> Defaults { get; } =
        [
            new JitPluginShardSpec("directory", Set("ad", "exchange", "sql", "dns", "dhcp")),
            new JitPluginShardSpec("infra",     Set("hyperv", "iis", "cluster", "wsus", "schtasks", "winupdate", "remoteassistance")),
            new JitPluginShardSpec("ops",       Set("cert", "choco", "docker", "print", "ssh", "versions", "watchguard", "pktmon")),
            new JitPluginShardSpec("interactive", Set("cli", "clipboard", "computeruse", "debug", "lanbrowser", "netinspect", "rds-client")),
        ];

        /// <summary>
        /// The flat set of all plugin identifiers bound into any JIT shard (case-insensitive).
        /// </summary>
        public static IReadOnlySet<string> DefaultPluginIds { get; } = Defaults
            .SelectMany(s => s.Plugins)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every shard set ignores case, so lookups such as "AD" and "ad" match. A plugin named
        /// twice in one shard collapses to a single entry, while a plugin listed in two shards
        /// still appears once in DefaultPluginIds.
        /// </summary>
        private static IReadOnlySet<string> Set(params string[] ids) => ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
