using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RemoteControl.Shared;

namespace RemoteControl.Operator.Client;

public sealed record CatalogDeviceInfo(Guid DeviceId, string Hostname, string DisplayId, string Availability, string AccessState,
    DateTimeOffset? AccessUntil, bool Online, bool CanControl);

public sealed record CatalogMemberInfo(Guid Id, string DisplayName);

public enum OrganizationRole
{
    Member,
    Administrator
}

public sealed record OrganizationMembership(Guid OrganizationId, string OrganizationName, OrganizationRole Role);

public enum OperatorFailure
{
    Authentication,
    Authorization,
    RateLimited,
    Server
}

public sealed class OperatorApiException(OperatorFailure failure, string message) : Exception(message)
{
    public OperatorFailure Failure { get; } = failure;
}

public static class ClientPresentation
{
    public static string BuildName(string part) => "DorlaDex Operator — " + part;
}

/// <summary>The catalog actions of a signed-in operator.</summary>
public interface IOperatorSession
{
    Task<CatalogNodeInfo[]> CatalogNodes(Guid organization, CancellationToken ct);
    Task<CatalogMemberInfo[]> CatalogMembers(Guid organization, CancellationToken ct);
    Task<CatalogDeviceInfo[]> CatalogDevices(Guid organization, Guid? node, bool own, bool recent, int offset, CancellationToken ct);
    Task<CatalogNodeInfo> CreateCatalogNode(Guid organization, CatalogNodeRequest request, CancellationToken ct);
    Task<CatalogInvitationInfo> CreateCatalogInvitation(Guid organization, CatalogInvitationRequest request, CancellationToken ct);
    Task RevokeCatalogInvitation(Guid organization, Guid invitation, CancellationToken ct);
    Task SetCatalogAccess(Guid organization, Guid device, CatalogAccessRequest request, bool revoke, CancellationToken ct);
}

/// <summary>The operator's session on the server: cookie sign-in with a CSRF token, then the catalog routes.</summary>
public sealed class OperatorSession : IOperatorSession, IDisposable
{
    private sealed record Me(OrganizationMembership[] Organizations);
    private readonly HttpClient client;
    public CookieContainer Cookies { get; } = new();
    public Uri Server { get; }

    public OperatorSession(Uri server, HttpMessageHandler? transport = null)
    {
        Server = server;
        client = new HttpClient(transport ?? new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = server };
    }

    public static async Task<(OperatorSession Session, OrganizationMembership[] Organizations)> SignIn(Uri server, string login, string password, CancellationToken ct)
    {
        var session = new OperatorSession(server);
        try
        {
            await session.Send(HttpMethod.Post, "api/auth/login", new { login, password }, ct);
            var me = await session.Send<Me>(HttpMethod.Get, "api/auth/me", null, ct);
            return (session, me.Organizations);
        }
        catch { session.Dispose(); throw; }
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (method != HttpMethod.Get)
        {
            using var csrf = await client.GetAsync("api/auth/csrf", ct);
            csrf.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await csrf.Content.ReadAsByteArrayAsync(ct));
            request.Headers.Add("X-CSRF-TOKEN", document.RootElement.GetProperty("requestToken").GetString());
        }
        if (body is not null) request.Content = JsonContent.Create(body);
        var response = await client.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new OperatorApiException(OperatorFailure.Authentication, "Неверный логин или пароль, либо сеанс истёк."),
            HttpStatusCode.Forbidden => new OperatorApiException(OperatorFailure.Authorization, "Недостаточно полномочий."),
            HttpStatusCode.TooManyRequests => new OperatorApiException(OperatorFailure.RateLimited, "Слишком много запросов."),
            var code => new OperatorApiException(OperatorFailure.Server, $"Сервер ответил {(int)code}.")
        };
    }

    private async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await Send(method, path, body, ct);
        return await response.Content.ReadFromJsonAsync<T>(ct) ?? throw new InvalidOperationException(path);
    }

    private static string Catalog(Guid organization) => $"api/organizations/{organization:D}/catalog/";

    public Task<CatalogNodeInfo[]> CatalogNodes(Guid organization, CancellationToken ct) =>
        Send<CatalogNodeInfo[]>(HttpMethod.Get, Catalog(organization) + "nodes", null, ct);

    public Task<CatalogMemberInfo[]> CatalogMembers(Guid organization, CancellationToken ct) =>
        Send<CatalogMemberInfo[]>(HttpMethod.Get, Catalog(organization) + "members", null, ct);

    public Task<CatalogDeviceInfo[]> CatalogDevices(Guid organization, Guid? node, bool own, bool recent, int offset, CancellationToken ct) =>
        Send<CatalogDeviceInfo[]>(HttpMethod.Get, Catalog(organization) + $"devices?{(node is null ? "" : $"node={node:D}&")}own={own}&recent={recent}&offset={offset}", null, ct);

    public Task<CatalogNodeInfo> CreateCatalogNode(Guid organization, CatalogNodeRequest request, CancellationToken ct) =>
        Send<CatalogNodeInfo>(HttpMethod.Post, Catalog(organization) + "nodes", request, ct);

    public Task<CatalogInvitationInfo> CreateCatalogInvitation(Guid organization, CatalogInvitationRequest request, CancellationToken ct) =>
        Send<CatalogInvitationInfo>(HttpMethod.Post, Catalog(organization) + "enrollment", request, ct);

    public async Task RevokeCatalogInvitation(Guid organization, Guid invitation, CancellationToken ct) =>
        (await Send(HttpMethod.Delete, Catalog(organization) + $"enrollment/{invitation:D}", null, ct)).Dispose();

    public async Task SetCatalogAccess(Guid organization, Guid device, CatalogAccessRequest request, bool revoke, CancellationToken ct) =>
        (await Send(revoke ? HttpMethod.Delete : HttpMethod.Put, Catalog(organization) + $"devices/{device:D}/access", request, ct)).Dispose();

    public void Dispose() => client.Dispose();
}
