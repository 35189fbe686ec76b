using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteControl.Agent;
using RemoteControl.Operator.Client;
using RemoteControl.Shared;

namespace RemoteControl.Tests;

[Collection(nameof(StandInServer))]
public sealed class ServerJobTests(StandInServer server)
{
    private const string Login = "admin@example.test", Password = "admin-pass";

    private async Task<(OperatorSession Session, Guid Organization, CatalogNodeInfo Site)> Catalog()
    {
        var (session, organizations) = await OperatorSession.SignIn(server.Address, Login, Password, default);
        var org = organizations.Single(o => o.Role == OrganizationRole.Administrator).OrganizationId;
        var client = await session.CreateCatalogNode(org, new(null, CatalogNodeKind.Client, "Клиент"), default);
        var site = await session.CreateCatalogNode(org, new(client.Id, CatalogNodeKind.Site, "Офис"), default);
        return (session, org, site);
    }

    [Fact]
    public async Task OperatorSessionCarriesOutEachCatalogAction()
    {
        var (session, org, site) = await Catalog();
        Assert.Contains(await session.CatalogNodes(org, default), n => n.Id == site.Id && n.Kind == CatalogNodeKind.Site);
        await Assert.ThrowsAsync<OperatorApiException>(() => session.CreateCatalogNode(org, new(null, CatalogNodeKind.Site, "Без клиента"), default));
        var member = (await session.CatalogMembers(org, default)).Single();
        var invitation = await session.CreateCatalogInvitation(org, new(site.Id, member.Id, 8), default);
        Assert.Equal(43, invitation.Code.Length);
        await session.RevokeCatalogInvitation(org, invitation.Id, default);
        Assert.Null(await new SupportApiClient(server.Address.ToString()).EnrollAsync(invitation.Code, "revoked"));

        invitation = await session.CreateCatalogInvitation(org, new(site.Id, member.Id, 2), default);
        Assert.NotNull(await new SupportApiClient(server.Address.ToString()).EnrollAsync(invitation.Code, "pc-catalog"));
        var device = (await session.CatalogDevices(org, site.Id, false, false, 0, default)).Single();
        Assert.Equal("pc-catalog", device.Hostname);
        Assert.True(device.CanControl);
        await session.SetCatalogAccess(org, device.DeviceId, new(member.Id, 8), true, default);
        Assert.False((await session.CatalogDevices(org, site.Id, false, false, 0, default)).Single().CanControl);
        await session.SetCatalogAccess(org, device.DeviceId, new(member.Id, 8), false, default);
        Assert.True((await session.CatalogDevices(org, site.Id, false, false, 0, default)).Single().CanControl);
        Assert.Contains(await session.CatalogDevices(org, null, false, false, 0, default), d => d.DeviceId == device.DeviceId);

        invitation = await session.CreateCatalogInvitation(org, new(null, member.Id, 2), default);
        Assert.NotNull(await new SupportApiClient(server.Address.ToString()).EnrollAsync(invitation.Code, "pc-own"));
        Assert.Contains(await session.CatalogDevices(org, null, true, false, 0, default), d => d.Hostname == "pc-own");
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAsAuthentication()
    {
        var error = await Assert.ThrowsAsync<OperatorApiException>(() => OperatorSession.SignIn(server.Address, Login, "wrong", default));
        Assert.Equal(OperatorFailure.Authentication, error.Failure);
        Assert.Null(await new SupportApiClient(server.Address.ToString()).LoginAsync(Login, "wrong"));
    }

    [Fact]
    public async Task SupportApiClientLogsInListsEnrollsAndRequestsASession()
    {
        var (session, org, site) = await Catalog();
        var code = (await session.CreateCatalogInvitation(org, new(site.Id, Guid.Empty, CatalogEnrollmentMode.Archive), default)).Code;
        var api = new SupportApiClient(server.Address.ToString());
        var staff = await api.LoginAsync(Login, Password);
        Assert.Equal("admin", staff!.Role);
        var enrolled = await api.EnrollAsync(code, "pc-support");
        Assert.Null(await api.EnrollAsync(code, "again"));
        Assert.Contains(await api.ListDevicesAsync(), d => d.Id == enrolled!.DeviceId && d.Name == "pc-support");
        var grant = await api.RequestSessionAsync(enrolled!.DeviceId);
        Assert.Equal(enrolled.DeviceId, grant!.DeviceId);
        Assert.Null(await api.RequestSessionAsync(-1));
    }

    [Fact]
    public async Task EnrollmentWindowRoutesSignInAndRegisterThisComputer()
    {
        using var client = new HttpClient { BaseAddress = server.Address };
        async Task<string> Csrf() => (await client.GetFromJsonAsync<JsonElement>("api/auth/csrf")).GetProperty("requestToken").GetString()!;
        using var login = new HttpRequestMessage(HttpMethod.Post, "api/auth/login") { Content = JsonContent.Create(new { login = Login, password = Password }) };
        login.Headers.Add("X-CSRF-TOKEN", await Csrf());
        (await client.SendAsync(login)).EnsureSuccessStatusCode();
        var me = await client.GetFromJsonAsync<JsonElement>("api/auth/me");
        Assert.Equal(1, me.GetProperty("organizations")[0].GetProperty("role").GetInt32());
        using var register = new HttpRequestMessage(HttpMethod.Post, "api/assistance/register-my-agent") { Content = JsonContent.Create(new CatalogInvitationRequest(null, Guid.Empty, CatalogEnrollmentMode.Archive)) };
        register.Headers.Add("X-CSRF-TOKEN", await Csrf());
        var token = (await (await client.SendAsync(register)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        Assert.Equal(43, token!.Length);
        using var forged = new HttpRequestMessage(HttpMethod.Post, "api/assistance/register-my-agent");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.SendAsync(forged)).StatusCode);
    }

    [Fact]
    public async Task AgentConnectionRegistersCountsViewersChatsAndTogglesInput()
    {
        var settings = AgentSettings.Load(["--server", server.Address.ToString(), "--no-input"]);
        await using var agent = new AgentConnection(settings, "1234-5678");
        var statuses = new List<AgentConnectionState>();
        var viewers = new TaskCompletionSource<int>();
        var chat = new TaskCompletionSource<ChatMessage>();
        agent.StatusChanged += s => statuses.Add(s.State);
        agent.ViewerCountChanged += n => { if (n > 0) viewers.TrySetResult(n); };
        agent.ChatReceived += m => chat.TrySetResult(m);
        await agent.ConnectAsync();
        Assert.Equal(AgentConnectionState.Connected, statuses.Last());

        await using var viewer = new HubConnectionBuilder().WithUrl(new Uri(server.Address, Protocol.HubPath)).Build();
        var input = new TaskCompletionSource<bool>();
        var fromAgent = new TaskCompletionSource<ChatMessage>();
        viewer.On<bool>(Protocol.Client.InputState, input.SetResult);
        viewer.On<ChatMessage>(Protocol.Client.Chat, fromAgent.SetResult);
        await viewer.StartAsync();
        Assert.True(await viewer.InvokeAsync<bool>(Protocol.Server.ConnectToAgent, "12345678"));
        Assert.Equal(1, await viewers.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        await viewer.InvokeAsync(Protocol.Server.SendChat, "Hallo");
        Assert.False((await chat.Task.WaitAsync(TimeSpan.FromSeconds(10))).FromAgent);
        Assert.True(await agent.TrySendChatAsync("Danke"));
        Assert.True((await fromAgent.Task.WaitAsync(TimeSpan.FromSeconds(10))).FromAgent);

        Assert.False(agent.InputEnabled);
        agent.SetInputEnabled(true);
        Assert.True(await input.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        await agent.DisconnectAsync(true);
        Assert.False(await agent.TrySendChatAsync("weg"));
        Assert.Equal(AgentConnectionState.Disconnected, statuses.Last());
    }

    [Fact]
    public async Task ConsoleEnrollmentEndsWithItsOwnMessageForBadInput()
    {
        Assert.Equal(2, await AgentConsole.RunAsync(["--server", "http://localhost/"]));
        Assert.Equal(2, await AgentConsole.RunAsync(["--server", "https://localhost/path"]));
        Assert.Equal(2, await AgentConsole.RunAsync(["--server", "https://localhost/?q=1"]));
        var identity = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "identity.json");
        Assert.Equal(2, await AgentConsole.RunAsync(["register", "--server", "https://localhost/", "--identity", identity], false, ""));
    }
}
