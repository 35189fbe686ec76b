/*
 * Decides whether a service-mode screen session may run and keeps that decision revocable.
 * Authorize checks the policy file and the offer, then stores a deadline in Stopwatch ticks.
 * IsValid then tests that deadline, the revoked flag and the current desktop. The file watcher,
 * Revoke and Dispose all zero the deadline and set the flag, so every later IsValid call fails
 * until Authorize runs again.
 */
using System.Diagnostics;
using RemoteControl.Media.Windows;
using RemoteControl.Shared;
using RemoteControl.Updates;

namespace RemoteControl.Agent;

internal sealed class MachineSessionAuthority : IDisposable
{
    private readonly MachineServiceLayout layout;
    private readonly FileSystemWatcher watcher;
    private long deadline;
    private int revoked;

    public ServiceDesktopContext Desktop { get; }

    public MachineSessionAuthority(MachineServiceLayout layout, ServiceDesktopContext desktop)
    {
        this.layout = layout;
        Desktop = desktop;
        // Watches only the policy file's name in the data directory; a rename, size, write or
        // security change fires an event.
        watcher = new FileSystemWatcher(layout.DataDirectory, Path.GetFileName(layout.PolicyPath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                | NotifyFilters.Security,
        };
        watcher.Changed += (_, _) => Revoke(); watcher.Deleted += (_, _) => Revoke();
        watcher.Created += (_, _) => Revoke(); watcher.Renamed += (_, _) => Revoke();
        watcher.Error += (_, _) => Revoke(); watcher.EnableRaisingEvents = true;
    }

    public bool IsValid() => Volatile.Read(ref revoked) == 0
        && Stopwatch.GetTimestamp() < Volatile.Read(ref deadline) && Desktop.MatchesCurrentDesktop();

    public Task<bool> Authorize(ConnectionOffer offer, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Clears both fields first. A failed check below then leaves no deadline from an earlier
        // session, and an earlier revocation does not outlast a fresh authorization.
        Interlocked.Exchange(ref deadline, 0);
        Interlocked.Exchange(ref revoked, 0);
        try
        {
            LocalFiles.NoLinks(layout.PolicyPath);
            LocalFiles.PrivateDirectory(layout.DataDirectory, strict: false);
            MachineServiceSecurity.RequirePrivateFile(layout.PolicyPath);
            var policy = LocalFiles.Read<ServiceAccessPolicy>(layout.PolicyPath);
            var now = DateTimeOffset.UtcNow;
            if (offer.Profile != "ScreenServiceV1" || offer.SessionExpiresUtc is null
                || !policy.Allows(offer.Participants.OrganizationId, offer.Participants.DeviceId,
                    offer.Participants.MemberId, Desktop.BeforeLogon, offer.SessionExpiresUtc.Value, now)
                || !Desktop.MatchesCurrentDesktop())
                return Task.FromResult(false);
            var exact = offer.SessionExpiresUtc.Value;
            // The full remaining time is converted to ticks with no cap. For example, 90 s left at
            // a frequency of 10,000,000 gives now + 900,000,000.
            Interlocked.Exchange(ref deadline, Stopwatch.GetTimestamp()
                + (long)((exact - now).TotalSeconds * Stopwatch.Frequency));
            return Task.FromResult(IsValid());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException) { Revoke(); }
        return Task.FromResult(false);
    }

    public void Revoke()
    {
        Interlocked.Exchange(ref revoked, 1);
        Interlocked.Exchange(ref deadline, 0);
    }

    public void Dispose()
    {
        Revoke();
        watcher.Dispose();
    }
}
