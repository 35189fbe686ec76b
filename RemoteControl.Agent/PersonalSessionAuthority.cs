/*
 * Authorizes personal-profile screen sessions against a local policy file that belongs to the
 * current Windows user and matches the agent identity. A policy is read only when the process runs
 * under a verified install root; otherwise the authority has no policy and refuses every offer.
 * After a successful Authorize, IsValid gates the session and also the exposed file rights and
 * file-system scope. A watcher on the policy file revokes permanently on any change.
 */
using System.Diagnostics;
using System.Security.Principal;
using RemoteControl.Media.Windows;
using RemoteControl.Shared;
using RemoteControl.Updates;

namespace RemoteControl.Agent;

internal sealed class PersonalSessionAuthority : IDisposable
{
    private readonly PersonalDesktopPolicy? policy;
    private readonly FileSystemWatcher? watcher;
    private int revoked;
    private long deadline;
    /// <summary>
    /// Both properties fall back to no rights or false as soon as the session is invalid, so
    /// callers need no separate validity check.
    /// </summary>
    internal FileTransferRights FileRights => IsValid() ? policy?.FileRights ?? default : default;
    internal bool FileSystemScopeApproved => IsValid() && policy?.FileSystemScopeVersion == 1;

    internal PersonalSessionAuthority(string path, LocalAgentIdentity identity)
    {
        policy = Read(path, identity);
        if (policy is null)
            return;
        string filePath = PersonalAccessPolicyStore.PolicyPath(policy.OwnerSid, path);
        watcher = new FileSystemWatcher(Path.GetDirectoryName(filePath)!, Path.GetFileName(filePath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                | NotifyFilters.Security,
        };
        watcher.Changed += (_, _) => Revoke();
        watcher.Deleted += (_, _) => Revoke();
        watcher.Created += (_, _) => Revoke();
        watcher.Renamed += (_, _) => Revoke();
        watcher.Error += (_, _) => Revoke();
        watcher.EnableRaisingEvents = true;
        // A second read after events are enabled catches a change made before the watcher started.
        if (Read(path, identity) != policy)
            Revoke();
    }

    internal static bool RunningFromService()
    {
        try
        {
            string? root = Environment.GetEnvironmentVariable("DORLADEX_INSTALL_ROOT");
            // Requires the install-root variable and a successful verification of that root
            // against the embedded update trust; any of the listed failures means false.
            return root is not null && CentralServiceRuntime.VerifyPersonal(
                root, UpdateTrust.Embedded());
        }
        catch (Exception exception) when (exception is IOException
            or InvalidDataException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or System.Security.SecurityException)
        { return false; }
    }

    internal static PersonalDesktopPolicy? Read(string path, LocalAgentIdentity identity)
    {
        try
        {
            if (!RunningFromService()) return null;
            string sid = WindowsIdentity.GetCurrent().User!.Value;
            var policy = PersonalAccessPolicyStore.Read(sid, path);
            return policy?.Matches(sid, path, identity.ServerUri, identity.OrganizationId,
                identity.DeviceId, identity.CredentialId, identity.KeyName) == true ? policy : null;
        }
        catch (Exception exception) when (exception is IOException
            or InvalidDataException or UnauthorizedAccessException or ArgumentException
            or System.Security.Cryptography.CryptographicException
            or System.Text.Json.JsonException or System.Security.SecurityException)
        { return null; }
    }

    internal Task<bool> Authorize(ConnectionOffer offer, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (policy is null || offer.Profile != "ScreenPersonalV1"
            || offer.OneTimeAssistance
            || offer.PersonalPolicyId != policy.Binding.PolicyId
            || offer.Participants.OrganizationId != policy.OrganizationId
            || offer.Participants.DeviceId != policy.DeviceId
            || offer.Participants.CredentialId != policy.CredentialId
            || offer.SessionExpiresUtc is null || offer.SessionExpiresUtc <= DateTimeOffset.UtcNow)
            return Task.FromResult(false);
        var exact = offer.SessionExpiresUtc.Value;
        // Uses the same two-hour cap as the managed path; for example, an offer expiring in 45 min
        // gives 2,700 s of ticks.
        deadline = Stopwatch.GetTimestamp() + (long)(Math.Min(
            (exact - DateTimeOffset.UtcNow).TotalSeconds, TimeSpan.FromHours(2).TotalSeconds)
            * Stopwatch.Frequency);
        return Task.FromResult(IsValid());
    }

    /// <summary>
    /// An unavailable desktop only fails the check without revoking, so validity can return before
    /// the deadline.
    /// </summary>
    internal bool IsValid() => Volatile.Read(ref revoked) == 0
        && Volatile.Read(ref deadline) > Stopwatch.GetTimestamp()
        && UserDesktopAccess.IsAvailable();

    internal Task<bool> AuthorizeExtension(ConnectionExtensionOffer offer, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(IsValid());
    }

    internal void ConfirmExtension(DateTimeOffset until)
    {
        if (!IsValid() || until <= DateTimeOffset.UtcNow) { Revoke(); return; }
        // Requires a still-valid session, otherwise revokes, and caps the new window at 125
        // minutes (7,500 s).
        Interlocked.Exchange(ref deadline, Stopwatch.GetTimestamp() + (long)(Math.Min(
            (until - DateTimeOffset.UtcNow).TotalSeconds, TimeSpan.FromMinutes(125).TotalSeconds)
            * Stopwatch.Frequency));
    }

    /// <summary>
    /// Private, so only the watcher, a failed extension and Dispose can revoke.
    /// </summary>
    private void Revoke()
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
