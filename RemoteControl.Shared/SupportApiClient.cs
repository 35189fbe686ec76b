/*
 * Calls the control API over JSON through one HttpClient and turns the responses into the shared
 * records. LoginAsync stores the returned bearer token in Token, and Authed attaches it to the
 * device list and session requests, so login must come first for those calls to carry credentials.
 * Login and enrollment post without that header. Failed statuses return null, except in the device
 * list, which throws.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace RemoteControl.Shared;

/// <summary>Thin client for the control API.</summary>
public sealed class SupportApiClient
{
    /// <summary>
    /// A caller can pass in its own HttpClient; otherwise the constructor creates a new one.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _base;
    /// <summary>
    /// Token is public and settable, so a caller can also set it directly instead of logging in.
    /// </summary>
    public string? Token { get; set; }

    public SupportApiClient(string baseUrl, HttpClient? http = null)
    {
        // The trailing slash is trimmed because every path starts with '/', so a base ending in
        // '/' plus '/api/devices' still joins with a single slash.
        _base = baseUrl.TrimEnd('/');
        _http = http ?? new HttpClient();
    }

    public async Task<StaffLogin?> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        using var resp = await _http.PostAsJsonAsync(_base + "/api/auth/login", new { email, password }, ct);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        // Token is set before the staff fields are read, so it stays set even if a later
        // GetProperty throws on a missing property.
        Token = root.GetProperty("token").GetString();
        var staff = root.GetProperty("staff");
        return new StaffLogin(Token!, staff.GetProperty("name").GetString() ?? "", staff.GetProperty("role").GetString() ?? "");
    }

    public async Task<List<DeviceEntry>> ListDevicesAsync(CancellationToken ct = default)
    {
        using var resp = await _http.SendAsync(Authed(HttpMethod.Get, "/api/devices"), ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var list = new List<DeviceEntry>();
        foreach (var d in doc.RootElement.EnumerateArray())
        {
            // client is null when the property is missing or is not an object, such as a JSON
            // null, so both client fields of the entry become null.
            var client = d.TryGetProperty("client", out var c) && c.ValueKind == JsonValueKind.Object ? c : (JsonElement?)null;
            list.Add(new DeviceEntry(
                d.GetProperty("id").GetInt64(),
                d.GetProperty("name").GetString() ?? "",
                d.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True,
                client?.GetProperty("name").GetString(),
                client?.GetProperty("subscription_status").GetString()));
        }
        return list;
    }

    public async Task<SessionGrant?> RequestSessionAsync(long deviceId, CancellationToken ct = default)
    {
        var req = Authed(HttpMethod.Post, "/api/sessions/request");
        req.Content = JsonContent.Create(new { deviceId });
        using var resp = await _http.SendAsync(req, ct);
        // A rejected request returns null rather than throwing, so callers must check the result.
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        return new SessionGrant(
            root.GetProperty("sessionId").GetInt64(),
            root.GetProperty("sessionToken").GetString() ?? "",
            root.GetProperty("deviceId").GetInt64(),
            root.TryGetProperty("relayUrl", out var ru) ? ru.GetString() : null);
    }

    public async Task<EnrollResult?> EnrollAsync(string enrollToken, string name, string os = "win", CancellationToken ct = default)
    {
        using var resp = await _http.PostAsJsonAsync(_base + "/api/devices/enroll",
            new { token = enrollToken, name, os }, ct);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        return new EnrollResult(root.GetProperty("deviceId").GetInt64(),
            root.GetProperty("deviceSecret").GetString() ?? "", root.GetProperty("clientId").GetInt64());
    }

    private HttpRequestMessage Authed(HttpMethod method, string path)
    {
        var msg = new HttpRequestMessage(method, _base + path);
        // Without a Token the request is sent with no Authorization header.
        if (Token != null) msg.Headers.Add("Authorization", "Bearer " + Token);
        return msg;
    }
}
