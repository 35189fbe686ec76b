/*
 * Supplies a persistent eight-digit agent ID. LoadOrCreate reads the stored file, normalizes its
 * text through Protocol.NormalizeId, and accepts the result only if it is eight characters long.
 * Otherwise a new ID is drawn from the cryptographic random generator and written to the file. If
 * writing fails, a warning is logged and the new ID is still returned for this run.
 */
using System.Security.Cryptography;
using RemoteControl.Shared;

namespace RemoteControl.Agent;

/// <summary>
/// The agent keeps one ID across restarts and shows it to the user, who may then
/// read it to a helper or enter it in the viewer. It is created once, randomly,
/// and stored in the local application data folder.
/// </summary>
public static class AgentIdStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvraTra", "agent-id.txt");

    public static string LoadOrCreate()
    {
        var path = FilePath;
        if (File.Exists(path))
        {
            var id = Protocol.NormalizeId(File.ReadAllText(path));
            // An empty or malformed file fails this check and is overwritten with a newly
            // generated ID.
            if (id.Length == Protocol.AgentIdLength) return id;
        }
        var generated = Generate();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, generated);
        }
        catch (Exception ex)
        {
            // The ID is not persisted, so the next start will generate a different one.
            AgentLog.Warn($"ID konnte nicht gespeichert werden ({path}): {ex.Message}");
        }
        return generated;
    }

    private static string Generate()
    {
        // First digit 1-9 keeps a round trip through a spreadsheet from reading
        // the ID as a number with the leading zero dropped.
        var digits = new char[Protocol.AgentIdLength];
        // GetInt32(9) returns 0 to 8, so the first character is '1' to '9'; the other seven are
        // '0' to '9', giving 90,000,000 possible IDs.
        digits[0] = (char)('1' + RandomNumberGenerator.GetInt32(9));
        for (var i = 1; i < digits.Length; i++)
            digits[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        return new string(digits);
    }

    /// <summary>Where the agent keeps its ID, for support documentation.</summary>
    public static string StoragePath => FilePath;
}
