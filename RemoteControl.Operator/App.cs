using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteControl.Operator.Client;
using RemoteControl.Shared;

namespace RemoteControl.Operator;

/// <summary>
/// The operator program: signs in on the server given as the first argument, then opens the catalog of
/// the first organization; Connect joins the device's session on the hub as a viewer.
/// </summary>
internal static class App
{
    [STAThread]
    public static int Main(string[] args)
    {
        var server = new Uri(args.Length > 0 ? args[0] : "https://localhost:5443/");
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var stop = new CancellationTokenSource();
        var login = new TextBox();
        var password = new PasswordBox();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var signIn = new Button { Content = "Войти", IsDefault = true };
        var panel = new StackPanel { Margin = new Thickness(20) };
        foreach (UIElement item in new UIElement[] { new TextBlock { Text = "Логин" }, login, new TextBlock { Text = "Пароль" }, password, signIn, status })
            panel.Children.Add(item);
        var window = new Window { Title = ClientPresentation.BuildName("вход"), Width = 360, Height = 260, Content = panel };
        window.Closed += (_, _) => { if (app.Windows.Count == 0) app.Shutdown(); };
        HubConnection? hub = null;
        signIn.Click += async (_, _) =>
        {
            try
            {
                var (session, organizations) = await OperatorSession.SignIn(server, login.Text, password.Password, stop.Token);
                if (organizations.Length == 0) { status.Text = "Нет доступных организаций."; return; }
                hub = new HubConnectionBuilder().WithUrl(new Uri(server, Protocol.HubPath), o => o.Cookies = session.Cookies).WithAutomaticReconnect().Build();
                var catalog = new CatalogWindow(session, organizations[0], stop.Token, async device =>
                {
                    if (hub.State == HubConnectionState.Disconnected) await hub.StartAsync(stop.Token);
                    await hub.InvokeAsync(Protocol.Server.ConnectToAgent, device.DisplayId, stop.Token);
                }) { Owner = null };
                catalog.Closed += (_, _) => { session.Dispose(); app.Shutdown(); };
                window.Hide();
                catalog.Show();
            }
            catch (Exception ex) when (ex is OperatorApiException or HttpRequestException) { status.Text = ex.Message; }
        };
        window.Show();
        app.Run();
        hub?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return 0;
    }
}
