/*
 * Reports release health for the agent and then for the operator component, using the local
 * release observation read from the install root. Nothing is sent when the install root or the
 * observation is missing, or when the observation's channel differs from the installed
 * configuration. The operator report is copied from the agent report and posted only after the
 * agent post succeeds.
 */
using System.Net.Http.Json;
using RemoteControl.Shared;
using RemoteControl.Updates;

namespace RemoteControl.Agent;

internal static class ReleaseHealthTelemetry
{
    internal static async Task Report(HttpClient client, long heartbeatSequence, CancellationToken ct)
    {
        // The listed failures are dropped, but a cancellation requested through ct still surfaces.
        // A cancellation from elsewhere, such as an HTTP timeout, is swallowed.
        try
        {
            string? root = Environment.GetEnvironmentVariable("DORLADEX_INSTALL_ROOT");
            var observation = root is null ? null : ReleaseObservationStore.Read(root);
            if (observation is null) return;
            var installation = new UpdateInstallation(root!, UpdateTrust.Embedded());
            if (installation.Config.ReleaseChannel != observation.Channel) return;
            var software = AgentSoftwareTelemetry.Read();
            // True only when a recorded identity hash exists and equals the current hash of the
            // configured identity file.
            bool identity = observation.IdentityHash is not null
                && observation.IdentityHash == ReleaseObservationStore.IdentityHash(installation.Config.IdentityPath);
            string service = ReleaseObservationStore.ServiceState(installation);
            // A required service that is not installed is reported as failed.
            if (observation.ServiceRequired && service == "NotInstalled") service = "Failed";
            var report = new ReleaseHealthReport(observation.Sequence,
                observation.Version, observation.Channel, true, identity, true, service, "Agent",
                observation.Outcome)
            {
                InstalledSequence = installation.State.Current,
                RunningSequence = software.PackageSequence,
                RunningVersion = software.Version,
            };
            const string path = "api/agents/releases/health";
            using var response = await client.PostAsJsonAsync(path, new ReleaseClientHealth(
                checked(heartbeatSequence * 2), report), ct);
            response.EnsureSuccessStatusCode();
            var operators = report with
            {
                Component = "Operator",
                StartupReady = observation.OperatorReady,
                RunningSequence = observation.OperatorReady ? observation.Sequence : null,
                RunningVersion = observation.OperatorVersion,
                Outcome = observation.OperatorOutcome ?? observation.Outcome,
                FaultId = observation.OperatorFaultId,
            };
            using var operatorResponse = await client.PostAsJsonAsync(path,
                new ReleaseClientHealth(checked(heartbeatSequence * 2 + 1), operators), ct);
            operatorResponse.EnsureSuccessStatusCode();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException
            or FormatException or System.Security.Cryptography.CryptographicException
            or InvalidOperationException or OperationCanceledException)
        { ct.ThrowIfCancellationRequested(); }
    }
}
