// Stand-in for the remote-control server: the SignalR hub and the REST routes that the agent, the
// operator and SupportApiClient call, answered from the in-memory StandInState. It listens on this
// machine only; the address comes from the setting "Urls" (for example --urls https://localhost:5443).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemoteControl.Shared;
using RemoteControl.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<StandInState>();
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = ClipboardLimits.MaximumPayloadBytes * 2L);
var app = builder.Build();
app.MapHub<StandInHub>(Protocol.HubPath);
var state = app.Services.GetRequiredService<StandInState>();

IResult? Refuse(HttpContext context, out StandInUser user, bool mutation = false)
{
    user = state.User(context)!;
    if (user is null) return Results.Unauthorized();
    if (mutation && !state.CsrfTokens.ContainsKey(context.Request.Headers["X-CSRF-TOKEN"].ToString())) return Results.BadRequest();
    return null;
}
IResult? Member(HttpContext context, Guid organization, out StandInUser user, bool mutation = false) =>
    Refuse(context, out user, mutation) ?? (organization == state.OrganizationId ? null : Results.StatusCode(403));

app.MapGet("/api/auth/csrf", () =>
{
    var token = StandInState.NewToken();
    state.CsrfTokens[token] = true;
    return Results.Ok(new { requestToken = token });
});
app.MapPost("/api/auth/login", (HttpContext context, JsonElement body) =>
{
    string? login = (body.TryGetProperty("login", out var l) || body.TryGetProperty("email", out l)) ? l.GetString() : null;
    string? password = body.TryGetProperty("password", out var p) ? p.GetString() : null;
    var user = state.Administrator;
    if (login != user.Login || password is null ||
        !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(user.Password)))
        return Results.Unauthorized();
    var token = StandInState.NewToken();
    state.Sessions[token] = user;
    context.Response.Cookies.Append(StandInState.SessionCookie, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict });
    return Results.Ok(new { token, staff = new { name = user.DisplayName, role = "admin" } });
});
app.MapGet("/api/auth/me", (HttpContext context) => Refuse(context, out var user) ?? Results.Ok(new
{
    user.Id, user.DisplayName,
    organizations = new[] { new { organizationId = state.OrganizationId, organizationName = state.OrganizationName, role = 1 } }
}));

app.MapGet("/api/organizations/{org:guid}/catalog/nodes", (HttpContext context, Guid org) =>
{
    lock (state.Nodes) return Member(context, org, out _) ?? Results.Ok(state.Nodes.ToArray());
});
app.MapPost("/api/organizations/{org:guid}/catalog/nodes", (HttpContext context, Guid org, CatalogNodeRequest request) =>
{
    if (Member(context, org, out _, true) is { } refused) return refused;
    lock (state.Nodes)
    {
        var parent = state.Nodes.FirstOrDefault(n => n.Id == request.ParentId);
        // Clients sit at the root or below another client; sites need a client as parent.
        if (string.IsNullOrWhiteSpace(request.Name) || (request.ParentId is not null && parent is not { Kind: CatalogNodeKind.Client })
            || (request.Kind == CatalogNodeKind.Site && parent is null))
            return Results.BadRequest();
        var node = new CatalogNodeInfo(Guid.NewGuid(), request.ParentId, request.Kind, request.Name.Trim());
        state.Nodes.Add(node);
        return Results.Ok(node);
    }
});
app.MapGet("/api/organizations/{org:guid}/catalog/members", (HttpContext context, Guid org) =>
    Member(context, org, out _) ?? Results.Ok(new[] { new { state.Administrator.Id, state.Administrator.DisplayName } }));
app.MapGet("/api/organizations/{org:guid}/catalog/devices", (HttpContext context, Guid org, Guid? node, bool own, bool recent, int offset) =>
{
    if (Member(context, org, out var user) is { } refused) return refused;
    HashSet<Guid> seen = state.Recent.GetValueOrDefault(user.Id) ?? [];
    lock (state.Nodes) lock (state.Devices)
        return Results.Ok(state.Devices
            .Where(d => own ? d.NodeId is null : recent ? seen.Contains(d.Id)
                : node is null || d.NodeId == node || state.Nodes.Any(n => n.Id == d.NodeId && n.ParentId == node))
            .Skip(Math.Max(0, offset)).Take(100)
            .Select(d => new
            {
                deviceId = d.Id, d.Hostname, d.DisplayId, availability = d.Online ? "Online" : "Offline",
                accessState = state.CanControl(d, user.Id) ? "Granted" : "None",
                accessUntil = d.Access.TryGetValue(user.Id, out var until) ? until : (DateTimeOffset?)null,
                d.Online, canControl = state.CanControl(d, user.Id)
            }).ToArray());
});
app.MapPost("/api/organizations/{org:guid}/catalog/enrollment", (HttpContext context, Guid org, CatalogInvitationRequest request) =>
{
    if (Member(context, org, out var user, true) is { } refused) return refused;
    lock (state.Nodes)
        if (request.NodeId is not null && !state.Nodes.Any(n => n.Id == request.NodeId && n.Kind == CatalogNodeKind.Site))
            return Results.BadRequest();
    var archive = request.Mode == CatalogEnrollmentMode.Archive;
    if (!archive && request.AccessHours is not (1 or 2 or 8 or 24)) return Results.BadRequest();
    var i = state.Invite(org, request.NodeId, archive ? user.Id : request.MemberId, archive ? 0 : request.AccessHours);
    return Results.Ok(new CatalogInvitationInfo(i.Id, i.Code, i.ExpiresUtc, i.AccessExpiresUtc));
});
app.MapDelete("/api/organizations/{org:guid}/catalog/enrollment/{id:guid}", (HttpContext context, Guid org, Guid id) =>
{
    if (Member(context, org, out _, true) is { } refused) return refused;
    var code = state.Invitations.Values.FirstOrDefault(i => i.Id == id && i.OrganizationId == org)?.Code;
    return code is not null && state.Invitations.TryRemove(code, out _) ? Results.NoContent() : Results.NotFound();
});
app.MapMethods("/api/organizations/{org:guid}/catalog/devices/{id:guid}/access", ["PUT", "DELETE"],
    (HttpContext context, Guid org, Guid id, [Microsoft.AspNetCore.Mvc.FromBody] CatalogAccessRequest request) =>
{
    if (Member(context, org, out _, true) is { } refused) return refused;
    StandInDevice? device;
    lock (state.Devices) device = state.Devices.FirstOrDefault(d => d.Id == id && d.OrganizationId == org);
    if (device is null) return Results.NotFound();
    if (context.Request.Method == "DELETE") device.Access.TryRemove(request.MemberId, out _);
    else if (request.Hours is 1 or 2 or 8 or 24) device.Access[request.MemberId] = DateTimeOffset.UtcNow.AddHours(request.Hours);
    else return Results.BadRequest();
    return Results.NoContent();
});
app.MapPost("/api/assistance/register-my-agent", (HttpContext context) =>
    Refuse(context, out var user, true) ?? Results.Ok(new { token = state.Invite(state.OrganizationId, null, user.Id, 1).Code }));

// SupportApiClient routes.
app.MapGet("/api/devices", (HttpContext context) =>
{
    if (Refuse(context, out _) is { } refused) return refused;
    lock (state.Devices)
        return Results.Ok(state.Devices.Select(d => new
        {
            id = d.Number, name = d.Hostname, online = d.Online,
            client = new { name = state.OrganizationName, subscription_status = "active" }
        }).ToArray());
});
app.MapPost("/api/sessions/request", (HttpContext context, JsonElement body) =>
{
    if (Refuse(context, out _) is { } refused) return refused;
    long number = body.GetProperty("deviceId").GetInt64();
    StandInDevice? device;
    lock (state.Devices) device = state.Devices.FirstOrDefault(d => d.Number == number);
    if (device is null) return Results.NotFound();
    var relay = $"{context.Request.Scheme}://{context.Request.Host}{Protocol.HubPath}";
    return Results.Ok(new { sessionId = Random.Shared.NextInt64(1, long.MaxValue), sessionToken = StandInState.NewToken(), deviceId = number, relayUrl = relay });
});
app.MapPost("/api/devices/enroll", (JsonElement body) =>
{
    var device = state.Enroll(body.GetProperty("token").GetString() ?? "", body.GetProperty("name").GetString() ?? "", null);
    return device is null ? Results.StatusCode(403) : Results.Ok(new { deviceId = device.Number, deviceSecret = StandInState.NewToken(), clientId = 1L });
});

// Agent enrollment and presence, signed with the device key.
app.MapPost("/api/agent/enrollment/check", (JsonElement body) =>
    state.Invitations.TryGetValue(body.GetProperty("token").GetString() ?? "", out var i) && i.ExpiresUtc > DateTimeOffset.UtcNow
        ? Results.Ok(new { serverId = state.ServerId }) : Results.StatusCode(403));
app.MapPost("/api/agent/enrollment", (JsonElement body) =>
{
    var device = state.Enroll(body.GetProperty("token").GetString() ?? "", body.GetProperty("hostname").GetString() ?? "",
        Convert.FromBase64String(body.GetProperty("publicKey").GetString() ?? ""));
    return device is null ? Results.StatusCode(403)
        : Results.Ok(new { organizationId = device.OrganizationId, deviceId = device.Id, credentialId = device.CredentialId });
});
StandInDevice? Signed(HttpContext context, JsonElement body)
{
    var deviceId = body.GetProperty("deviceId").GetGuid();
    var credentialId = body.GetProperty("credentialId").GetGuid();
    var timestamp = body.GetProperty("timestamp").GetInt64();
    StandInDevice? device;
    lock (state.Devices) device = state.Devices.FirstOrDefault(d => d.Id == deviceId && d.CredentialId == credentialId);
    if (device?.PublicKey is null || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timestamp) > 120_000) return null;
    using var key = ECDsa.Create();
    key.ImportSubjectPublicKeyInfo(device.PublicKey, out _);
    var text = Encoding.UTF8.GetBytes($"{context.Request.Path.Value!.TrimStart('/')}\n{deviceId:D}\n{credentialId:D}\n{timestamp}");
    return key.VerifyData(text, Convert.FromBase64String(body.GetProperty("signature").GetString() ?? ""), HashAlgorithmName.SHA256) ? device : null;
}
app.MapPost("/api/agent/presence", async (HttpContext context, JsonElement body) =>
{
    if (Signed(context, body) is not { } device) return Results.Unauthorized();
    device.LastSeen = DateTimeOffset.UtcNow;
    using var wait = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
    wait.CancelAfter(TimeSpan.FromSeconds(20));
    try { return Results.Ok(await device.Offers.Reader.ReadAsync(wait.Token)); }
    catch (OperationCanceledException) { return Results.NoContent(); }
});
app.MapPost("/api/agent/offers/{id:guid}/answer", (HttpContext context, Guid id, JsonElement body) =>
{
    if (Signed(context, body) is not { } device || !device.Answers.ContainsKey(id)) return Results.Unauthorized();
    device.Answers[id] = body.GetProperty("accepted").GetBoolean();
    return Results.NoContent();
});
app.MapPost("/api/agent/sessions/{id:guid}/end", (HttpContext context, Guid id, JsonElement body) =>
    Signed(context, body) is { } device && device.Answers.TryRemove(id, out _) ? Results.NoContent() : Results.Unauthorized());

app.Run();

public partial class Program;
