namespace RemoteControl.Agent;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Each mode must have exactly one argument after its switch; anything else falls
            // through to console mode.
            if (args is ["--machine-register", var machineOffer])
                return MachineAgent.RegisterAsync(machineOffer).GetAwaiter().GetResult();
            if (args is ["--machine-agent", var machineDescriptor])
                return MachineAgent.RunAsync(machineDescriptor).GetAwaiter().GetResult();
            if (args is ["--desktop", var descriptor])
                return AgentDesktop.Run(descriptor, registered: false);
            if (args is ["--register-desktop", var registration])
                return AgentDesktop.Run(registration, registered: true);
            return AgentConsole.RunAsync(args).GetAwaiter().GetResult();
        }
        catch (AgentAlreadyRunningException)
        {
            Console.Error.WriteLine("Agent с этой идентичностью уже запущен.");
            // Exit code 73 tells the caller that this identity already has a running agent.
            return 73;
        }
    }
}
