// Stand-in for the remote-control server's SignalR hub: relays frames, input, clipboard and chat
// between one agent and its viewers in Protocol.SessionGroup, keeping state in memory.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using RemoteControl.Shared;

namespace RemoteControl.Stubs;

public sealed class StandInHub(StandInState state) : Hub
{
    private static readonly ConcurrentDictionary<string, string> Agents = new();          // agent id -> connection
    private static readonly ConcurrentDictionary<string, string> Viewing = new();         // viewer connection -> agent id
    private static readonly ConcurrentDictionary<string, List<ChatMessage>> Chats = new();

    private string? OwnAgent => Agents.FirstOrDefault(a => a.Value == Context.ConnectionId).Key;
    private string? Session => OwnAgent ?? (Viewing.TryGetValue(Context.ConnectionId, out var id) ? id : null);
    private int Viewers(string id) => Viewing.Values.Count(v => v == id);

    public async Task RegisterAgent(string agentId)
    {
        var id = Protocol.NormalizeId(agentId);
        Agents[id] = Context.ConnectionId;
        await Groups.AddToGroupAsync(Context.ConnectionId, Protocol.SessionGroup(id));
        await Clients.Caller.SendAsync(Protocol.Client.ViewerCount, Viewers(id));
        await Clients.Caller.SendAsync(Protocol.Client.ChatHistory, new ChatHistoryMessage { Messages = History(id) });
        await Clients.OthersInGroup(Protocol.SessionGroup(id)).SendAsync(Protocol.Client.AgentOnline, id);
    }

    public async Task<bool> ConnectToAgent(string agentId)
    {
        var id = Protocol.NormalizeId(agentId);
        state.OfferConnection(Context.GetHttpContext(), id);
        if (!Agents.TryGetValue(id, out var agent)) return false;
        Viewing[Context.ConnectionId] = id;
        await Groups.AddToGroupAsync(Context.ConnectionId, Protocol.SessionGroup(id));
        await Clients.Client(agent).SendAsync(Protocol.Client.ViewerCount, Viewers(id));
        await Clients.Caller.SendAsync(Protocol.Client.ChatHistory, new ChatHistoryMessage { Messages = History(id) });
        await Clients.Client(agent).SendAsync(Protocol.Client.RequestKeyframe);
        return true;
    }

    [HubMethodName(Protocol.Server.Disconnect)]
    public async Task DisconnectFromAgent()
    {
        if (!Viewing.TryRemove(Context.ConnectionId, out var id)) return;
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, Protocol.SessionGroup(id));
        if (Agents.TryGetValue(id, out var agent)) await Clients.Client(agent).SendAsync(Protocol.Client.ViewerCount, Viewers(id));
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await DisconnectFromAgent();
        if (OwnAgent is { } id && Agents.TryRemove(id, out _))
            await Clients.Group(Protocol.SessionGroup(id)).SendAsync(Protocol.Client.AgentOffline, id);
    }

    private Task ToViewers(string method, object? value) =>
        OwnAgent is { } id ? Clients.OthersInGroup(Protocol.SessionGroup(id)).SendAsync(method, value) : Task.CompletedTask;

    private Task ToAgent(string method, params object?[] values) =>
        Session is { } id && Agents.TryGetValue(id, out var agent) ? Clients.Client(agent).SendCoreAsync(method, values) : Task.CompletedTask;

    public Task SendFrame(FrameMessage frame) => ToViewers(Protocol.Client.Frame, frame);
    public Task SendCursor(CursorMessage cursor) => ToViewers(Protocol.Client.Cursor, cursor);
    public Task SendMonitorList(MonitorListMessage list) => ToViewers(Protocol.Client.MonitorList, list);
    public Task SendInputState(bool enabled) => ToViewers(Protocol.Client.InputState, enabled);
    public Task SendClipboard(ClipboardMessage message) => ToViewers(Protocol.Client.Clipboard, message);
    public Task SendClipboardError(string error) => ToViewers(Protocol.Client.ClipboardError, error);
    public Task SendInput(InputMessage input) => ToAgent(Protocol.Client.Input, input);
    public Task SelectMonitor(int index) => ToAgent(Protocol.Client.SelectMonitor, index);
    public Task CopyClipboard() => ToAgent(Protocol.Client.CopyClipboard);

    public Task PasteClipboard(ClipboardMessage message)
    {
        ClipboardLimits.EnsureWithinLimit(message.Files.Sum(f => (long)f.Data.Length) + (message.Text?.Length ?? 0) * 2L);
        return ToAgent(Protocol.Client.PasteClipboard, message);
    }

    public Task GetAgentList() => Clients.Caller.SendAsync(Protocol.Client.AgentList,
        new AgentListMessage { Agents = Agents.Keys.Select(id => new AgentInfo { Id = id, Viewers = Viewers(id) }).ToList() });

    public async Task SendChat(string text)
    {
        if (Session is not { } id || string.IsNullOrWhiteSpace(text)) return;
        var fromAgent = OwnAgent is not null;
        var message = new ChatMessage
        {
            Sender = fromAgent ? "Agent " + id : "Betreuer", Text = text.Length > ChatLimits.MaximumTextLength ? text[..ChatLimits.MaximumTextLength] : text,
            FromAgent = fromAgent, SentUtc = DateTime.UtcNow
        };
        var history = Chats.GetOrAdd(id, _ => []);
        lock (history)
        {
            history.Add(message);
            if (history.Count > ChatLimits.HistoryLength) history.RemoveAt(0);
        }
        await Clients.OthersInGroup(Protocol.SessionGroup(id)).SendAsync(Protocol.Client.Chat, message);
    }

    private static List<ChatMessage> History(string id)
    {
        var history = Chats.GetOrAdd(id, _ => []);
        lock (history) return [.. history];
    }
}
