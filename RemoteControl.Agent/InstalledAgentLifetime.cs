/*
 * Binds an installed agent to the launcher that started it. Connect checks that the process runs
 * from the pinned installed version with the configured identity file and verifies that version.
 * It also test-loads the native libraries, connects to the launcher pipe, and sends a health
 * message signed by the identity key. The instance then answers launcher commands in a background
 * loop until Stop, an accepted update or a pipe failure, and each of these cancels the caller's
 * stop source. DisposeAsync must be awaited so the loop and any test lease end before the pipe
 * closes.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RemoteControl.Updates;

namespace RemoteControl.Agent;

internal sealed class InstalledAgentLifetime : IAsyncDisposable
{
    /// <summary>
    /// Linked to the caller's stop token and also cancelled by DisposeAsync, so the loop ends on
    /// either.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly NamedPipeClientStream pipe;
    private readonly Task commands;
    /// <summary>
    /// When null, update authorization is treated as Personal, which allows any sequence.
    /// </summary>
    private Func<CancellationToken, Task<LocalReply>>? updateAuthorization;
    /// <summary>
    /// Already completed unless a test build holds a session open; DisposeAsync awaits it.
    /// </summary>
    private Task testLease = Task.CompletedTask;
    /// <summary>
    /// Set only when PrepareUpdate is accepted; MachineAgent turns it into exit code 20.
    /// </summary>
    public bool Updating { get; private set; }

    private InstalledAgentLifetime(NamedPipeClientStream pipe, AgentUpdateGate gate, CancellationTokenSource stop)
    {
        this.pipe = pipe;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // The loop starts reading at once, so the pipe must already be connected and the health
        // message sent.
        commands = Receive(gate, stop);
    }

    public static async Task<InstalledAgentLifetime?> Connect(
        string identityPath, LocalAgentIdentity identity, AgentUpdateGate gate,
        CancellationTokenSource stop,
        Func<CancellationToken, Task<LocalReply>>? updateAuthorization = null)
    {
        string? root = Environment.GetEnvironmentVariable("DORLADEX_INSTALL_ROOT");
        if (root is null)
        {
            // Without an install root, the agent runs as a standalone build and null is returned,
            // unless a .release.json beside the binary shows an installed copy was started
            // directly.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, ".release.json"))) return null;
            throw new InvalidOperationException("Установленную версию запускайте через DorlaDex.Launcher.exe.");
        }
        UpdateInstallation installation = new(root, UpdateTrust.Embedded());
        // The caller's identity path must match the configured one after full-path normalisation,
        // ignoring case.
        if (!Path.GetFullPath(identityPath).Equals(Path.GetFullPath(installation.Config.IdentityPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("INSTALLED_IDENTITY_MISMATCH");
        UpdateState state = installation.State;
        // A staged pending release takes precedence. For example, Current 41 with staged Pending
        // 42 pins 42, so the process must run from version 42's directory.
        long pinned = state.Pending is { Staged: true } pending ? pending.Sequence : state.Current;
        if (!Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)).Equals(installation.VersionPath(pinned), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("INSTALLED_PATH_MISMATCH");
        // Verifies the pinned version's installed files against the embedded trust before the pipe
        // is touched.
        ReleasePackage.VerifyInstalled(installation.VersionPath(pinned), installation.Trust, pinned);
        List<nint> loaded = [];
        try
        {
            // Each native library is loaded from the application directory only to prove it loads,
            // then freed in reverse order. A failed load throws out of Connect.
            foreach (string dependency in new[] { "libwebrtc.dll", "DorlaDexMedia.dll" })
                loaded.Add(System.Runtime.InteropServices.NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, dependency)));
        }
        finally
        {
            for (int i = loaded.Count - 1; i >= 0; i--) System.Runtime.InteropServices.NativeLibrary.Free(loaded[i]);
        }
        string pipeName = Environment.GetEnvironmentVariable("DORLADEX_LAUNCH_PIPE")
                          ?? throw new InvalidDataException("NO_LAUNCH_PIPE");
        string nonce = Environment.GetEnvironmentVariable("DORLADEX_LAUNCH_NONCE")
                       ?? throw new InvalidDataException("NO_LAUNCH_NONCE");
        NamedPipeClientStream pipe = new(".", pipeName, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // Waits at most 10 seconds for the launcher pipe to accept.
            await pipe.ConnectAsync(10000, stop.Token);
            string idHash = ReleasePackage.FileHash(identityPath);
            using CngKey key = AgentIdentityStore.OpenKey(identity.KeyName);
            using ECDsaCng signer = new(key);
            // Signs the nonce, process id and identity-file hash with ECDSA over SHA-256 in
            // fixed-length r||s form; the signature is sent base64-encoded.
            byte[] proof = signer.SignData(LocalUpdatePipe.HealthBytes(nonce, Environment.ProcessId, idHash),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            await LocalUpdatePipe.Write(pipe, new LocalHealth(nonce, Environment.ProcessId, idHash, Convert.ToBase64String(proof)), stop.Token);
            // On test builds with the hold-session fault, a session slot is taken so PrepareUpdate
            // answers Busy until a release-test-session file appears under the root.
            IDisposable? held = installation.Trust.TestBuild &&
                                installation.Config.TestFault == "hold-session"
                ? gate.TryEnterSession() : null;
            InstalledAgentLifetime result = new(pipe, gate, stop) { updateAuthorization = updateAuthorization };
            if (held is not null) result.testLease = result.ReleaseTestLease(held, installation.Root);
            return result;
        }
        catch
        {
            // No instance owns the pipe yet, so it is disposed here on any failure.
            pipe.Dispose();
            throw;
        }
    }

    private async Task Receive(AgentUpdateGate gate, CancellationTokenSource stop)
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                LocalCommand command = await LocalUpdatePipe.Read<LocalCommand>(pipe, lifetime.Token);
                // UpdateAuthorization commands and PrepareUpdate with a positive sequence first
                // obtain an authorization reply.
                if (command.Name == "UpdateAuthorization" ||
                    (command.Name == "PrepareUpdate" && command.Sequence > 0))
                {
                    LocalReply authorization;
                    try
                    {
                        // Network, IO, cancellation and parse failures become an Unavailable reply
                        // instead of ending the loop.
                        authorization = updateAuthorization is null
                            ? new("Personal")
                            : await updateAuthorization(lifetime.Token);
                    }
                    catch (Exception ex) when (ex is HttpRequestException or IOException
                        or OperationCanceledException or InvalidDataException or JsonException)
                    { authorization = new("Unavailable"); }
                    if (command.Name == "UpdateAuthorization")
                    {
                        // UpdateAuthorization only relays the reply to the launcher.
                        await LocalUpdatePipe.Write(pipe, authorization, lifetime.Token);
                        continue;
                    }
                    // PrepareUpdate goes ahead for Personal, or for Managed or Campaign approving
                    // exactly this sequence. For example, Managed approving 42 denies a request
                    // for 43.
                    if (authorization.Status != "Personal" &&
                        (authorization.Status is not ("Managed" or "Campaign") ||
                         authorization.ApprovedSequence != command.Sequence))
                    {
                        await LocalUpdatePipe.Write(pipe, new LocalReply("Denied"), lifetime.Token);
                        continue;
                    }
                }
                // Unknown command names get Invalid and the loop keeps reading.
                string status = command.Name switch
                {
                    "Ping" => "Ready",
                    "PrepareUpdate" => gate.TryReserveUpdate() ? "Accepted" : "Busy",
                    "Stop" => "Stopped",
                    _ => "Invalid"
                };
                await LocalUpdatePipe.Write(pipe, new LocalReply(status), lifetime.Token);
                // Accepted or Stopped ends the loop after replying and cancels the caller's stop
                // source, which shuts the agent down.
                if (status is "Accepted" or "Stopped")
                {
                    Updating = status == "Accepted";
                    await stop.CancelAsync();
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException or JsonException)
        {
            // A broken pipe, malformed message or cancellation also cancels the caller's stop
            // source.
            await stop.CancelAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first so the loop and the test lease finish before the pipe they use is closed.
        await lifetime.CancelAsync();
        await commands;
        await testLease;
        pipe.Dispose();
        lifetime.Dispose();
    }

    /// <summary>
    /// Holds the session slot until the marker file appears or the lifetime is cancelled, polling
    /// every 100 ms.
    /// </summary>
    private async Task ReleaseTestLease(IDisposable held, string root)
    {
        using (held)
        {
            try
            {
                string marker = Path.Combine(root, "release-test-session");
                while (!File.Exists(marker)) await Task.Delay(100, lifetime.Token);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        }
    }
}
