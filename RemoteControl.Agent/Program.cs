/*
 * Chooses the agent's run mode from the command line and turns a duplicate-identity start into an
 * error message and exit code.
 */
namespace RemoteControl.Agent;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Each pattern needs exactly two arguments; anything else, including extra arguments,
            // falls through to the console mode.
            if (args is ["--machine-register", var registerRoot])
                return MachineAgent.RegisterAsync(registerRoot).GetAwaiter().GetResult();
            if (args is ["--machine-agent", var agentRoot])
                return MachineAgent.RunAsync(agentRoot).GetAwaiter().GetResult();
            if (args is ["--desktop", var server])
                return AgentDesktop.Run(server, register: false);
            if (args is ["--register-desktop", var registerServer])
                return AgentDesktop.Run(registerServer, register: true);
            return AgentConsole.RunAsync(args).GetAwaiter().GetResult();
        }
        catch (AgentAlreadyRunningException)
        {
            Console.Error.WriteLine("Agent с этой идентичностью уже запущен.");
            return 73;
        }
    }
}
