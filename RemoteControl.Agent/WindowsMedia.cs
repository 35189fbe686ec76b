// The agent's Windows screen-media helpers for the machine mode: the input desktop a session
// was captured on, the supervisor's stop signal and the diagnostic log.
using System.Runtime.InteropServices;

namespace RemoteControl.Media.Windows;

public enum ScreenDiagnosticKind
{
    MachineSupervisorTakeover,
    MachineSupervisorExitSettled
}

/// <summary>Appends one line per event to a log file under the local application data folder.</summary>
public sealed class ScreenDiagnosticLog : IAsyncDisposable
{
    private readonly StreamWriter writer;
    private ScreenDiagnosticLog(StreamWriter writer) => this.writer = writer;

    public static ScreenDiagnosticLog? TryCreateForApplication(string application)
    {
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaDex", "Diagnostics");
            Directory.CreateDirectory(directory);
            return new(new StreamWriter(Path.Combine(directory, application + ".log"), append: true) { AutoFlush = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public Session ForSession(Guid session) => new(this, session);

    public ValueTask DisposeAsync() => writer.DisposeAsync();

    public readonly struct Session(ScreenDiagnosticLog log, Guid session)
    {
        public void Record(ScreenDiagnosticKind kind)
        {
            lock (log.writer) log.writer.WriteLine($"{DateTimeOffset.UtcNow:O} {session:D} {kind}");
        }
    }
}

/// <summary>The input desktop at capture time; a switch (logon, lock, UAC) no longer matches it.</summary>
public sealed class ServiceDesktopContext
{
    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformationW(nint handle, int index, char[] info, int length, out int needed);

    private readonly string name;
    public bool BeforeLogon { get; }

    private ServiceDesktopContext(string name, bool beforeLogon) { this.name = name; BeforeLogon = beforeLogon; }

    public static ServiceDesktopContext Capture(bool beforeLogon) =>
        new(InputDesktopName() ?? throw new InvalidDataException("MACHINE_DESKTOP_REQUIRED"), beforeLogon);

    public bool MatchesCurrentDesktop() => InputDesktopName() == name;

    private static string? InputDesktopName()
    {
        // 0x0001 = DESKTOP_READOBJECTS; UOI_NAME = 2.
        nint desktop = OpenInputDesktop(0, false, 0x0001);
        if (desktop == 0) return null;
        try
        {
            char[] buffer = new char[256];
            return GetUserObjectInformationW(desktop, 2, buffer, buffer.Length * 2, out _) ? new string(buffer).TrimEnd('\0') : null;
        }
        finally { CloseDesktop(desktop); }
    }
}

/// <summary>Cancels the source when the supervisor signals the named event in DORLADEX_STOP_EVENT.</summary>
public static class ServiceStopSignal
{
    public static IDisposable? Attach(CancellationTokenSource stop)
    {
        string? name = Environment.GetEnvironmentVariable("DORLADEX_STOP_EVENT");
        if (string.IsNullOrEmpty(name) || !OperatingSystem.IsWindows() || !EventWaitHandle.TryOpenExisting(name, out EventWaitHandle? signal))
            return null;
        RegisteredWaitHandle wait = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => stop.Cancel(), null, Timeout.Infinite, true);
        return new Registration(wait, signal);
    }

    private sealed class Registration(RegisteredWaitHandle wait, EventWaitHandle signal) : IDisposable
    {
        public void Dispose() { wait.Unregister(null); signal.Dispose(); }
    }
}
