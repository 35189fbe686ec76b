using System.Text.Json.Serialization;

namespace RemoteControl.Shared;

/// <summary>
/// Every message carries a fixed "type" discriminator serialized alongside its constructor
/// properties.
/// </summary>
public record HostRegister(
    [property: JsonPropertyName("hostId")] string HostId,
    [property: JsonPropertyName("passwordHash")] string PasswordHash)
{ [JsonPropertyName("type")] public string Type => "host-register"; }

public record ConnectMessage(
    [property: JsonPropertyName("hostId")] string HostId,
    [property: JsonPropertyName("password")] string Password)
{ [JsonPropertyName("type")] public string Type => "connect"; }

public record ResolutionMessage(
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height)
{ [JsonPropertyName("type")] public string Type => "resolution"; }


public record KeyInput(
    [property: JsonPropertyName("kind")] string Kind,          // "text" | "press"
    [property: JsonPropertyName("text")] string? Text,         // for kind=text
    [property: JsonPropertyName("key")] string? Key,           // for kind=press: "enter"|"backspace"|"tab"|"escape"|...
    [property: JsonPropertyName("modifiers")] string[]? Modifiers // "ctrl"|"alt"|"shift"|"win"
)
{ [JsonPropertyName("type")] public string Type => "key-input"; }


public record InputBlockRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("blocked")] bool Blocked)
{ [JsonPropertyName("type")] public string Type => "input-block-request"; }
