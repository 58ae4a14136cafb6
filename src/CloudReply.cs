using System.Text.Json;

namespace Norvetra;

/// <summary>
/// What network-agent.js prints for one cloud call: <c>{success, status, body}</c>, where body is the
/// HTTP response text. The cloud API answers a JSON object <c>{success, error?, …}</c> also when it
/// refuses (4xx), so a refusal still carries the server's own message. Success needs both an HTTP 2xx
/// and <c>"success": true</c>.
/// </summary>
internal readonly record struct CloudReply(bool Success, int Status, JsonElement Body)
{
    public static CloudReply Read(string agentOutput)
    {
        using var envelope = JsonDocument.Parse(agentOutput);
        var root = envelope.RootElement;
        var status = root.TryGetProperty("status", out var code) && code.TryGetInt32(out var number) ? number : 0;
        JsonElement body = default;
        try
        {
            using var inner = JsonDocument.Parse(root.GetProperty("body").GetString() ?? "");
            if (inner.RootElement.ValueKind == JsonValueKind.Object) body = inner.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A gateway's HTML error page: no fields, so Error falls back to the HTTP status.
        }
        var reply = new CloudReply(false, status, body);
        return reply with { Success = root.GetProperty("success").GetBoolean() && reply.Flag("success") };
    }

    public bool Flag(string name) => Field(name) is { ValueKind: JsonValueKind.True };

    public string? Text(string name) => Field(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    public int Number(string name) => Field(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) ? number : 0;

    public JsonElement? Field(string name) =>
        Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var value) ? value : null;

    /// <summary>The entries of an array field, each read with the same Text/Number/Flag; none when the field is not an array.</summary>
    public IEnumerable<CloudReply> Rows(string name) =>
        Field(name) is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().Select(item => new CloudReply(true, 0, item)) : [];

    /// <summary>The server's message, else the caller's words with the HTTP status.</summary>
    public string Error(string fallback) => Text("error") ?? (Status > 0 ? $"{fallback}（HTTP {Status}）" : fallback);
}
