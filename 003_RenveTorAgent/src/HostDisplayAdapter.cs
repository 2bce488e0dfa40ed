/*
 * Defines an immutable record holding a display adapter's name, vendor and driver version,
 * compared by value.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

public sealed record HostDisplayAdapter(string Name, string Vendor, string DriverVersion);
