/*
 * Signs a user in to a DeskX server from a WPF window, lets them choose an organization, client
 * group and site from the server's catalog, and enrolls this computer there, exposing the returned
 * code through Token. Each user action goes through Run, which disables the controls, awaits one
 * step and restores them. The busy and closed flags coordinate Run with the Closed handler over
 * the shared CancellationTokenSource. The order is SignIn, then LoadNodes and LoadSites as
 * selections change, then Enroll, which closes the window on success.
 */
using RemoteControl.Shared;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace RemoteControl.Agent;

internal sealed class AgentEnrollmentWindow : Window
{
    private readonly HttpClient client;
    private readonly CancellationTokenSource stop;
    /// <summary>
    /// Set only by Enroll just before it closes the window; stays null if the window closes without
    /// a successful enrollment.
    /// </summary>
    public string? Token { get; private set; }
    private readonly TextBox login = new() { MaxLength = 64 };
    private readonly PasswordBox password = new() { MaxLength = 128 };
    private readonly ComboBox organizations = new() { DisplayMemberPath = nameof(Organization.OrganizationName) };
    private readonly ComboBox groups = new() { DisplayMemberPath = nameof(Choice.Label) };
    private readonly ComboBox sites = new() { DisplayMemberPath = nameof(Choice.Label) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button signIn = new() { Content = "Войти" };
    private readonly Button register = new() { Content = "Зарегистрировать в выбранном объекте", IsEnabled = false };
    /// <summary>
    /// Catalog of the selected organization, kept so LoadSites and Path can find children and
    /// parents without another request.
    /// </summary>
    private CatalogNodeInfo[] nodes = Array.Empty<CatalogNodeInfo>();
    private readonly Func<string, bool> confirm;
    /// <summary>
    /// busy is true while Run awaits a step and closed is set by the Closed handler; together they
    /// decide who disposes stop.
    /// </summary>
    private bool busy, closed;

    public AgentEnrollmentWindow(Window owner, Uri server, CancellationToken lifetime,
        HttpMessageHandler? transport = null, Func<string, bool>? confirmation = null)
    {
        Owner = owner;
        Title = "DeskX — добавить этот компьютер в организацию";
        Width = 570; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        // Redirects are not followed, so a redirect status fails EnsureSuccessStatusCode; a
        // supplied transport replaces this handler entirely.
        var handler = transport ?? new HttpClientHandler { AllowAutoRedirect = false };
        client = new(handler) { BaseAddress = server, Timeout = TimeSpan.FromSeconds(20) };
        // The default box has No as its default button, so only an explicit Yes proceeds.
        confirm = confirmation ?? (text => MessageBox.Show(this, text, "DeskX — регистрация",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes);
        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = panel;
        panel.Children.Add(new TextBlock
        {
            Text = "Войдите в учётную запись DeskX. Администратор может выбрать организацию и объект. Для личной разовой помощи доступен отдельный вариант. Регистрация не включает постоянный доступ.",
            TextWrapping = TextWrapping.Wrap
        });
        Field("Логин", login, panel);
        Field("Пароль", password, panel);
        panel.Children.Add(signIn);
        Field("Организация", organizations, panel);
        Field("Клиент / подразделение", groups, panel);
        Field("Объект", sites, panel);
        panel.Children.Add(register);
        panel.Children.Add(status);
        signIn.Click += async (_, _) => await Run(SignIn);
        // SignIn selects the first organization itself and loads its nodes in the same action, so a
        // selection change while busy starts no second, nested action.
        organizations.SelectionChanged += async (_, _) => { if (!busy) await Run(LoadNodes); };
        groups.SelectionChanged += (_, _) => LoadSites();
        register.Click += async (_, _) => await Run(Enroll);
        Closed += (_, _) =>
        {
            closed = true;
            // Cancelling makes any awaited request throw OperationCanceledException, which Run
            // swallows because closed is already true.
            stop.Cancel();
            password.Clear();
            client.Dispose();
            // While a step is still running, Run's finally disposes stop instead, so that step
            // never uses a disposed source.
            if (!busy) stop.Dispose();
        };
    }

    private async Task Run(Func<Task> action)
    {
        busy = true; login.IsEnabled = password.IsEnabled = organizations.IsEnabled = groups.IsEnabled = sites.IsEnabled = signIn.IsEnabled = register.IsEnabled = false;
        // Cancellation after closing ends silently; any other failure, including HTTP errors,
        // missing JSON properties and Enroll's length check, shows one generic status unless the
        // window is closed.
        try { await action(); }
        catch (OperationCanceledException) when (closed) { }
        catch (Exception) { if (!closed) status.Text = "Не удалось завершить операцию. Проверьте связь и повторите. Данные и puty удалены."; }
        finally
        {
            busy = false;
            if (closed) stop.Dispose();
            else
            {
                login.IsEnabled = password.IsEnabled = organizations.IsEnabled = groups.IsEnabled = sites.IsEnabled = signIn.IsEnabled = true;
                // Register needs both an organization and a site selected, so a client with no
                // sites leaves it disabled.
                register.IsEnabled = organizations.SelectedItem is Organization && sites.SelectedItem is Choice;
            }
        }
    }

    /// <summary>
    /// Every POST first fetches a fresh request token here; a failed status or a missing
    /// requestToken property throws into Run.
    /// </summary>
    private async Task<string> Csrf()
    {
        using var response = await client.GetAsync("api/auth/csrf", stop.Token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(stop.Token));
        return document.RootElement.GetProperty("requestToken").GetString()!;
    }

    private async Task SignIn()
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/login");
        request.Headers.Add("X-CSRF-TOKEN", await Csrf());
        // Credentials go into a byte array rather than a string so the bytes can be zeroed below,
        // and the password box is cleared right after it is read.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { login = login.Text, password = password.Password });
        password.Clear();
        try
        {
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var signInResponse = await client.SendAsync(request, stop.Token);
            signInResponse.EnsureSuccessStatusCode();
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        using var me = await client.GetAsync("api/auth/me", stop.Token);
        me.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await me.Content.ReadAsByteArrayAsync(stop.Token));
        // Only organizations with Role 1 are kept and the personal help entry is appended last,
        // e.g. memberships with roles 1, 2, 1 give three items.
        var values = JsonSerializer.Deserialize<Organization[]>(json.RootElement.GetProperty("organizations"),
                new JsonSerializerOptions(JsonSerializerDefaults.Web))!
            .Where(x => x.Role == 1).Append(new(Guid.Empty, "Личный компьютер — разовая помощь", 0)).ToArray();
        organizations.ItemsSource = values;
        organizations.SelectedIndex = 0;
        await LoadNodes();
        status.Text = "Выберите организацию и объект или личную разовую помощь, затем подтвердите регистрацию.";
    }

    private async Task LoadNodes()
    {
        // Old groups, sites and nodes are cleared before any return, so no other organization's
        // catalog stays selectable.
        register.IsEnabled = false;
        groups.ItemsSource = sites.ItemsSource = null;
        nodes = Array.Empty<CatalogNodeInfo>();
        if (organizations.SelectedItem is not Organization organization) return;
        // The personal entry has no catalog: it gets one null-id group, which LoadSites turns into
        // the single no-site choice.
        if (organization.OrganizationId == Guid.Empty)
        {
            groups.ItemsSource = new Choice[] { new(null, "Личный компьютер") };
            groups.SelectedIndex = 0;
            LoadSites();
            return;
        }
        nodes = await client.GetFromJsonAsync<CatalogNodeInfo[]>(
            $"api/organizations/{organization.OrganizationId:D}/catalog/nodes", stop.Token) ?? Array.Empty<CatalogNodeInfo>();
        groups.ItemsSource = (new Choice[] { new(null, "Собственные устройства") })
            .Concat(nodes.Where(x => x.Kind == CatalogNodeKind.Client).Select(x => new Choice(x.Id, Path(x)))).ToArray();
        groups.SelectedIndex = 0;
        LoadSites();
    }
    private void LoadSites()
    {
        var selected = groups.SelectedItem as Choice;
        // A null id or no selection yields one no-site choice; otherwise the sites are the Site
        // nodes whose ParentId is the selected client's id.
        sites.ItemsSource = selected?.Id is null
            ? new[] { new Choice(null, "Без объекта") }
            : nodes.Where(x => x.ParentId == selected.Id && x.Kind == CatalogNodeKind.Site)
                .Select(x => new Choice(x.Id, x.Name)).ToArray();
        sites.SelectedIndex = 0;
        // The busy check keeps Register disabled when this runs inside a Run step; Run's finally
        // recomputes it afterwards.
        register.IsEnabled = organizations.SelectedItem is Organization && sites.SelectedItem is Choice && !busy;
    }
    private async Task Enroll()
    {
        if (organizations.SelectedItem is not Organization organization || sites.SelectedItem is not Choice site) return;
        // Declining sends nothing and leaves the window open.
        if (!confirm($"Добавить этот компьютер в «{organization.OrganizationName}», объект «{site.Label}»?" +
            "\nВам будет выдан срочный доступ с подтверждением. Постоянное администрирование сейчас не включается.")) return;
        var personal = organization.OrganizationId == Guid.Empty;
        using var request = new HttpRequestMessage(HttpMethod.Post, personal ? "api/assistance/register-my-agent" :
            $"api/organizations/{organization.OrganizationId:D}/catalog/enrollment");
        request.Headers.Add("X-CSRF-TOKEN", await Csrf());
        request.Content = JsonContent.Create(new CatalogInvitationRequest(site.Id, Guid.Empty,
            CatalogEnrollmentMode.Archive));
        using var response = await client.SendAsync(request, stop.Token);
        response.EnsureSuccessStatusCode();
        string? answer;
        // The personal endpoint answers with a token property, the catalog endpoint with an
        // invitation whose Code is used.
        if (personal)
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(stop.Token));
            answer = document.RootElement.GetProperty("token").GetString();
        }
        else answer = (await response.Content.ReadFromJsonAsync<CatalogInvitationInfo>(stop.Token))?.Code;
        // An answer that is null or not exactly 43 characters throws, so Token stays unset and Run
        // shows the failure message.
        if (answer?.Length != 43) throw new IOException();
        Token = answer;
        Close();
    }

    private static void Field(string text, Control control, StackPanel panel)
    {
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 10, 0, 3) });
        panel.Children.Add(control);
    }
    /// <summary>
    /// Walks ParentId links up through nodes, e.g. client A under B under C gives "C / B / A"; it
    /// stops after 8 ancestors or at a parent not in nodes, and duplicate ids make SingleOrDefault
    /// throw.
    /// </summary>
    private string Path(CatalogNodeInfo n, int depth = 0)
    {
        if (depth < 8 && n.ParentId is Guid id && nodes.SingleOrDefault(x => x.Id == id) is { } parent)
            return Path(parent, depth + 1) + " / " + n.Name;
        return n.Name;
    }
    private sealed record Organization(Guid OrganizationId, string OrganizationName, int Role);
    private sealed record Choice(Guid? Id, string Label);
}
