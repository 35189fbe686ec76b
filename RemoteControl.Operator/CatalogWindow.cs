/*
 * Builds a WPF window for browsing an organization's device catalog through IOperatorSession: a
 * tree of catalog nodes, a paged device grid and, for administrators, controls to create nodes,
 * issue one-use registration codes and grant or revoke timed device access. Every button click,
 * tree selection, the initial load and each timer refresh go through Run, which allows one
 * operation at a time and turns known failures into a status message. Reload fetches nodes and,
 * for administrators, members, then rebuilds the tree and loads devices. LoadDevices filters by
 * the shared fields selectedNode, own, recent and offset. An authentication or authorization
 * failure sets authorityLost, which clears the data and leaves the window inert until it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RemoteControl.Operator.Client;
using RemoteControl.Shared;

namespace RemoteControl.Operator;

internal sealed class CatalogWindow : Window
{
    private readonly IOperatorSession session;
    private readonly Guid organization;
    private readonly bool administrator;
    /// <summary>
    /// Called with the chosen device; the window itself opens no connection.
    /// </summary>
    private readonly Func<CatalogDeviceInfo, Task> connect;
    /// <summary>
    /// Receives the message text and the caption, and returns true to go ahead; the default shows a
    /// Yes/No box whose default answer is No.
    /// </summary>
    private readonly Func<string, string, bool> confirm;
    /// <summary>
    /// Linked to the lifetime token, so cancelling the lifetime also cancels any session call in
    /// flight; it is cancelled and disposed on Closed.
    /// </summary>
    private readonly CancellationTokenSource stop;
    private readonly TreeView tree = new() { MinWidth = 220 };
    private readonly DataGrid devices = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
    /// <summary>
    /// The index only picks the label of the tree's root item in BuildTree and does not filter the
    /// data.
    /// </summary>
    private readonly ComboBox mode = new() { ItemsSource = new[] { "Моя IT-компания", "Собственная компания" }, SelectedIndex = 0, Width = 215 };
    private readonly TextBox name = new() { MaxLength = 120, Width = 190 };
    private readonly ComboBox members = new() { DisplayMemberPath = nameof(CatalogMemberInfo.DisplayName), Width = 220 };
    /// <summary>
    /// The same hour count sets the access length for both registration codes and direct grants.
    /// </summary>
    private readonly ComboBox hours = new() { ItemsSource = new[] { 1, 2, 8, 24 }, SelectedItem = 8, Width = 65 };
    private readonly TextBox code = new() { IsReadOnly = true, Width = 460 };
    private readonly TextBlock codeDeadline = new() { TextWrapping = TextWrapping.Wrap };
    private readonly List<Button> buttons = [];
    private CatalogNodeInfo[] nodes = [];
    private CatalogDeviceInfo[] rows = [];
    /// <summary>
    /// Null, together with own and recent being false, means the unfiltered "all devices" view.
    /// </summary>
    private Guid? selectedNode;
    private Guid? invitationId;
    /// <summary>
    /// Left at default while no code has been issued, so the timer's expiry check is skipped.
    /// </summary>
    private DateTimeOffset invitationExpires;
    /// <summary>
    /// rebuilding mutes the tree selection handler during BuildTree, busy is owned by Run, and once
    /// authorityLost is set it is never cleared.
    /// </summary>
    private bool own, recent, rebuilding, busy, closed, authorityLost;
    /// <summary>
    /// Moves in steps of 100, the page size assumed by the paging buttons and the page number in
    /// LoadDevices.
    /// </summary>
    private int offset;
    /// <summary>
    /// The first automatic refresh is due 20 seconds after construction; every LoadDevices pushes
    /// it 20 seconds further.
    /// </summary>
    private DateTimeOffset refreshAfter = DateTimeOffset.UtcNow.AddSeconds(20);
    private readonly DispatcherTimer timer;

    public CatalogWindow(
        IOperatorSession session,
        OrganizationMembership membership,
        CancellationToken lifetime,
        Func<CatalogDeviceInfo, Task> connect,
        Func<string, string, bool>? confirm = null)
    {
        this.session = session;
        organization = membership.OrganizationId;
        administrator = membership.Role == OrganizationRole.Administrator;
        this.connect = connect;
        // The default dialog is owned by this window, so it stays modal to the catalog.
        this.confirm = confirm ?? ((text, caption) => MessageBox.Show(this, text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes);
        stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        Title = ClientPresentation.BuildName("Каталог") + " — " + membership.OrganizationName;
        Width = 1160;
        Height = 820;
        MinWidth = 950;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new(20) };
        Content = root;

        StackPanel header = new();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        WrapPanel toolbar = new(); toolbar.Children.Add(mode);
        AddButton(toolbar, "Обновить", Reload);
        AddButton(toolbar, "Подключиться", async () =>
        {
            CatalogDeviceInfo? selected = devices.SelectedItem as CatalogDeviceInfo;
            // The Online and CanControl flags only gate the button here; the footer text states
            // that the server still checks rights on connect.
            if (selected is null || !selected.Online || !selected.CanControl) { status.Text = "Выберите устройство в сети с действующим разрешением на просмотр и управление."; return; }
            await connect(selected);
        });
        header.Children.Add(toolbar);
        header.Children.Add(status);
        // For non-administrators the panel is only collapsed; its buttons are still created and
        // sit in the buttons list.
        StackPanel admin = new() { Visibility = administrator ? Visibility.Visible : Visibility.Collapsed, Margin = new(0, 12, 0, 12) };
        DockPanel.SetDock(admin, Dock.Bottom);
        root.Children.Add(admin);
        admin.Children.Add(new TextBlock { Text = "Администратор: выберите клиента/подразделение в дереве, затем создайте объект. Для своих устройств выберите «Собственные устройства».", TextWrapping = TextWrapping.Wrap });
        WrapPanel create = new() { Margin = new(0, 6, 0, 6) }; create.Children.Add(name);
        AddButton(create, "Создать клиента / подразделение", () => Create(CatalogNodeKind.Client));
        AddButton(create, "Создать объект", () => Create(CatalogNodeKind.Site));
        admin.Children.Add(create);
        WrapPanel access = new(); access.Children.Add(new TextBlock { Text = "Сотрудник: ", VerticalAlignment = VerticalAlignment.Center }); access.Children.Add(members); access.Children.Add(new TextBlock { Text = " Доступ, ч: ", VerticalAlignment = VerticalAlignment.Center }); access.Children.Add(hours);
        AddButton(access, "Код регистрации", Issue);
        AddButton(access, "Разрешить выбранное устройство", () => Access(false));
        AddButton(access, "Отозвать доступ", () => Access(true));
        admin.Children.Add(access);
        WrapPanel edit = new() { Margin = new(0, 6, 0, 0) };
        edit.Children.Add(code);
        // Copies only while the code is unexpired and exactly 43 characters long; otherwise the
        // click does nothing.
        AddButton(edit, "Копировать код", () => { if (invitationExpires > DateTimeOffset.UtcNow && code.Text.Length == 43) Clipboard.SetText(code.Text); return Task.CompletedTask; });
        // The code is cleared only after the server call returns; if the call throws, Run reports
        // the failure and the code stays shown.
        AddButton(edit, "Отозвать код", async () => { if (invitationId is { } id) { await session.RevokeCatalogInvitation(organization, id, stop.Token); code.Clear(); invitationId = null; codeDeadline.Text = "Код отозван."; } });
        admin.Children.Add(edit);
        admin.Children.Add(codeDeadline);
        admin.Children.Add(new TextBlock { Text = "Код регистрации одноразовый, 10 минут. Он привязывает новый Agent к выбранному объекту и выдаёт выбранному сотруднику срочные Connect/View/Control. На каждое подключение необходимо согласие Agent. Машинный доступ не выдаётся.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) });

        WrapPanel footer = new(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        AddButton(footer, "← Назад", async () => { if (offset > 0) { offset -= 100; await LoadDevices(); } });
        // Moves forward only after a full page of 100 rows and while offset is below 100000, so
        // the last reachable offset is 100000 (page 1001).
        AddButton(footer, "Вперёд →", async () => { if (rows.Length == 100 && offset < 100000) { offset += 100; await LoadDevices(); } });
        footer.Children.Add(new TextBlock { Text = "Online и регистрация не заменяют разрешение. Права проверяются сервером при подключении.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Width = 600 });
        Grid body = new(); body.ColumnDefinitions.Add(new() { Width = new(270) }); body.ColumnDefinitions.Add(new()); root.Children.Add(body);
        body.Children.Add(tree); Grid.SetColumn(devices, 1); devices.Margin = new(12, 0, 0, 0); body.Children.Add(devices);
        foreach (var c in new[] { ("Компьютер", nameof(CatalogDeviceInfo.Hostname), 210d), ("Публичный ID", nameof(CatalogDeviceInfo.DisplayId), 140d), ("Статус", nameof(CatalogDeviceInfo.Availability), 90d), ("Доступ", nameof(CatalogDeviceInfo.AccessState), 90d), ("Разрешение до", nameof(CatalogDeviceInfo.AccessUntil), 150d) })
            devices.Columns.Add(new DataGridTextColumn { Header = c.Item1, Binding = new System.Windows.Data.Binding(c.Item2), Width = c.Item3 });
        tree.SelectedItemChanged += async (_, _) =>
        {
            // Selections made while BuildTree runs or while another operation is busy are ignored,
            // so they trigger no reload.
            if (!rebuilding && !busy && tree.SelectedItem is TreeViewItem item)
            {
                // Tags are either a CatalogNodeInfo or one of the strings "all", "own" and
                // "recent"; any string tag leaves selectedNode null, and the root header item is
                // also tagged "all".
                selectedNode = (item.Tag as CatalogNodeInfo)?.Id;
                own = item.Tag as string == "own";
                recent = item.Tag as string == "recent";
                // Every new selection restarts paging at the first page.
                offset = 0;
                await Run(LoadDevices);
            }
        };
        // Switching the mode only relabels the tree; no data is fetched.
        mode.SelectionChanged += (_, _) => { if (!authorityLost) BuildTree(); };
        Loaded += async (_, _) => await Run(Reload);
        // The lifetime callback can run on any thread, so closing is marshalled to the dispatcher,
        // and the closed flag avoids closing twice.
        CancellationTokenRegistration cancellation = lifetime.Register(() => Dispatcher.BeginInvoke(() => { if (!closed) Close(); }));
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, async (_, _) =>
        {
            // Clears an expired code on the first tick after ExpiresUtc, about one second late at
            // most.
            if (invitationExpires != default && invitationExpires <= DateTimeOffset.UtcNow && code.Text.Length > 0) { code.Clear(); codeDeadline.Text = "Код истёк. Получите новый код регистрации."; }
            // refreshAfter is moved before Run, so if Run returns early the next attempt waits
            // another 20 seconds instead of retrying every tick.
            if (!busy && !closed && !authorityLost && DateTimeOffset.UtcNow >= refreshAfter) { refreshAfter = DateTimeOffset.UtcNow.AddSeconds(20); await Run(LoadDevices); }
        }, Dispatcher);
        // Cancelling stop makes pending session calls end with OperationCanceledException, which
        // Run swallows without touching the closed window.
        Closed += (_, _) => { closed = true; timer.Stop(); cancellation.Dispose(); stop.Cancel(); stop.Dispose(); code.Clear(); };
    }

    private void AddButton(Panel panel, string title, Func<Task> action)
    {
        Button button = new() { Content = title, Margin = new(4), Padding = new(8, 5, 8, 5) };
        // Every button runs its action through Run, so buttons share the busy lock with the tree
        // and the timer.
        buttons.Add(button); panel.Children.Add(button); button.Click += async (_, _) => await Run(action);
    }

    private async Task Run(Func<Task> action)
    {
        // Calls that arrive while another is running are dropped, not queued; a timer tick during
        // a click simply does nothing.
        if (busy || closed || authorityLost) return;
        busy = true;
        foreach (Button item in buttons) item.IsEnabled = false;
        tree.IsEnabled = false;
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is OperatorApiException or HttpRequestException or IOException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // Losing authentication or authorization wipes nodes, devices, members and any shown
            // code and disables the mode box; the finally block then keeps buttons and tree
            // disabled.
            if (exception is OperatorApiException { Failure: OperatorFailure.Authentication or OperatorFailure.Authorization })
            {
                authorityLost = true;
                nodes = []; rows = [];
                members.ItemsSource = null;
                tree.Items.Clear();
                devices.ItemsSource = null;
                invitationId = null; invitationExpires = default; code.Clear(); codeDeadline.Text = "";
                mode.IsEnabled = false;
            }
            status.Text = exception is OperatorApiException { Failure: OperatorFailure.RateLimited } ? "Слишком много запросов. Подождите перед повтором." : "Действие не выполнено. Проверьте связь, полномочия и выбранную область. Для каталога нужен Server 1.13. Не переустанавливайте Agent.";
        }
        finally
        {
            busy = false;
            // Controls come back only if the window is still open and authority is intact.
            if (!closed && !authorityLost) { foreach (Button item in buttons) item.IsEnabled = true; tree.IsEnabled = true; }
        }
    }

    private async Task Reload()
    {
        nodes = await session.CatalogNodes(organization, stop.Token);
        if (administrator)
        {
            // Remembers the chosen member by Id so the choice survives a reload; it falls back to
            // the first member, or null when the list is empty.
            Guid? selected = (members.SelectedItem as CatalogMemberInfo)?.Id;
            CatalogMemberInfo[] people = await session.CatalogMembers(organization, stop.Token);
            members.ItemsSource = people;
            members.SelectedItem = people.FirstOrDefault(x => x.Id == selected) ?? people.FirstOrDefault();
        }
        // The tree must be rebuilt before devices load so the selection state matches the filter
        // fields LoadDevices uses.
        BuildTree();
        await LoadDevices();
    }

    private void BuildTree()
    {
        rebuilding = true;
        tree.Items.Clear();
        // Restores which item is selected from the current filter fields; rebuilding keeps these
        // assignments from firing the selection handler.
        TreeViewItem all = new() { Header = "Все устройства", Tag = "all", IsSelected = selectedNode is null && !own && !recent };
        tree.Items.Add(all);
        tree.Items.Add(new TreeViewItem { Header = "Собственные устройства", Tag = "own", IsSelected = own });
        tree.Items.Add(new TreeViewItem { Header = "Недавние подключения", Tag = "recent", IsSelected = recent });
        TreeViewItem root = new() { Header = mode.SelectedIndex == 0 ? "Клиенты" : "Подразделения", Tag = "all", IsExpanded = true };
        tree.Items.Add(root);
        void Fill(ItemsControl parent, Guid? parentId, int depth)
        {
            // Top-level nodes are at depth 0, so at most nine levels appear; deeper nodes are
            // dropped, which also stops recursion if ParentId values form a cycle.
            if (depth > 8) return;
            // Scans all nodes for each parent, which costs work proportional to the node count
            // squared.
            foreach (CatalogNodeInfo item in nodes.Where(x => x.ParentId == parentId))
            {
                // Site nodes get a suffix, and the previously selected node is re-selected by Id.
                TreeViewItem child = new() { Header = item.Name + (item.Kind == CatalogNodeKind.Site ? " (объект)" : ""), Tag = item, IsExpanded = true, IsSelected = selectedNode == item.Id };
                parent.Items.Add(child);
                Fill(child, item.Id, depth + 1);
            }
        }
        Fill(root, null, 0);
        rebuilding = false;
    }

    private async Task LoadDevices()
    {
        rows = await session.CatalogDevices(organization, selectedNode, own, recent, offset, stop.Token);
        devices.ItemsSource = rows;
        refreshAfter = DateTimeOffset.UtcNow.AddSeconds(20);
        // Example: offset 200 shows page 3.
        status.Text = $"Страница {offset / 100 + 1}, устройств: {rows.Length}. Список обновляется автоматически каждые 20 секунд.";
    }

    private async Task Create(CatalogNodeKind kind)
    {
        // A blank or whitespace-only name is rejected, but the untrimmed text is what gets sent.
        if (name.Text.Trim().Length == 0) { status.Text = "Введите название клиента, подразделения или объекта."; return; }
        // The new node goes under selectedNode, or at the top level when it is null; own and
        // recent play no part.
        CatalogNodeInfo created = await session.CreateCatalogNode(organization, new(selectedNode, kind, name.Text), stop.Token);
        // Selects the new node and resets filters and paging, so the reload shows it.
        selectedNode = created.Id; own = recent = false; name.Clear(); offset = 0;
        await Reload();
    }

    private async Task Issue()
    {
        // Returns without a message when no member or hour count is selected.
        if (members.SelectedItem is not CatalogMemberInfo user || hours.SelectedItem is not int h) return;
        // A code may only target "own devices" or a node whose Kind is Site; a client node or the
        // all view is refused.
        if (!own && !(selectedNode is { } selected && nodes.SingleOrDefault(x => x.Id == selected) is { Kind: CatalogNodeKind.Site })) { status.Text = "Выберите объект или «Собственные устройства»."; return; }
        if (!confirm($"Новый Agent появится в выбранной области. Сотрудник «{user.DisplayName}» получит просмотр и управление на {h} ч. Согласие Agent останется обязательным. Выпустить код?", "DorlaDex — регистрация")) return;
        // A null node id asks for registration into the own-devices area.
        CatalogInvitationInfo invitation = await session.CreateCatalogInvitation(organization, new(own ? null : selectedNode, user.Id, h), stop.Token);
        invitationId = invitation.Id; invitationExpires = invitation.ExpiresUtc; code.Text = invitation.Code;
        // Single cannot fail here because the check above already found this node in nodes when
        // own is false.
        string place = own ? "Собственные устройства" : nodes.Single(x => x.Id == selectedNode).Name;
        // Expiry times from the server are turned into local time for display.
        codeDeadline.Text = $"Область: «{place}», сотрудник: «{user.DisplayName}». Код до {invitation.ExpiresUtc.ToLocalTime():HH:mm:ss}, доступ до {invitation.AccessExpiresUtc.ToLocalTime():dd.MM HH:mm}. Введите код в окне регистрации нового Agent.";
    }

    private async Task Access(bool revoke)
    {
        if (members.SelectedItem is not CatalogMemberInfo user || hours.SelectedItem is not int h || devices.SelectedItem is not CatalogDeviceInfo device) { status.Text = "Выберите устройство и сотрудника."; return; }
        if (!confirm($"{(revoke ? "Отозвать" : "Выдать срочный")} доступ для «{user.DisplayName}» к «{device.Hostname}»?" + (revoke ? " Текущий сеанс будет завершён." : $" Срок {h} ч, с согласием Agent."), "DorlaDex — права доступа")) return;
        // The member and hours are sent even when revoking.
        await session.SetCatalogAccess(organization, device.DeviceId, new(user.Id, h), revoke, stop.Token);
        // Reloads the current page so the access columns show the change.
        await LoadDevices();
    }
}
