/*
 * Authorizes managed-profile screen sessions in one of two ways: against a policy returned per
 * offer by a central-policy delegate, or against a local policy file bound to the current Windows
 * user and agent identity. The constructor picks the mode: with a delegate it reads no file and
 * starts no watcher; otherwise it reads the policy and watches its file, revoking on any change.
 * Authorize sets a tick deadline capped at two hours, ConfirmExtension moves it, and IsValid gates
 * the session. The revoked flag is never cleared, so once revoked the instance stays invalid.
 */
using System.Diagnostics;
using System.Security.Principal;
using RemoteControl.Media.Windows;
using RemoteControl.Shared;
using RemoteControl.Updates;

namespace RemoteControl.Agent;

internal sealed class ManagedSessionAuthority : IDisposable
{
    private readonly ManagedDesktopPolicy? policy;
    private readonly FileSystemWatcher? watcher;
    private long deadline;
    private int revoked;
    private readonly Func<ConnectionOffer, CancellationToken, Task<ManagedAgentPolicy?>>? centralPolicy;

    public ManagedSessionAuthority(string identityPath, LocalAgentIdentity identity,
        Func<ConnectionOffer, CancellationToken, Task<ManagedAgentPolicy?>>? centralPolicy = null)
    {
        this.centralPolicy = centralPolicy;
        if (centralPolicy is not null) return;
        policy = Read(identityPath, identity);
        if (policy is null) return;
        string path = ManagedAccessPolicyStore.PolicyPath(policy.OwnerSid, identityPath);
        watcher = new(Path.GetDirectoryName(path)!, Path.GetFileName(path))
        { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.Security };
        watcher.Changed += (_, _) => Revoke(); watcher.Deleted += (_, _) => Revoke();
        watcher.Created += (_, _) => Revoke(); watcher.Renamed += (_, _) => Revoke();
        watcher.Error += (_, _) => Revoke(); watcher.EnableRaisingEvents = true;
        // Re-reads after the watcher is running. If the file changed between the first read and
        // enabling events, the second read differs and the authority starts out revoked.
        if (Read(identityPath, identity) != policy) Revoke();
    }

    public static ManagedDesktopPolicy? Read(string path, LocalAgentIdentity identity)
    {
        try
        {
            string sid = WindowsIdentity.GetCurrent().User!.Value;
            var policy = ManagedAccessPolicyStore.Read(sid, path);
            // The == true test folds a missing policy and a failed match into null; the policy is
            // kept only when it matches this user SID, the path and every identity field.
            return policy?.Matches(sid, path, identity.ServerUri, identity.OrganizationId,
                identity.DeviceId, identity.CredentialId, identity.KeyName) == true ? policy : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException
            or System.Security.SecurityException) { return null; }
    }

    public async Task<bool> Authorize(ConnectionOffer offer, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Only the deadline is reset here, not the revoked flag, so a watcher event or a lost
        // desktop keeps failing later offers.
        Interlocked.Exchange(ref deadline, 0);
        if (centralPolicy is not null)
        {
            var central = await centralPolicy(offer, ct);
            // Every central field must equal the offer's participants, and the authorization
            // generation must equal the offer's managed policy id. A null generation or an empty
            // authorization id is refused even when the offer carries the same value.
            if (central is null || !central.Effective.CanConnectWithoutConsent
                || central.Effective.Version < 1 || central.OrganizationId != offer.Participants.OrganizationId
                || central.DeviceId != offer.Participants.DeviceId
                || central.CredentialId != offer.Participants.CredentialId
                || central.AgentInstanceId != offer.Participants.AgentInstanceId
                || central.AuthorizationId != offer.Participants.AgentAuthorizationId
                || central.AuthorizationId == Guid.Empty
                || central.AuthorizationGeneration is null
                || central.AuthorizationGeneration != offer.ManagedPolicyId
                || central.ExpiresUtc <= DateTimeOffset.UtcNow
                || !ConnectionProtocol.IsManagedProfile(offer.Profile) || offer.OneTimeAssistance
                || offer.SessionExpiresUtc is null || offer.SessionExpiresUtc <= DateTimeOffset.UtcNow)
                return false;
            var exact = offer.SessionExpiresUtc.Value;
            // Caps the window at two hours: a session expiring in 3 h gets 7,200 s of ticks, and
            // one expiring in 30 min gets 1,800 s.
            Interlocked.Exchange(ref deadline, Stopwatch.GetTimestamp()
                + (long)(Math.Min((exact - DateTimeOffset.UtcNow).TotalSeconds,
                    TimeSpan.FromHours(2).TotalSeconds) * Stopwatch.Frequency));
            return IsValid();
        }
        if (policy is null || Volatile.Read(ref revoked) != 0
            || !ConnectionProtocol.IsManagedProfile(offer.Profile)
            || offer.ManagedPolicyId != policy.PolicyId
            || offer.Participants.OrganizationId != policy.OrganizationId
            || offer.Participants.DeviceId != policy.DeviceId
            || offer.Participants.CredentialId != policy.CredentialId
            || offer.OneTimeAssistance || offer.SessionExpiresUtc is null
            || offer.SessionExpiresUtc <= DateTimeOffset.UtcNow)
            return false;
        var exactLocal = offer.SessionExpiresUtc.Value;
        Interlocked.Exchange(ref deadline, Stopwatch.GetTimestamp()
            + (long)(Math.Min((exactLocal - DateTimeOffset.UtcNow).TotalSeconds,
                TimeSpan.FromHours(2).TotalSeconds) * Stopwatch.Frequency));
        return IsValid();
    }

    public bool IsValid()
    {
        if (Volatile.Read(ref revoked) != 0 || Stopwatch.GetTimestamp() >= Volatile.Read(ref deadline))
            return false;
        // Losing the user desktop revokes for good, not just for this call.
        if (!UserDesktopAccess.IsAvailable()) { Revoke(); return false; }
        return true;
    }

    public Task<bool> AuthorizeExtension(ConnectionExtensionOffer offer, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(IsValid());
    }

    public void ConfirmExtension(DateTimeOffset expiry)
    {
        // An extension is applied only to a still-valid session. A failed check, or an expiry
        // already past, revokes instead of leaving the old deadline.
        if (!IsValid() || expiry <= DateTimeOffset.UtcNow)
        {
            Revoke();
            return;
        }
        // Caps at 125 minutes, so a requested expiry 4 h away yields a deadline 7,500 s from now.
        Interlocked.Exchange(ref deadline, Stopwatch.GetTimestamp()
            + (long)(Math.Min((expiry - DateTimeOffset.UtcNow).TotalSeconds,
                TimeSpan.FromMinutes(125).TotalSeconds) * Stopwatch.Frequency));
    }

    public void Revoke()
    {
        Interlocked.Exchange(ref revoked, 1);
        Interlocked.Exchange(ref deadline, 0);
    }

    public void Dispose()
    {
        Revoke();
        watcher?.Dispose();
    }
}
