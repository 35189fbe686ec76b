namespace RemoteControl.Shared;

/// <summary>One copied file inside a <see cref="ClipboardMessage"/>.</summary>
public sealed class ClipboardFile
{
    public string Name { get; set; } = string.Empty;
    public byte[] Data { get; set; } = [];
}

/// <summary>A monitor the agent can stream, in virtual-desktop pixels.</summary>
public sealed class MonitorInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>An agent registered on the hub, as listed for operators.</summary>
public sealed class AgentInfo
{
    public string Id { get; set; } = string.Empty;
    public int Viewers { get; set; }
}

/// <summary>One chat line between the agent's user and the operators.</summary>
public sealed class ChatMessage
{
    public string Sender { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public bool FromAgent { get; set; }
    public DateTime SentUtc { get; set; }
}

/// <summary>The pointer shape as top-down BGRA with its hotspot.</summary>
public sealed class CursorMessage
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int HotspotX { get; set; }
    public int HotspotY { get; set; }
    public byte[] Bgra { get; set; } = [];
}

/// <summary>A JPEG of the whole screen (keyframe) or of one changed rectangle.</summary>
public sealed class FrameMessage
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsKeyframe { get; set; }
    public byte[] Jpeg { get; set; } = [];
}
