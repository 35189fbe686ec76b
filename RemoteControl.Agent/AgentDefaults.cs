namespace RemoteControl.Agent;

/// <summary>
/// Zentrale Vorgabewerte des Agenten.
/// </summary>
internal static class AgentDefaults
{
    /// <summary>Standard-Server - keine manuelle .env-Pflege noetig.</summary>
    public const string ServerUrl = "https://remote.example";

    /// <summary>
    /// Capture rate cap per second, not a guaranteed frame rate.
    /// </summary>
    public const int TargetFps = 6;
    public const int JpegQuality = 70;
    public const int OutputIndex = 0;

    /// <summary>Steuerung bleibt aus, bis sie am Agenten freigegeben wird.</summary>
    public const bool AllowRemoteInput = false;

    /// <summary>
    /// Minutes; not read by the streamer itself.
    /// </summary>
    public const int IdleTimeoutMinutes = 3;

    public const string SettingsFileName = "agent.settings.json";
}
