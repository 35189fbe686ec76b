namespace RemoteControl.Shared;

/// <summary>Node of an organization's device catalog: a client/department or a site below it.</summary>
public sealed record CatalogNodeInfo(Guid Id, Guid? ParentId, CatalogNodeKind Kind, string Name);

public enum CatalogNodeKind
{
    Client,
    Site
}

public sealed record CatalogNodeRequest(Guid? ParentId, CatalogNodeKind Kind, string Name);

/// <summary>
/// Access keeps the member's timed grant with the enrollment; Archive enrolls the device without one.
/// </summary>
public enum CatalogEnrollmentMode
{
    Access,
    Archive
}

/// <summary>Asks for a one-time enrollment code for a site (or own devices when NodeId is null).</summary>
public sealed record CatalogInvitationRequest
{
    [System.Text.Json.Serialization.JsonConstructor]
    public CatalogInvitationRequest(Guid? nodeId, Guid memberId, int accessHours, CatalogEnrollmentMode mode = CatalogEnrollmentMode.Access) =>
        (NodeId, MemberId, AccessHours, Mode) = (nodeId, memberId, accessHours, mode);

    public CatalogInvitationRequest(Guid? nodeId, Guid memberId, CatalogEnrollmentMode mode) : this(nodeId, memberId, 0, mode) { }

    public Guid? NodeId { get; }
    public Guid MemberId { get; }
    public int AccessHours { get; }
    public CatalogEnrollmentMode Mode { get; }
}

public sealed record CatalogInvitationInfo(Guid Id, string Code, DateTimeOffset ExpiresUtc, DateTimeOffset AccessExpiresUtc);

public sealed record CatalogAccessRequest(Guid MemberId, int Hours);

/// <summary>Who asks for a connection: organization, target device and the operator's membership.</summary>
public sealed record ConnectionParticipants(Guid OrganizationId, Guid DeviceId, Guid MemberId);

/// <summary>A connection an operator asks for; the agent answers it before DeadlineUtc.</summary>
public sealed record ConnectionOffer(Guid SessionId, string Profile, string OrganizationName, string OperatorName,
    DateTimeOffset DeadlineUtc, DateTimeOffset? SessionExpiresUtc, bool FileTransport, ConnectionParticipants Participants);

public static class ConnectionProtocol
{
    public static bool IsScreenProfile(string profile) =>
        profile is "ScreenViewV1" or "ScreenControlV1" or "ScreenControlV2" or "ScreenServiceV1";
}
