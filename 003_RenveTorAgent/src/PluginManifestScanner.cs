namespace RenveTor.Agent;

using System.Buffers;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Plugin manifest scan (agent): reads the <c>manifest.yaml</c> files under
/// the plugin directories to build the static capabilities of the plugin host
/// WITHOUT loading any DLL — the agent can therefore announce the tools
/// independently of the host's boot.
///
/// Extraction limited to the <c>contributes.tools</c> subset (name / capability / destructive)
/// via a line-scanner — the agent does not depend on a YAML library.
/// </summary>
public sealed class PluginManifestScanner
{
    public IReadOnlyList<Plugin> Plugins { get; }
    public IReadOnlyDictionary<string, string> ToolToPlugin { get; }

    /// <summary>
    /// tool name → metadata (first declaration wins).
    /// </summary>
    public IReadOnlyDictionary<string, Tool> ToolMetadata { get; }

    /// <summary>
    /// Never throws: a failure in one plugin is logged and skips only that plugin, and a failure on
    /// the directory gives empty results.
    /// </summary>
    public PluginManifestScanner(string pluginsDir)
    {
        var plugins = new List<Plugin>();
        // Tool names are compared without regard to case, so "Foo" and "foo" count as the same
        // tool across plugins.
        var t2p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var meta = new Dictionary<string, Tool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Directory.Exists(pluginsDir))
            {
                foreach (var pluginDir in Directory.GetDirectories(pluginsDir))
                {
                    var dirName = Path.GetFileName(pluginDir);
                    // Répertoires masqués (préfixe '.') : ils ne portent pas de manifest valide.
                    if (string.IsNullOrEmpty(dirName) || dirName.StartsWith('.')) continue;
                    // Installed layout si `.current-version` + `<version>/manifest.yaml`,
                    // sinon legacy `<plugin>/manifest.yaml`.
                    var manifest = ResolveManifest(pluginDir);
                    if (manifest is null) continue;
                    try
                    {
                        var yaml = File.ReadAllText(manifest);
                        // Without an id key the directory name is used; without a version key the
                        // version is "0.0.0".
                        var id = MatchScalar(yaml, "id") ?? dirName;
                        var version = MatchScalar(yaml, "version") ?? "0.0.0";
                        var tools = ExtractTools(yaml);
                        // Plugins that declare no tools are left out of Plugins and of the
                        // capabilities JSON.
                        if (tools.Count == 0) continue;
                        plugins.Add(new Plugin(id, version, tools));
                        foreach (var t in tools)
                        {
                            // If two plugins declare the same tool, the plugin scanned first keeps
                            // it; the order depends on Directory.GetDirectories.
                            if (!t2p.ContainsKey(t.Name)) t2p[t.Name] = id;
                            if (!meta.ContainsKey(t.Name)) meta[t.Name] = t;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn($"[manifest-scan] {dirName}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Warn($"[manifest-scan] échec: {ex.Message}");
        }
        Plugins = plugins;
        ToolToPlugin = t2p;
        ToolMetadata = meta;
    }

    /// <summary>JSON reporting the loaded plugins + the version of each
    /// ({plugins:[{id,version,tools:[name | {name,capability?,destructive?}]}], versions:{id:version}}).</summary>
    public JsonElement BuildCapabilitiesElement()
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteStartArray("plugins");
            foreach (var p in Plugins)
            {
                w.WriteStartObject();
                w.WriteString("id", p.Id);
                w.WriteString("version", p.Version);
                w.WriteStartArray("tools");
                foreach (var t in p.Tools)
                {
                    // Outil sans métadonnée : nom seul.
                    if (t.Capability is null && t.Destructive is null)
                    {
                        w.WriteStringValue(t.Name);
                        continue;
                    }
                    w.WriteStartObject();
                    w.WriteString("name", t.Name);
                    if (t.Capability != null) w.WriteString("capability", t.Capability);
                    if (t.Destructive.HasValue) w.WriteBoolean("destructive", t.Destructive.Value);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartObject("versions");
            foreach (var p in Plugins)
                w.WriteString(p.Id, p.Version);
            w.WriteEndObject();
            w.WriteEndObject();
        }
        // Clone detaches the element from the document, which is disposed when the method returns.
        using var doc = JsonDocument.Parse(buffer.WrittenMemory);
        return doc.RootElement.Clone();
    }

    // =====================================================================
    // Layout resolution
    // =====================================================================

    private static string? ResolveManifest(string pluginDir)
    {
        // 1) Installed layout: .current-version pointe un dossier de version valide.
        try
        {
            var pointerFile = Path.Combine(pluginDir, ".current-version");
            if (File.Exists(pointerFile))
            {
                // The pointer must name a version folder that has a loadable implementation;
                // otherwise the scan falls through to the highest version.
                var version = File.ReadAllText(pointerFile).Trim();
                if (!string.IsNullOrEmpty(version))
                {
                    var versioned = VersionedManifest(Path.Combine(pluginDir, version));
                    if (versioned != null) return versioned;
                }
            }
        }
        catch { }

        // 2) Installed layout sans `.current-version` exploitable : on prend le
        //    manifest déployé de la VERSION LA PLUS HAUTE. Un répertoire sans
        //    agent/plugin.dll ni mode static-aot est ignoré.
        try
        {
            string? best = null, bestVer = null;
            foreach (var verDir in Directory.EnumerateDirectories(pluginDir))
            {
                var manifest = VersionedManifest(verDir);
                if (manifest is null) continue;
                var ver = Path.GetFileName(verDir);
                // Example: "1.10.0" beats "1.9.2" because parts are compared as numbers (10 > 9),
                // not as text.
                if (bestVer is null || CompareVersions(ver, bestVer) > 0) { best = manifest; bestVer = ver; }
            }
            if (best != null) return best;
        }
        catch { }

        // 3) Legacy layout. Un `manifest.yaml` racine ne suffit pas : le layout legacy
        //    est actif seulement s'il a aussi une implémentation chargeable : .NET avec
        //    agent/plugin.dll, ou static-aot. Sinon null.
        var legacyManifest = Path.Combine(pluginDir, "manifest.yaml");
        // A manifest that has neither plugin.dll nor a static-aot marker is ignored, so incomplete
        // installs are not reported.
        if (File.Exists(legacyManifest) &&
            (File.Exists(Path.Combine(pluginDir, "agent", "plugin.dll")) || IsStaticAotManifest(legacyManifest)))
            return legacyManifest;
        return null;
    }

    private static string? VersionedManifest(string verDir)
    {
        var manifest = Path.Combine(verDir, "manifest.yaml");
        var assembly = Path.Combine(verDir, "agent", "plugin.dll");
        return File.Exists(manifest) && (File.Exists(assembly) || IsStaticAotManifest(manifest))
            ? manifest
            : null;
    }

    private static bool IsStaticAotManifest(string manifestPath)
    {
        try
        {
            var yaml = File.ReadAllText(manifestPath);
            // Either the isolation key or the runtime key set to static-aot counts.
            return string.Equals(MatchScalar(yaml, "isolation"), "static-aot", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(MatchScalar(yaml, "runtime"), "static-aot", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static int CompareVersions(string a, string b)
    {
        // Every run of digits is a part; "1.2" and "1.2.0" compare equal on parts, and the ordinal
        // compare then breaks the tie. A prerelease ("1.2.0-rc.1") ranks below its release.
        static int[] Parts(string v) => Regex.Matches(v ?? "", @"\d+").Cast<Match>()
            .Select(m => int.TryParse(m.Value, out var n) ? n : 0).ToArray();
        int da = a.IndexOf('-'), db = b.IndexOf('-');
        if ((da < 0) != (db < 0))
        {
            var core = CompareVersions(da < 0 ? a : a[..da], db < 0 ? b : b[..db]);
            return core != 0 ? core : (da < 0 ? 1 : -1);
        }
        var pa = Parts(a); var pb = Parts(b);
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0; var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return string.CompareOrdinal(a, b);
    }

    /// <summary>Valeur scalaire d'une clé YAML de premier niveau (<c>id: x</c>).</summary>
    private static string? MatchScalar(string yaml, string key)
    {
        // The regex is anchored at line start but allows indentation, so a nested key with the
        // same name can match too; the first match in the file wins.
        var m = Regex.Match(yaml,
            @"^\s*" + Regex.Escape(key) + @"\s*:\s*[""']?([^\s""'\r\n#]+)",
            RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Extracts the tools declared in <c>contributes.tools:</c>:
    /// list of maps <c>- name: X / capability: RENROVEL.Y / destructive: bool</c>.
    /// </summary>
    private static List<Tool> ExtractTools(string yaml)
    {
        var lines = yaml.Split('\n');
        var tools = new List<Tool>();

        // 1) Locate the `contributes:` block
        int contribIdx = -1; int contribIndent = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            var t = lines[i].TrimStart();
            if (Regex.IsMatch(t, @"^contributes\s*:\s*$"))
            {
                contribIndent = lines[i].Length - t.Length;
                contribIdx = i;
                break;
            }
        }

        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimStart();
            if (!Regex.IsMatch(trimmed, @"^tools\s*:\s*$")) continue;
            int indent = lines[i].Length - trimmed.Length;

            // The `tools:` found must be inside the `contributes:` block if it exists.
            // If there is no contributes:, fall back to the first tools:.
            if (contribIdx >= 0 && (i <= contribIdx || indent <= contribIndent)) continue;

            int j = i + 1;
            while (j < lines.Length)
            {
                var l = lines[j];
                if (string.IsNullOrWhiteSpace(l)) { j++; continue; }
                int curIndent = l.Length - l.TrimStart().Length;
                if (curIndent <= indent) break; // end of the tools block
                var item = l.TrimStart();
                // Stops at the first line that is not a list item, so keys that follow tools: at
                // deeper indentation are not read as tools.
                if (!item.StartsWith("- ")) break; // Plus d'élément sous tools → on arrête (pas de capture hors bloc)
                // Item start: "- name: ..." (name on the first line) or "- name_only"
                var after = item[2..].Trim();
                var namedItem = Regex.Match(after, @"^name\s*:\s*[""']?(?<n>[^\s""'#]+)[""']?\s*$");
                if (namedItem.Success)
                {
                    string name = namedItem.Groups["n"].Value;
                    string? cap = null; bool? destructive = null;
                    j++;
                    while (j < lines.Length)
                    {
                        var l2 = lines[j];
                        if (string.IsNullOrWhiteSpace(l2)) { j++; continue; }
                        int ind2 = l2.Length - l2.TrimStart().Length;
                        // Item properties must be indented more deeply than the dash; a dash at
                        // the item's depth or less ends the item, a deeper one is an entry of a
                        // nested list and is skipped.
                        if (ind2 <= curIndent) break;
                        var t2 = l2.TrimStart();
                        if (t2.StartsWith("- ")) { j++; continue; }
                        var cm = Regex.Match(t2, @"^capability\s*:\s*[""']?([^\s""'#]+)");
                        if (cm.Success) { cap = cm.Groups[1].Value; j++; continue; }
                        var dm = Regex.Match(t2, @"^destructive\s*:\s*(true|false)", RegexOptions.IgnoreCase);
                        if (dm.Success) { destructive = dm.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase); j++; continue; }
                        // Unknown keys are skipped so that later capability or destructive lines
                        // are still read.
                        j++;
                    }
                    tools.Add(new Tool(name, cap, destructive));
                }
                else
                {
                    // A bare item whose name has characters outside letters, digits, _ . - is
                    // skipped without warning.
                    var bareName = Regex.Match(after, @"^[""']?([A-Za-z0-9_.\-]+)[""']?\s*$");
                    if (bareName.Success)
                        tools.Add(new Tool(bareName.Groups[1].Value, null, null));
                    j++;
                }
            }
            break;
        }
        return tools;
    }

    public sealed record Tool(string Name, string? Capability, bool? Destructive);

    public sealed record Plugin(string Id, string Version, IReadOnlyList<Tool> Tools);
}
