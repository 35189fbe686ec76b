/*
 * Appends timestamped lines tagged info, warn or error to a log file under the local application
 * data folder. Writes are serialized by a lock within the process. Before each append, a file of
 * at least 512 KiB is moved to a ".1" file, replacing any older one. Every failure is swallowed.
 */
namespace RemoteControl.Agent;

/// <summary>
/// The agent has no console once it is installed for users (WinExe), so
/// diagnostics go to a small log file in the local application data folder.
/// </summary>
internal static class AgentLog
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvraTra", "agent.log");

    private static readonly object Sync = new();
    /// <summary>
    /// Requests a UTF-8 byte order mark, which is written only when the file is new.
    /// </summary>
    private static readonly System.Text.UTF8Encoding FileEncoding = new(encoderShouldEmitUTF8Identifier: true);
    /// <summary>
    /// 524,288 bytes; the check runs before each append, so the file can exceed the limit by one
    /// line.
    /// </summary>
    private const long MaximumBytes = 512 * 1024;

    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    public static void Error(string message) => Write("error", message);

    private static void Write(string level, string message)
    {
        // Timestamps use local time, not UTC.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                Rotate();
                File.AppendAllText(FilePath, line + Environment.NewLine, FileEncoding);
            }
        }
        catch
        {
            // Logging must never take the agent down.
        }
    }

    private static void Rotate()
    {
        var info = new FileInfo(FilePath);
        if (!info.Exists || info.Length < MaximumBytes) return;
        var previous = FilePath + ".1";
        // Only one previous file is kept, so the logs on disk total at most about twice the limit.
        File.Delete(previous);
        File.Move(FilePath, previous);
    }
}
