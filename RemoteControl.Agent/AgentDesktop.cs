using System.Windows;
using WpfApplication = System.Windows.Application;

namespace RemoteControl.Agent;

/// <summary>
/// The per-user desktop agent. --desktop SERVER shows the agent window that shares this screen on the
/// server's hub; --register-desktop SERVER first signs in and registers this computer, then stays present
/// and puts every connection offer to the user in a dialog.
/// </summary>
internal static class AgentDesktop
{
    public static int Run(string server, bool register)
    {
        var settings = AgentSettings.Load(["--server", server]);
        if (!register)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new AgentForm(settings, settings.AgentId ?? AgentIdStore.LoadOrCreate()));
            return 0;
        }
        var app = new WpfApplication { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var owner = new Window { Title = "DeskX", Width = 1, Height = 1, ShowInTaskbar = false, WindowStyle = WindowStyle.None, Opacity = 0 };
        using var stop = new CancellationTokenSource();
        var result = 1;
        owner.Loaded += async (_, _) =>
        {
            var enrollment = new AgentEnrollmentWindow(owner, new Uri(settings.ServerUrl), stop.Token);
            enrollment.ShowDialog();
            if (enrollment.Token is { } token)
                result = await AgentConsole.RunAsync(["--server", settings.ServerUrl], false, token,
                    (offer, ct) => AgentConsentDialog.Ask(owner, offer, ct));
            app.Shutdown();
        };
        owner.Show();
        app.Run();
        return result;
    }
}
