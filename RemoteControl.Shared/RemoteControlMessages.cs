using System.Security.Cryptography;
using System.Text;

namespace RemoteControl.Shared;

public static class ClipboardLimits
{
    public const int MaximumPayloadBytes = 24 * 1024 * 1024;

    /// <summary>
    /// Anything up to and including 24 MiB passes; above that, the message shows the size in MB to
    /// one decimal place.
    /// </summary>
    public static void EnsureWithinLimit(long bytes)
    {
        if (bytes <= MaximumPayloadBytes) return;
        throw new InvalidOperationException(
            $"Die Zwischenablage ist mit {(bytes / 1024d / 1024d):F1} MB zu gross. " +
            $"Uebertragen werden koennen hoechstens {MaximumPayloadBytes / 1024 / 1024} MB.");
    }
}

public static class DeviceAuthentication
{
    /// <summary>
    /// Accepts exactly 32 hex digits in either case; null fails the pattern and returns false.
    /// </summary>
    public static bool IsMachineId(string value) =>
        value is { Length: 32 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// The string to sign is the method, the host path with a lower-cased machine ID, the timestamp
    /// and the nonce, one per line, so the same machine gives the same text whatever case the
    /// caller used.
    /// </summary>
    public static string Canonical(string machineId, long timestamp, string nonce) =>
        $"GET\n{Wake.HostPath(machineId.ToLowerInvariant())}\n{timestamp}\n{nonce}";
}

public static class Wake
{
    public const string BasePath = "/wake";
    public const string TimestampHeader = "X-C4RemoteDesk-Timestamp";
    public const string NonceHeader = "X-C4RemoteDesk-Nonce";
    public const string SignatureHeader = "X-C4RemoteDesk-Signature";
    public static string HostPath(string machineId) => $"{BasePath}/host/{machineId}";
    public static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan OfflineAfter = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan AuthenticationWindow = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan LaunchTokenLifetime = TimeSpan.FromMinutes(3);
}

public sealed class DormantMachine
{
    public string Id { get; set; } = string.Empty;
    public string ComputerName { get; set; } = string.Empty;
    public bool WakePending { get; set; }
}

public sealed class DormantMachineListMessage
{
    public List<DormantMachine> Machines { get; set; } = new();
}

public static class AccessKey
{
    public const string HeaderName = "X-C4RemoteDesk-Key";
    public const string Value = "YOUR_ACCESS_KEY";
    private static readonly byte[] Expected = Encoding.UTF8.GetBytes(Value);

    /// <summary>
    /// Null or empty is rejected before any comparison. A length mismatch returns early and so
    /// reveals only the length; equal-length keys are compared in constant time.
    /// </summary>
    public static bool Matches(string? provided)
    {
        if (string.IsNullOrEmpty(provided)) return false;
        var actual = Encoding.UTF8.GetBytes(provided);
        return actual.Length == Expected.Length && CryptographicOperations.FixedTimeEquals(Expected, actual);
    }
}

public enum InputKind
{
    MouseMove,
    MouseDown,
    MouseUp,
    MouseWheel,
    KeyDown,
    KeyUp
}

public class InputMessage
{
    public InputKind Kind { get; set; }
    /// <summary>
    /// Nx and Ny are normalised coordinates, presumably fractions of the selected monitor's size.
    /// </summary>
    public double Nx { get; set; }
    public double Ny { get; set; }
    public int Button { get; set; }
    public int WheelDelta { get; set; }
    public int VkCode { get; set; }
}

public sealed class ClipboardMessage
{
    public string? Text { get; set; }
    public List<ClipboardFile> Files { get; set; } = new();
}

public sealed class MonitorListMessage
{
    public int ActiveIndex { get; set; }
    public List<MonitorInfo> Monitors { get; set; } = new();
}

public sealed class AgentListMessage
{
    public List<AgentInfo> Agents { get; set; } = new();
}

public static class ChatLimits
{
    public const int MaximumTextLength = 2000;
    public const int MaximumSenderLength = 40;
    /// <summary>
    /// Number of messages kept and sent in a ChatHistoryMessage.
    /// </summary>
    public const int HistoryLength = 200;
}

public sealed class ChatHistoryMessage
{
    public List<ChatMessage> Messages { get; set; } = new();
}
