namespace RemoteControl.Shared;

public static class Protocol
{
    public const string HubPath = "/hub";
    public const int AgentIdLength = 8;

    /// <summary>
    /// Viewers and the agent for one machine share this group, so a frame or input sent to it
    /// reaches only that session; pass the normalised ID so that both sides build the same name.
    /// </summary>
    public static string SessionGroup(string agentId) => "session:" + agentId;

    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so "ab-12 cd" becomes "AB12CD"; null
    /// yields an empty string rather than throwing.
    /// </summary>
    public static string NormalizeId(string id) =>
        new string((id ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Method names the server invokes on connected clients; each value equals its constant name,
    /// so renaming a constant changes the name sent over the hub.
    /// </summary>
    public static class Client
    {
        public const string Frame = nameof(Frame);
        public const string Input = nameof(Input);
        public const string RequestKeyframe = nameof(RequestKeyframe);
        public const string AgentOffline = nameof(AgentOffline);
        public const string AgentOnline = nameof(AgentOnline);
        public const string ViewerCount = nameof(ViewerCount);
        public const string PasteClipboard = nameof(PasteClipboard);
        public const string CopyClipboard = nameof(CopyClipboard);
        public const string Clipboard = nameof(Clipboard);
        public const string ClipboardError = nameof(ClipboardError);
        public const string SelectMonitor = nameof(SelectMonitor);
        public const string MonitorList = nameof(MonitorList);
        public const string Cursor = nameof(Cursor);
        public const string InputState = nameof(InputState);
        public const string AgentList = nameof(AgentList);
        public const string Chat = nameof(Chat);
        public const string ChatHistory = nameof(ChatHistory);
    }

    /// <summary>
    /// Method names clients invoke on the hub; both sides must use the same string.
    /// </summary>
    public static class Server
    {
        public const string RegisterAgent = nameof(RegisterAgent);
        public const string ConnectToAgent = nameof(ConnectToAgent);
        /// <summary>
        /// Unlike its neighbours, this value differs from the constant name, so the hub method must
        /// stay "DisconnectFromAgent".
        /// </summary>
        public const string Disconnect = "DisconnectFromAgent";
        public const string SendFrame = nameof(SendFrame);
        public const string SendInput = nameof(SendInput);
        public const string PasteClipboard = nameof(PasteClipboard);
        public const string CopyClipboard = nameof(CopyClipboard);
        public const string SendClipboard = nameof(SendClipboard);
        public const string SendClipboardError = nameof(SendClipboardError);
        public const string SelectMonitor = nameof(SelectMonitor);
        public const string SendMonitorList = nameof(SendMonitorList);
        public const string SendCursor = nameof(SendCursor);
        public const string SendInputState = nameof(SendInputState);
        public const string GetAgentList = nameof(GetAgentList);
        public const string AuthenticateOperator = nameof(AuthenticateOperator);
        public const string LogoutOperator = nameof(LogoutOperator);
        public const string GetDormantMachines = nameof(GetDormantMachines);
        public const string RequestWake = nameof(RequestWake);
        public const string SendChat = nameof(SendChat);
    }
}

/// <summary>
/// A Wake of false leaves LaunchToken empty by default.
/// </summary>
public sealed class WakePollResponse
{
    public bool Wake { get; set; }
    public string LaunchToken { get; set; } = string.Empty;
}
