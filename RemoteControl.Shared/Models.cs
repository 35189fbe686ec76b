/*
 * Immutable records that carry the staff login, device list, device enrollment and session request
 * results returned by SupportApiClient.
 */
namespace RemoteControl.Shared;

public record StaffLogin(string Token, string Name, string Role);
public record DeviceEntry(long Id, string Name, bool Online, string? ClientName, string? PayStatus);
public record EnrollResult(long DeviceId, string DeviceSecret, long ClientId);
public record SessionGrant(long SessionId, string SessionToken, long DeviceId, string? RelayUrl);
