/*
 * Builds the agent's settings in three layers. The property initializers give the defaults. A JSON
 * file beside the executable replaces them as a whole when it parses. Command-line switches are
 * applied on top. Load then clamps each numeric value into its range and restores an empty server
 * URL, so a broken file or stray switches still yield a usable object. Source records whether the
 * file was taken, for the start log.
 */
using System;
using System.IO;
using RemoteControl.Shared;

namespace RemoteControl.Agent;

/// <summary>
/// Die Einstellungen des Copiloten. Ihre Quellen in aufsteigender Rangfolge:
/// einkompilierte <b>Vorgaben</b> → <b>agent.settings.json</b> neben der EXE →
/// <b>Kommandozeilenschalter</b>.
/// </summary>
public sealed class AgentSettings
{
    public string ServerUrl { get; set; } = AgentDefaults.ServerUrl;
    public int TargetFps { get; set; } = AgentDefaults.TargetFps;
    public int JpegQuality { get; set; } = AgentDefaults.JpegQuality;
    public int OutputIndex { get; set; }
    public bool AllowRemoteInput { get; set; }
    public string? AgentId { get; set; }

    /// <summary>
    /// Leerlauf-Zeitlimit in Minuten – 0 schaltet es ab; gesetzte Werte werden
    /// auf 1 bis 120 Minuten geklemmt.
    /// </summary>
    public int IdleTimeoutMinutes { get; set; } = AgentDefaults.IdleTimeoutMinutes;

    /// <summary>Woher die zuletzt übernommenen Werte stammen – fürs Startprotokoll.</summary>
    public string Source { get; private set; } = "einkompilierte Vorgaben";

    /// <summary>
    /// Trailing slashes are trimmed first, so a server URL ending in "/" still yields a single
    /// slash before "hub".
    /// </summary>
    public string HubUrl => ServerUrl.TrimEnd('/') + Protocol.HubPath;

    public static string SettingsFilePath =>
        Path.Combine(AppContext.BaseDirectory, AgentDefaults.SettingsFileName);

    /// <summary>
    /// Settings ermitteln: zuerst die Datei, dann die Kommandozeilenschalter.
    /// </summary>
    public static AgentSettings Load(string[] args)
    {
        var path = SettingsFilePath;
        var s = new AgentSettings();

        if (File.Exists(path))
        {
            try
            {
                // The file's object replaces the defaults as a whole. Properties missing from the
                // JSON keep their initializer values, because the deserializer builds a fresh
                // AgentSettings. Names match case-insensitively, and comments and trailing commas
                // are tolerated.
                var fromFile = System.Text.Json.JsonSerializer.Deserialize<AgentSettings>(
                    File.ReadAllText(path),
                    new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                        AllowTrailingCommas = true
                    });
                // A file holding only the JSON literal null deserializes to null without throwing,
                // hence the separate warning.
                if (fromFile != null)
                {
                    s = fromFile;
                    s.Source = path;
                }
                else
                    AgentLog.Warn($"{Path.GetFileName(path)} ist leer - es gelten die einkompilierten Vorgaben.");
            }
            catch (Exception ex)
            {
                AgentLog.Warn($"{Path.GetFileName(path)} konnte nicht gelesen werden " +
                              $"({ex.Message}) - es gelten die einkompilierten Vorgaben.");
                s = new AgentSettings();
            }
        }

        for (var i = 0; i < args.Length; i++)
        {
            // Only the switch name is lowercased, so "--FPS" works, but values such as the server
            // URL keep their case.
            switch (args[i].ToLowerInvariant())
            {
                case "--server" or "-s":
                    // A trailing "--server" with nothing after it keeps the current URL.
                    s.ServerUrl = Next(args, ref i) ?? s.ServerUrl;
                    break;
                // Next advances i before the parse is tested, so a non-numeric value is consumed
                // and ignored: "--fps abc --allow-input" leaves TargetFps alone and still reads
                // "--allow-input".
                case "--fps" when int.TryParse(Next(args, ref i), out var fps):
                    s.TargetFps = fps;
                    break;
                case "--quality" or "-q" when int.TryParse(Next(args, ref i), out var quality):
                    s.JpegQuality = quality;
                    break;
                case "--output" or "-o" when int.TryParse(Next(args, ref i), out var output):
                    s.OutputIndex = output;
                    break;
                case "--id":
                    // Unlike --server, a trailing "--id" without a value sets AgentId to null.
                    s.AgentId = Next(args, ref i);
                    break;
                case "--no-input":
                    s.AllowRemoteInput = false;
                    break;
                case "--allow-input":
                    s.AllowRemoteInput = true;
                    break;
                case "--idle-timeout" when int.TryParse(Next(args, ref i), out var minutes):
                    s.IdleTimeoutMinutes = minutes;
                    break;
                case "--no-idle-timeout":
                    s.IdleTimeoutMinutes = 0;
                    break;
                // Unbekanntes wird stillschweigend ignoriert.
            }
        }

        // Clamping runs after both the file and the switches, so either source may be out of
        // range. "--fps 60" gives 30, a quality of 5 gives 10, and an idle timeout of 500 gives
        // 120 while -4 gives 0.
        if (string.IsNullOrWhiteSpace(s.ServerUrl))
            s.ServerUrl = AgentDefaults.ServerUrl;
        s.TargetFps = Math.Clamp(s.TargetFps, 1, 30);
        s.JpegQuality = Math.Clamp(s.JpegQuality, 10, 100);
        s.OutputIndex = Math.Max(0, s.OutputIndex);
        // 0 oder weniger bedeutet aus; gesetzte Werte werden auf 1 bis 120 Minuten geklemmt.
        if (s.IdleTimeoutMinutes > 0)
            s.IdleTimeoutMinutes = Math.Clamp(s.IdleTimeoutMinutes, 1, 120);
        else
            s.IdleTimeoutMinutes = 0;
        return s;
    }

    /// <summary>
    /// Returns the following argument and moves i onto it, or returns null with i unchanged when
    /// the switch is last.
    /// </summary>
    private static string? Next(string[] args, ref int i)
        => i + 1 < args.Length ? args[++i] : null;
}
