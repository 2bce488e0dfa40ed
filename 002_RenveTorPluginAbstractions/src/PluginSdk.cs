/*
 * Declares the contracts a plugin works through. It registers tool handlers by name, opens a job
 * controller by id to report logs, progress, events and a final Done or Fail, and writes messages
 * through a shared logger.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenveTor.Plugin.Abstractions;

public interface IJobController
{
    void Log(string line);
    void Progress(int pct, string? msg = null);
    void Event(string family, string type, string op, object? payload);
    void Done(object? result = null);
    void Fail(string error);
}

public interface IPluginLogger
{
    void Info(string msg, object? data = null);
    void Warn(string msg, object? data = null);
    void Error(string msg, object? data = null);
}

public interface IPluginSdk
{
    void On(string toolName, Func<JsonElement, ToolContext, Task<ToolResult>> handler);
    IJobController CreateJob(string jobId);
    IPluginLogger Logger { get; }
    Task<bool> EnsurePsModuleAsync(string moduleName, bool autoInstall = false);
}
