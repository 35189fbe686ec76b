/*
 * Builds the software status the agent reports: assembly version, installed release sequence, last
 * update attempt from the telemetry store under DORLADEX_INSTALL_ROOT, release channel, OS
 * description, and sample media resources on test builds. Version and sequence are computed once
 * per process in static fields, and Read gathers the rest on each call. If the assembled status
 * fails IsValid, Read returns a reduced status with "Unknown" result and error code.
 */
using System.Reflection;
using System.Text.Json;
using RemoteControl.Shared;
using RemoteControl.Updates;

namespace RemoteControl.Agent;

internal static class AgentSoftwareTelemetry
{
    private static readonly string Version =
        typeof(AgentSoftwareTelemetry).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    /// <summary>
    /// Null unless the process is running from a verified installed version directory.
    /// </summary>
    private static readonly long? Sequence = InstalledSequence();

    internal static AgentSoftwareStatus Read()
    {
        string? root = Environment.GetEnvironmentVariable("DORLADEX_INSTALL_ROOT");
        UpdateAttempt? attempt = string.IsNullOrEmpty(root) ? null : UpdateTelemetryStore.Read(root);
        AgentSoftwareStatus status = new(
            Version,
            Sequence,
            attempt?.LastSuccessfulUpdateUtc,
            attempt?.LastAttemptUtc,
            attempt?.LastAttemptResult ?? "Unknown",
            attempt?.ErrorCode) {
            ReleaseProtocolVersion = 1,
            ReleaseChannel = ReadChannel(root),
            Resources = IsTestBuild() ? MediaPeerResources.Sample() : null,
            OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription
        };
        // The fallback keeps only version and sequence, drops the update timestamps, and leaves
        // channel, resources and OS unset.
        return status.IsValid(DateTimeOffset.UtcNow)
            ? status
            : new AgentSoftwareStatus(Version, Sequence, null, null, "Unknown", "Unknown");
    }

    private static string? ReadChannel(string? root)
    {
        // Any failure while reading the installation config gives a null channel, so the status
        // report itself still succeeds.
        try { return string.IsNullOrEmpty(root) ? null : new UpdateInstallation(root, UpdateTrust.Embedded()).Config.ReleaseChannel; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (InvalidDataException) { return null; }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (ArgumentException) { return null; }
    }

    private static long? InstalledSequence()
    {
        try
        {
            string? root = Environment.GetEnvironmentVariable("DORLADEX_INSTALL_ROOT");
            if (string.IsNullOrEmpty(root)) return null;
            string name = new DirectoryInfo(AppContext.BaseDirectory).Name;
            // The directory name must be a positive integer, and the directory must be exactly
            // root/versions/name. For example, root C:\DX running from C:\DX\versions\42 gives
            // candidate 42, but C:\Other\42 gives null.
            if (!long.TryParse(name, out long sequence) || sequence <= 0 ||
                Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar)
                != Path.GetFullPath(Path.Combine(root, "versions", name)))
                return null;
            UpdateInstallation installation = new(root, UpdateTrust.Embedded());
            byte[] releaseBytes = LocalFiles.ReadBytes(Path.Combine(AppContext.BaseDirectory, ".release.json"), 512 * 1024);
            // The candidate counts only when the signed .release.json in that directory, read with
            // a 512 KiB cap and verified against the embedded trust, states the same sequence.
            return ReleasePackage.Verify(releaseBytes, installation.Trust, 0, true).Sequence == sequence
                ? sequence
                : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (InvalidDataException) { return null; }
        catch (ArgumentException) { return null; }
        catch (JsonException) { return null; }
        catch (FormatException) { return null; }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    /// <summary>
    /// A build is a test build when it carries assembly metadata DorlaDexUpdateTestBuild with the
    /// value "true".
    /// </summary>
    private static bool IsTestBuild() =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .Any(x => x.Key == "DorlaDexUpdateTestBuild" && x.Value == "true");
}
