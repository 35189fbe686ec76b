/*
 * Entry points for the agent as a machine service. RegisterAsync enrols a machine identity by
 * consuming the enrollment record and running the console register command with its server and
 * invitation. RunAsync checks the service environment, desktop context and machine-held identity,
 * takes the identity lock, connects to the launcher, and runs the presence client until stop, an
 * accepted update or a desktop change. Both methods throw InvalidDataException codes when a
 * precondition fails.
 */
using RemoteControl.Updates;
using RemoteControl.Shared;
using RemoteControl.Media.Windows;

namespace RemoteControl.Agent;

internal static class MachineAgent
{
    public static async Task<int> RegisterAsync(string root)
    {
        AgentKeyStore.RequireMachineService();
        UpdateTrust trust = UpdateTrust.Embedded();
        MachineServiceLayout layout = MachineServiceLayout.Current(trust);
        layout.ValidateRoot(root);
        UpdateInstallation installation = new(root, trust);
        // Registration needs a machine-service config pointing at the layout's identity path, and
        // an existing identity file there blocks it.
        if (!installation.Config.MachineService || installation.Config.IdentityPath != layout.IdentityPath ||
            File.Exists(layout.IdentityPath))
            throw new InvalidDataException("MACHINE_ENROLLMENT_STATE");
        MachineEnrollment enrollment = MachineEnrollment.Consume(layout);
        // The final true argument and the invitation are passed through to the console's register
        // run.
        return await AgentConsole.RunAsync(new[]
        {
            "register", "--server", enrollment.Server, "--identity", layout.IdentityPath
        }, true, enrollment.Invitation);
    }

    public static async Task<int> RunAsync(string root)
    {
        AgentKeyStore.RequireMachineService();
        MachineServiceLayout layout = MachineServiceLayout.Current(UpdateTrust.Embedded());
        layout.ValidateRoot(root);
        UpdateInstallation installation = new(root, UpdateTrust.Embedded());
        if (!installation.Config.MachineService || installation.Config.IdentityPath != layout.IdentityPath ||
            Environment.GetEnvironmentVariable("DORLADEX_MACHINE_SERVICE") != "1")
            throw new InvalidDataException("MACHINE_SERVICE_REQUIRED");
        // DORLADEX_MACHINE_BEFORE_LOGON must be exactly "1" or "0"; any other value, including
        // unset, throws.
        bool beforeLogon = Environment.GetEnvironmentVariable("DORLADEX_MACHINE_BEFORE_LOGON") switch
        { "1" => true, "0" => false, _ => throw new InvalidDataException("MACHINE_DESKTOP_REQUIRED") };
        ServiceDesktopContext desktop = ServiceDesktopContext.Capture(beforeLogon);
        LocalAgentIdentity identity = AgentIdentityStore.Load(layout.IdentityPath);
        // The identity's key must be one that AgentKeyStore reports as a machine key.
        if (!AgentKeyStore.IsMachine(identity.KeyName))
            throw new InvalidDataException("MACHINE_IDENTITY_REQUIRED");
        using FileStream _ = AgentIdentityLock.Acquire(identity);
        using CancellationTokenSource stopped = new();
        using IDisposable stopListener = ServiceStopSignal.Attach(stopped) ??
            throw new InvalidDataException("MACHINE_SUPERVISOR_REQUIRED");
        using AgentConsoleIo console = new(static (_, _) => { }, null, false);
        // Logging is optional; with a null log, every record call is skipped.
        await using ScreenDiagnosticLog? log = ScreenDiagnosticLog.TryCreateForApplication("Agent");
        log?.ForSession(Guid.Empty).Record(ScreenDiagnosticKind.MachineSupervisorTakeover);
        AgentUpdateGate gate = new();
        // The installed lifetime shares the gate and stop source, so a launcher Stop or an
        // accepted update cancels the presence client.
        InstalledAgentLifetime? installed = await InstalledAgentLifetime.Connect(layout.IdentityPath, identity, gate, stopped);
        if (installed is null) throw new InvalidDataException("MACHINE_INSTALLED_REQUIRED");
        await using (installed)
        using (MachineSessionAuthority authority = new(layout, desktop))
        {
            // Polls every 200 ms and cancels stop once the current desktop no longer matches the
            // one captured at start.
            Task monitor = Task.Run(async () =>
            {
                try
                {
                    while (!stopped.IsCancellationRequested)
                    {
                        await Task.Delay(200, stopped.Token);
                        if (!desktop.MatchesCurrentDesktop())
                            stopped.Cancel();
                    }
                }
                catch (OperationCanceledException) when (stopped.IsCancellationRequested) { }
            });
            try
            {
                int result = await AgentPresenceClient.RunAsync(identity, stopped.Token, console, log, gate, null, null, authority);
                // Exit code 20 reports an accepted update; otherwise the presence client's result
                // is returned.
                return installed.Updating ? 20 : result;
            }
            finally
            {
                // Stop is cancelled so the monitor finishes before the settled record is written.
                await stopped.CancelAsync();
                await monitor;
                log?.ForSession(Guid.Empty).Record(ScreenDiagnosticKind.MachineSupervisorExitSettled);
            }
        }
    }
}
