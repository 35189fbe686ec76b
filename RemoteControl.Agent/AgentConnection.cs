using Microsoft.AspNetCore.SignalR.Client;
using RemoteControl.Shared;

namespace RemoteControl.Agent;

/// <summary>What the agent window shows about the connection.</summary>
internal sealed record AgentStatus(AgentConnectionState State, string Title, string Detail);

/// <summary>
/// The agent's hub client: registers the agent under its ID, streams the screen to the session's
/// viewers, applies their input while it is allowed, and carries clipboard and chat.
/// </summary>
internal sealed class AgentConnection : IAsyncDisposable
{
    private readonly string _agentId;
    private readonly HubConnection _connection;
    private readonly InputInjector _injector = new();
    private readonly ScreenStreamer _streamer;
    private int _streaming;

    public event Action<AgentStatus>? StatusChanged;
    public event Action<int>? ViewerCountChanged;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<IReadOnlyList<ChatMessage>>? ChatHistoryReceived;

    public bool InputEnabled { get; private set; }

    public AgentConnection(AgentSettings settings, string agentId)
    {
        _agentId = Protocol.NormalizeId(agentId);
        InputEnabled = settings.AllowRemoteInput;
        _connection = new HubConnectionBuilder()
            .WithUrl(settings.HubUrl, options => options.HttpMessageHandlerFactory = handler =>
            {
                if (handler is HttpClientHandler client) AgentTls.Configure(client);
                return handler;
            })
            .WithAutomaticReconnect()
            .Build();
        _streamer = new ScreenStreamer(settings, _connection, _injector);

        _connection.On<int>(Protocol.Client.ViewerCount, count =>
        {
            _streamer.SetViewerCount(count);
            ViewerCountChanged?.Invoke(count);
        });
        _connection.On<InputMessage>(Protocol.Client.Input, input =>
        {
            if (InputEnabled) _injector.Apply(input);
        });
        _connection.On(Protocol.Client.RequestKeyframe, _streamer.RequestKeyframe);
        _connection.On<int>(Protocol.Client.SelectMonitor, async index =>
        {
            _streamer.SelectMonitor(index);
            await SendMonitorListAsync();
        });
        _connection.On(Protocol.Client.CopyClipboard, async () =>
        {
            try
            {
                ClipboardMessage? message = await ClipboardBridge.ReadAsync();
                if (message is not null) await _connection.InvokeAsync(Protocol.Server.SendClipboard, message);
            }
            catch (Exception ex) { await _connection.InvokeAsync(Protocol.Server.SendClipboardError, ex.Message); }
        });
        _connection.On<ClipboardMessage>(Protocol.Client.PasteClipboard, async message =>
        {
            try { await ClipboardBridge.WriteAsync(message); }
            catch (Exception ex) { await _connection.InvokeAsync(Protocol.Server.SendClipboardError, ex.Message); }
        });
        _connection.On<ChatMessage>(Protocol.Client.Chat, message => ChatReceived?.Invoke(message));
        _connection.On<ChatHistoryMessage>(Protocol.Client.ChatHistory, history => ChatHistoryReceived?.Invoke(history.Messages));

        _connection.Reconnecting += _ =>
        {
            Report(AgentConnectionState.Reconnecting, "Verbindung unterbrochen …", "Es wird erneut verbunden.");
            return Task.CompletedTask;
        };
        _connection.Reconnected += async _ => await RegisterAsync();
        _connection.Closed += error =>
        {
            if (error is not null)
                Report(AgentConnectionState.Error, "Verbindung verloren", error.Message);
            return Task.CompletedTask;
        };
    }

    public async Task ConnectAsync()
    {
        Report(AgentConnectionState.Connecting, "Verbindung wird hergestellt …", "Einen Moment bitte.");
        try
        {
            if (_connection.State == HubConnectionState.Disconnected) await _connection.StartAsync();
            await RegisterAsync();
            if (Interlocked.Exchange(ref _streaming, 1) == 0) _streamer.Start();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Verbindung fehlgeschlagen: " + ex.Message);
            Report(AgentConnectionState.Error, "Keine Verbindung zum Server", ex.Message);
        }
    }

    private async Task RegisterAsync()
    {
        await _connection.InvokeAsync(Protocol.Server.RegisterAgent, _agentId);
        await _connection.InvokeAsync(Protocol.Server.SendInputState, InputEnabled);
        await SendMonitorListAsync();
        Report(AgentConnectionState.Connected, "Verbunden", "Geben Sie Ihrem Betreuer die ID " + _agentId + ".");
    }

    private async Task SendMonitorListAsync()
    {
        IReadOnlyList<MonitorInfo> monitors;
        try { monitors = DesktopDuplicator.ListMonitors(); }
        catch (Exception ex)
        {
            AgentLog.Warn("Monitore konnten nicht ermittelt werden: " + ex.Message);
            return;
        }
        await _connection.InvokeAsync(Protocol.Server.SendMonitorList,
            new MonitorListMessage { ActiveIndex = _streamer.ActiveMonitorIndex, Monitors = [.. monitors] });
    }

    public void SetInputEnabled(bool enabled)
    {
        InputEnabled = enabled;
        if (_connection.State == HubConnectionState.Connected)
            _ = _connection.InvokeAsync(Protocol.Server.SendInputState, enabled);
    }

    public async Task<bool> TrySendChatAsync(string text)
    {
        if (_connection.State != HubConnectionState.Connected) return false;
        try
        {
            await _connection.InvokeAsync(Protocol.Server.SendChat, text);
            return true;
        }
        catch (Exception ex)
        {
            AgentLog.Warn("Chat konnte nicht gesendet werden: " + ex.Message);
            return false;
        }
    }

    /// <summary>Closes the hub connection; manual marks a disconnect the user asked for.</summary>
    public async Task DisconnectAsync(bool manual)
    {
        await _connection.StopAsync();
        _streamer.SetViewerCount(0);
        ViewerCountChanged?.Invoke(0);
        Report(AgentConnectionState.Disconnected, "Getrennt",
            manual ? "Sie haben die Verbindung getrennt." : "Die Verbindung wurde beendet.");
    }

    private void Report(AgentConnectionState state, string title, string detail) =>
        StatusChanged?.Invoke(new AgentStatus(state, title, detail));

    public async ValueTask DisposeAsync()
    {
        await _streamer.DisposeAsync();
        await _connection.DisposeAsync();
    }
}
