/*
 * RPC request and response records, each with an Id and nullable JSON payload.
 */
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

public sealed record RpcRequest(string Id, string Method, JsonNode? Params);

public sealed record RpcResponse(string Id, JsonNode? Result);
