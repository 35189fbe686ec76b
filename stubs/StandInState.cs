// Stand-in for the remote-control server's store: users, organizations, catalog nodes, devices,
// invitations and connection offers, kept in memory for the life of the process.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using RemoteControl.Shared;

namespace RemoteControl.Stubs;

public sealed class StandInUser(Guid id, string login, string password, string displayName)
{
    public Guid Id { get; } = id;
    public string Login { get; } = login;
    public string Password { get; } = password;
    public string DisplayName { get; } = displayName;
}

public sealed class StandInDevice
{
    public Guid Id { get; } = Guid.NewGuid();
    public long Number { get; init; }
    public Guid OrganizationId { get; init; }
    public Guid? NodeId { get; init; }
    public string Hostname { get; init; } = "";
    public string DisplayId { get; } = (10000000 + RandomNumberGenerator.GetInt32(90000000)).ToString();
    public Guid CredentialId { get; } = Guid.NewGuid();
    public byte[]? PublicKey { get; init; }
    public DateTimeOffset LastSeen { get; set; }
    public ConcurrentDictionary<Guid, DateTimeOffset> Access { get; } = new();
    public ConcurrentDictionary<Guid, bool?> Answers { get; } = new();
    public Channel<ConnectionOffer> Offers { get; } = Channel.CreateUnbounded<ConnectionOffer>();
    public bool Online => LastSeen > DateTimeOffset.UtcNow.AddSeconds(-60);
}

public sealed record StandInInvitation(Guid Id, string Code, Guid OrganizationId, Guid? NodeId, Guid MemberId, int AccessHours,
    DateTimeOffset ExpiresUtc, DateTimeOffset AccessExpiresUtc);

public sealed class StandInState
{
    public const string SessionCookie = "rc-session";
    public Guid ServerId { get; } = Guid.NewGuid();
    public Guid OrganizationId { get; } = Guid.NewGuid();
    public string OrganizationName { get; } = "Демо-организация";
    public StandInUser Administrator { get; }
    public ConcurrentDictionary<string, StandInUser> Sessions { get; } = new();
    public ConcurrentDictionary<string, bool> CsrfTokens { get; } = new();
    public List<CatalogNodeInfo> Nodes { get; } = [];
    public List<StandInDevice> Devices { get; } = [];
    public ConcurrentDictionary<string, StandInInvitation> Invitations { get; } = new();
    public ConcurrentDictionary<Guid, HashSet<Guid>> Recent { get; } = new();
    private long deviceNumber;

    public StandInState(IConfiguration configuration) =>
        Administrator = new(Guid.NewGuid(), configuration["StandIn:Login"] ?? "admin@example.test",
            configuration["StandIn:Password"] ?? "admin-pass", "Администратор");

    public static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));
    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public StandInUser? User(HttpContext? context)
    {
        if (context is null) return null;
        string? token = context.Request.Cookies[SessionCookie];
        string header = context.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ")) token = header[7..];
        return token is not null && Sessions.TryGetValue(token, out var user) ? user : null;
    }

    public StandInInvitation Invite(Guid organization, Guid? node, Guid member, int hours)
    {
        var now = DateTimeOffset.UtcNow;
        var invitation = new StandInInvitation(Guid.NewGuid(), NewToken(), organization, node, member, hours, now.AddMinutes(10), now.AddHours(hours));
        Invitations[invitation.Code] = invitation;
        return invitation;
    }

    /// <summary>Redeems a valid invitation code into a new device of its organization and site.</summary>
    public StandInDevice? Enroll(string token, string hostname, byte[]? publicKey)
    {
        if (!Invitations.TryRemove(token, out var invitation) || invitation.ExpiresUtc <= DateTimeOffset.UtcNow) return null;
        var device = new StandInDevice
        {
            Number = Interlocked.Increment(ref deviceNumber), OrganizationId = invitation.OrganizationId,
            NodeId = invitation.NodeId, Hostname = hostname, PublicKey = publicKey
        };
        if (invitation.AccessHours > 0) device.Access[invitation.MemberId] = invitation.AccessExpiresUtc;
        lock (Devices) Devices.Add(device);
        return device;
    }

    public bool CanControl(StandInDevice device, Guid member) =>
        device.Access.TryGetValue(member, out var until) && until > DateTimeOffset.UtcNow;

    /// <summary>An operator with access asks the device's present agent for a connection.</summary>
    public ConnectionOffer? OfferConnection(HttpContext? context, string displayId)
    {
        StandInDevice? device;
        lock (Devices) device = Devices.FirstOrDefault(d => d.DisplayId == displayId);
        if (User(context) is not { } user || device is null || !CanControl(device, user.Id)) return null;
        Recent.GetOrAdd(user.Id, _ => []).Add(device.Id);
        var offer = new ConnectionOffer(Guid.NewGuid(), "ScreenControlV2", OrganizationName, user.DisplayName,
            DateTimeOffset.UtcNow.AddMinutes(2), null, false, new(device.OrganizationId, device.Id, user.Id));
        device.Answers[offer.SessionId] = null;
        device.Offers.Writer.TryWrite(offer);
        return offer;
    }
}
