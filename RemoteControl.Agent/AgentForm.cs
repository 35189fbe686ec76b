/*
 * Builds and runs the agent's fixed-size main window. The constructor routes the connection's
 * status, viewer-count and chat events into handlers that move onto the UI thread. BuildLayout
 * measures text to size every control, then fits the window to the current monitor. Viewer counts
 * drive both the header badge and an idle countdown that closes the form once nobody has watched
 * for the configured minutes. Incoming chat goes to a separate chat window and raises an unread
 * counter on the chat button while that window is hidden. Closing runs in two passes so the
 * connection can be disposed asynchronously before the form actually goes away.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using RemoteControl.Shared;
using System.Drawing;
using System.Windows.Forms;

namespace RemoteControl.Agent;

/// <summary>
/// Agent window: a logo stripe, a clear connection status, the user's ID that
/// may be given to a helper, a prominent input switch and a single
/// connect/disconnect action.
/// Support chat is a separate movable window opened from the button below.
/// All pixel values are authored for the classic 96 DPI layout (18 px UI font)
/// and scaled to the current DPI.
/// </summary>
public sealed class AgentForm : Form
{
    private static readonly Color Blue = Color.FromArgb(19, 111, 232);
    private static readonly Color Green = Color.FromArgb(28, 166, 112);

    /// <summary>
    /// Owned by this form; it is disposed asynchronously in OnClosing, after the chat window.
    /// </summary>
    private readonly AgentConnection _agent;
    private readonly ChatForm _chat;
    /// <summary>
    /// Messages that arrived while the chat window was hidden; reset when the chat is opened or
    /// activated.
    /// </summary>
    private int _unreadChat;
    private readonly string _agentId;
    /// <summary>
    /// Zero means the idle countdown is switched off entirely.
    /// </summary>
    private readonly TimeSpan _idleTimeout;
    /// <summary>
    /// Only meaningful while _idleTimer is running; each restart moves it to now plus _idleTimeout.
    /// </summary>
    private DateTime _idleDeadlineUtc;
    /// <summary>
    /// Mirrors the last status reported by the connection and decides whether the action button
    /// disconnects or reconnects.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Set on the first closing pass, so the second Close call falls through and really closes the
    /// form.
    /// </summary>
    private bool _closing;

    private readonly Label _statusDot = new();
    private readonly Label _statusTitle = new();
    private readonly Label _statusDetail = new();
    private readonly Label _idLabel = new();
    private readonly CheckBox _inputToggle = new();
    private readonly Label _inputDetail = new();
    private readonly Button _actionButton = new();
    private readonly Button _chatButton = new();
    private readonly OperatorBadge _operatorBadge = new();
    private readonly Label _operatorLabel = new();
    private readonly ToolTip _statusTip = new();
    /// <summary>
    /// Ticks once per second so the remaining time label counts down visibly and the deadline is
    /// checked.
    /// </summary>
    private readonly System.Windows.Forms.Timer _idleTimer = new() { Interval = 1000 };
    private readonly Label _idleLabel = new();

    public AgentForm(AgentSettings settings, string agentId)
    {
        _agentId = agentId;
        // Negative settings are clamped to zero, which disables the countdown rather than closing
        // at once.
        _idleTimeout = TimeSpan.FromMinutes(Math.Max(0, settings.IdleTimeoutMinutes));
        _agent = new AgentConnection(settings, agentId);
        _agent.StatusChanged += OnStatusChanged;
        _agent.ViewerCountChanged += OnViewerCountChanged;
        _chat = new ChatForm(_agent);
        _agent.ChatReceived += OnChatReceived;
        // A history snapshot replaces the chat contents, while single messages are appended in
        // OnChatReceived.
        _agent.ChatHistoryReceived += messages => _chat.Replace(messages);
        Text = "MiroTro Fernsupport";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(244, 248, 253);
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        BuildLayout();
        _idleTimer.Tick += (_, _) => OnIdleTick();
        // BuildLayout has already started a countdown through ApplyViewerCount(0); this sets the
        // deadline again from the moment construction finishes.
        RestartIdleCountdown();

        // The connection is started only once the window is on screen; until the first
        // StatusChanged event, the card shows the connecting state set at the end of BuildLayout.
        Shown += async (_, _) => await _agent.ConnectAsync();
        FormClosing += OnClosing;
    }

    /// <summary>
    /// Lays out all controls relative to the form's current font.
    /// </summary>
    private void BuildLayout()
    {
            // All values below follow the WinForms convention of being authored
            // for the 96 dpi layout and scaled up by the current DPI factor.
            var scale = Font.Height / 18f;
            // Converts a 96 DPI design value to pixels; for example, if Font.Height is 27, scale
            // is 1.5 and Px(32) returns 48.
            int Px(int designPixels) => (int)Math.Round(designPixels * scale);
            var bodyBold = new Font(Font, FontStyle.Bold);
            var headline = new Font(Font.FontFamily, 11f, FontStyle.Bold);
            var stateFont = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            var idFont = new Font("Consolas", 28f, FontStyle.Bold);

            var formattedId = FormatId(_agentId);
            // The content width is the largest of a design minimum and the measured widths of the
            // longest texts plus their padding, so larger fonts widen the window instead of
            // clipping text.
            int content = Math.Max(Px(456), TextWidth(bodyBold, "Fernsteuerung erlauben (Maus und Tastatur)") + Px(44));
            content = Math.Max(content, TextWidth(Font, "Der Helfer sieht nur zu und kann nichts bedienen.") + Px(64));
            content = Math.Max(content, TextWidth(idFont, formattedId) + Px(120));
            // Measuring the text with an unread count of 9 reserves room for a one-digit count on
            // the chat button.
            content = Math.Max(content, TextWidth(bodyBold, ChatButtonText(9)) + Px(120));
            int margin = Px(32);
            int clientWidth = content + margin * 2;

            // Header with the wordmark logo.
            int logoSize = Px(105);
            var header = new Panel { Dock = DockStyle.Top, Height = Px(132), BackColor = Color.White };
            var logo = new PictureBox
            {
                Size = new Size(logoSize * 2, logoSize),
                Left = (clientWidth - logoSize * 2) / 2,
                Top = Px(10),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            // If the embedded logo resource is missing, the stream is null and the header simply
            // shows no picture.
            using (var stream = typeof(AgentForm).Assembly.GetManifestResourceStream(
                       "RemoteControl.Agent.Assets.mirotro-logo.png"))
            {
                if (stream != null)
                {
                    using var loaded = Image.FromStream(stream);
                    // Image.FromStream needs its stream for the image's lifetime, so a copy is
                    // made before the stream and the loaded image are disposed.
                    logo.Image = new Bitmap(loaded);
                }
            }
            // Presenter badge in the header corner, top-aligned with the
            // wordmark logo, clear of the header's bottom accent line.
            int badgeSize = Px(38);
            // The badge sits at the right margin; the 140 px label beneath it is right-aligned so
            // its text ends under the badge.
            _operatorBadge.SetBounds(clientWidth - margin - badgeSize, Px(14), badgeSize, badgeSize);
            _operatorLabel.AutoSize = false;
            _operatorLabel.SetBounds(clientWidth - margin - Px(140), Px(14) + badgeSize + Px(2), Px(140), LineHeight(Font));
            _operatorLabel.TextAlign = ContentAlignment.MiddleRight;
            _operatorLabel.ForeColor = Color.FromArgb(91, 105, 123);
            _operatorLabel.AutoEllipsis = true;
            var accent = new Panel { Dock = DockStyle.Bottom, Height = Px(5), BackColor = Blue };
            header.Controls.AddRange([logo, _operatorBadge, _operatorLabel, accent]);
            // Puts the header into the no-viewer state and starts the idle countdown before any
            // viewer count has arrived.
            ApplyViewerCount(0);

            // Connection status card.
            var statusCard = RoundedPanel(Color.White, Px(24));
            statusCard.SetBounds(margin, Px(158), content, Px(90));
            var dotWidth = TextWidth(stateFont, "●");
            _statusDot.SetBounds(Px(22), Px(21), dotWidth, LineHeight(stateFont));
            _statusDot.Text = "●";
            _statusDot.Font = stateFont;
            _statusDot.TextAlign = ContentAlignment.MiddleLeft;
            // The title and detail start just right of the measured dot width, so the dot never
            // overlaps the text at any DPI.
            var textLeft = Px(22) + dotWidth + Px(8);
            var textWidth = content - textLeft - Px(22);
            _statusTitle.SetBounds(textLeft, Px(17), textWidth, LineHeight(headline));
            _statusTitle.Font = headline;
            _statusTitle.AutoEllipsis = true;
            // Two lines tall so a longer detail can wrap once before being cut with an ellipsis.
            _statusDetail.SetBounds(textLeft, Px(45), textWidth, LineHeight(Font) * 2);
            _statusDetail.ForeColor = Color.FromArgb(91, 105, 123);
            _statusDetail.AutoEllipsis = true;
            statusCard.Controls.AddRange([_statusDot, _statusTitle, _statusDetail]);

            // "Your ID" section.
            var idCaption = new Label { Text = "Ihre Support-ID", AutoSize = true, ForeColor = Color.FromArgb(80, 96, 116), Font = bodyBold, Top = Px(282) };
            idCaption.Left = (clientWidth - TextWidth(bodyBold, idCaption.Text)) / 2;

            // At least 376 design pixels wide, or wider if the formatted ID needs more room.
            var idWidth = Math.Max(Px(376), TextWidth(idFont, formattedId) + Px(40));
            var idPanel = RoundedPanel(Color.FromArgb(229, 240, 255), Px(22));
            idPanel.SetBounds((clientWidth - idWidth) / 2, Px(312), idWidth, Px(94));
            _idLabel.Dock = DockStyle.Fill;
            _idLabel.TextAlign = ContentAlignment.MiddleCenter;
            _idLabel.Text = formattedId;
            _idLabel.ForeColor = Blue;
            _idLabel.Font = idFont;
            idPanel.Controls.Add(_idLabel);

            var copyWidth = Math.Max(Px(168), TextWidth(bodyBold, "ID kopieren") + Px(40));
            var copyButton = StyledButton("ID kopieren", Color.White, Blue, true, bodyBold);
            copyButton.SetBounds((clientWidth - copyWidth) / 2, Px(424), copyWidth, Px(42));
            copyButton.Click += (_, _) =>
            {
                // Copies the raw ID without the spaces FormatId inserts for display.
                Clipboard.SetText(_agentId);
                copyButton.Text = "Kopiert ✓";
                // A one-shot timer restores the caption after 1.6 seconds and disposes itself; the
                // IsDisposed check covers a form closed in the meantime.
                var timer = new System.Windows.Forms.Timer { Interval = 1600 };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    if (!IsDisposed) copyButton.Text = "ID kopieren";
                };
                timer.Start();
            };

            // Input switch card.
            var inputCard = RoundedPanel(Color.White, Px(20));
            inputCard.SetBounds(margin, Px(480), content, Px(70));
            _inputToggle.AutoSize = true;
            _inputToggle.Location = new Point(Px(20), Px(12));
            _inputToggle.Text = "Fernsteuerung erlauben (Maus und Tastatur)";
            _inputToggle.Font = bodyBold;
            _inputToggle.BackColor = Color.White;
            _inputToggle.Cursor = Cursors.Hand;
            // The initial state is assigned before CheckedChanged is subscribed, so building the
            // layout does not call SetInputEnabled.
            _inputToggle.Checked = _agent.InputEnabled;
            _inputToggle.CheckedChanged += (_, _) =>
            {
                _agent.SetInputEnabled(_inputToggle.Checked);
                UpdateInputCard();
            };
            _inputDetail.AutoSize = true;
            _inputDetail.Location = new Point(Px(40), Px(40));
            _inputDetail.ForeColor = Color.FromArgb(91, 105, 123);
            inputCard.Controls.AddRange([_inputToggle, _inputDetail]);
            UpdateInputCard();

            ApplyButtonStyle(_chatButton, Color.White, Blue, true, bodyBold);
            _chatButton.SetBounds(margin + Px(40), Px(564), content - Px(80), Px(46));
            _chatButton.Click += (_, _) => OpenChat();
            _chat.Activated += (_, _) => ClearUnreadChat();
            UpdateChatButton();

            _actionButton.Text = "Verbindung trennen";
            ApplyButtonStyle(_actionButton, Blue, Color.White, false, bodyBold);
            // Each control below is placed from the bottom of the previous one, and the ideal
            // window height is taken from the idle label's bottom.
            _actionButton.SetBounds(margin + Px(40), _chatButton.Bottom + Px(12), content - Px(80), Px(52));
            _actionButton.Click += async (_, _) =>
            {
                // Disabled while the asynchronous connect or disconnect runs, so repeated clicks
                // cannot start overlapping calls.
                _actionButton.Enabled = false;
                if (_connected)
                    await _agent.DisconnectAsync(true);
                else
                    await _agent.ConnectAsync();
                _actionButton.Enabled = true;
            };

            _idleLabel.AutoSize = false;
            _idleLabel.SetBounds(margin, _actionButton.Bottom + Px(8), content, LineHeight(Font));
            _idleLabel.TextAlign = ContentAlignment.MiddleCenter;
            _idleLabel.ForeColor = Color.FromArgb(122, 134, 150);
            _idleLabel.AutoEllipsis = true;

            // Whether the controls fit is decided by the working area of the
            // monitor the window appears on, not by a fixed built-in resolution.
            Controls.AddRange([header, statusCard, idCaption, idPanel, copyButton, inputCard, _chatButton, _actionButton, _idleLabel]);
            // Example: an ideal client height of 800 on a working area 700 high with a 39 px frame
            // gives a client height of 661 and turns on scrolling.
            var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            var frameBorder = new Size(Width - ClientSize.Width, Height - ClientSize.Height);
            var idealClient = new Size(clientWidth, _idleLabel.Bottom + margin);
            var fitted = new Size(
                Math.Min(idealClient.Width, workingArea.Width - frameBorder.Width),
                Math.Min(idealClient.Height, workingArea.Height - frameBorder.Height));
            AutoScroll = fitted != idealClient;
            ClientSize = fitted;
            // Equal minimum and maximum sizes lock the window at its fitted size.
            MaximumSize = MinimumSize = Size;
            SetStatus(new AgentStatus(AgentConnectionState.Connecting, "Verbindung wird hergestellt …", "Einen Moment bitte."));
    }

    private static int TextWidth(Font font, string sample) =>
        TextRenderer.MeasureText(sample, font).Width;

    private static int LineHeight(Font font) =>
        TextRenderer.MeasureText("Xg", font).Height + 2;

    private void UpdateInputCard()
    {
        var allowed = _inputToggle.Checked;
        // The caption turns red while remote control is blocked.
        _inputToggle.ForeColor = allowed ? Color.FromArgb(38, 50, 64) : Color.FromArgb(198, 60, 60);
        _inputDetail.Text = allowed
            ? "Der Helfer kann Ihren Rechner bedienen."
            : "Der Helfer sieht nur zu und kann nichts bedienen.";
    }

    private void OnStatusChanged(AgentStatus status)
    {
        // Connection events may arrive on a worker thread, so the update is posted to the UI
        // thread; events after disposal are dropped.
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(() => SetStatus(status));
        else SetStatus(status);
    }

    private void OnViewerCountChanged(int count)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(() => ApplyViewerCount(count));
        else ApplyViewerCount(count);
    }

    private void OnChatReceived(ChatMessage message)
    {
        // Once closing has begun the chat window is disposed and must not be shown again.
        if (IsDisposed || _closing) return;
        // Re-enters this method on the UI thread, so the rest of it always runs there.
        if (InvokeRequired) { BeginInvoke(() => OnChatReceived(message)); return; }

        _chat.Append(message);
        // The chat may be a movable window of its own rather than visible in
        // this one, so count up whenever it is not currently on screen.
        if (_chat.Visible) return;
        _unreadChat++;
        UpdateChatButton();
        _chat.ShowQuietly(this);
    }

    private void OpenChat()
    {
        // Clears the counter before showing the window; the Activated handler would clear it as
        // well.
        ClearUnreadChat();
        _chat.ShowAndFocus(this);
    }

    private void ClearUnreadChat()
    {
        // Avoids rewriting the button when nothing is unread.
        if (_unreadChat == 0) return;
        _unreadChat = 0;
        UpdateChatButton();
    }

    private void UpdateChatButton()
    {
        _chatButton.Text = ChatButtonText(_unreadChat);
        // Green text and border signal unread messages; blue is the normal style.
        _chatButton.ForeColor = _unreadChat > 0 ? Green : Blue;
        _chatButton.FlatAppearance.BorderColor = _unreadChat > 0 ? Green : Blue;
    }

    private static string ChatButtonText(int unread) =>
        unread <= 0 ? "Chat mit dem Betreuer" : $"Chat mit dem Betreuer ({unread} neu)";

    /// <summary>
    /// An unattended agent must not stay online forever. The countdown is the
    /// configured idle timeout without a connected viewer; it pauses whenever
    /// the operator is watching and restarts when the last one left.
    /// </summary>
    private void RestartIdleCountdown()
    {
        // With a timeout of zero, no deadline is set and the timer is never started.
        if (_idleTimeout <= TimeSpan.Zero)
        {
            _idleLabel.Text = string.Empty;   // value 0 disables the countdown
            return;
        }
        // Example: with 10 minutes configured, the deadline is 10 minutes from now and the label
        // first shows 10:00.
        _idleDeadlineUtc = DateTime.UtcNow + _idleTimeout;
        _idleTimer.Start();
        ShowRemainingIdleTime();
    }

    private void StopIdleCountdown()
    {
        _idleTimer.Stop();
        _idleLabel.Text = string.Empty;
    }

    private void OnIdleTick()
    {
        // The deadline is compared against the clock rather than counting ticks, so delayed ticks
        // do not extend the timeout.
        if (DateTime.UtcNow >= _idleDeadlineUtc)
        {
            _idleTimer.Stop();
            AgentLog.Info($"Seit {_idleTimeout.TotalMinutes:0} Minuten sieht niemand zu - Agent wird beendet.");
            // Close goes through OnClosing, which disconnects the agent before the window actually
            // closes.
            Close();
            return;
        }
        ShowRemainingIdleTime();
    }

    private void ShowRemainingIdleTime()
    {
        var remaining = _idleDeadlineUtc - DateTime.UtcNow;
        // A tick that runs late could otherwise produce a negative remaining time.
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        // Shows minutes and seconds, for example 4:59 one second after a 5-minute countdown
        // starts.
        _idleLabel.Text = $"Ohne zusehenden Betreuer schließt sich dieses Fenster in {remaining:m\\:ss}.";
    }

    private void ApplyViewerCount(int count)
    {
        // Any report of zero viewers restarts the full timeout, so the countdown always measures
        // time since the last viewer left.
        if (count > 0) StopIdleCountdown();
        else RestartIdleCountdown();
        _operatorBadge.Viewers = count;
        _operatorLabel.Text = count > 0
            ? (count == 1 ? "Betreuer verbunden" : $"{count} Betreuer verbunden")
            : "Niemand verbunden";
        _operatorLabel.ForeColor = count > 0 ? Green : Color.FromArgb(122, 134, 150);
        // The badge's description serves as tooltip for the badge and its label.
        _statusTip.SetToolTip(_operatorBadge, _operatorBadge.Description);
        _statusTip.SetToolTip(_operatorLabel, _operatorBadge.Description);
    }

    private void SetStatus(AgentStatus status)
    {
        // Only the Connected state counts as connected; Connecting and Reconnecting leave the
        // action button offering a reconnect.
        _connected = status.State == AgentConnectionState.Connected;
        _statusTitle.Text = status.Title;
        _statusDetail.Text = status.Detail;
        // Full text as a hint for when the label had to be ellipsed.
        _statusTip.SetToolTip(_statusDetail, status.Detail);
        _statusTip.SetToolTip(_statusTitle, status.Title);
        // Green means connected, amber means a connection attempt is under way, and red covers
        // every other state.
        _statusDot.ForeColor = status.State switch
        {
            AgentConnectionState.Connected => Green,
            AgentConnectionState.Connecting or AgentConnectionState.Reconnecting
                => Color.FromArgb(237, 164, 34),
            _ => Color.FromArgb(220, 72, 72)
        };
        _actionButton.Text = _connected ? "Verbindung trennen" : "Erneut verbinden";
        // When connected, the button is red and disconnects; otherwise it is blue and reconnects.
        _actionButton.BackColor = _connected ? Color.FromArgb(227, 72, 72) : Blue;
    }

    private async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Second pass, started by the Close call at the end of the first pass: the close is not
        // cancelled, so the form closes.
        if (_closing) return;
        // The first pass cancels the close so the asynchronous shutdown can finish; the timer is
        // stopped first so the countdown cannot call Close again meanwhile.
        e.Cancel = true;
        _closing = true;
        _idleTimer.Stop();
        _idleTimer.Dispose();
        // Disabling the form blocks user input while the connection is being disposed.
        Enabled = false;
        _chat.Dispose();
        await _agent.DisposeAsync();
        Close();
    }

    /// <summary>Groups the ID digits: 48293715 -> 4829  3715.</summary>
    private static string FormatId(string id) =>
        id.Length == Protocol.AgentIdLength ? $"{id[..4]}  {id[4..]}" : id;

    private static Panel RoundedPanel(Color color, int radius)
    {
        var panel = new Panel { BackColor = color };
        // The rounded region is rebuilt on every resize; a zero-sized panel is skipped because its
        // arcs would not fit.
        panel.SizeChanged += (_, _) =>
        {
            if (panel.Width < 1 || panel.Height < 1) return;
            using var path = new GraphicsPath();
            // Each corner arc is drawn in a square twice the radius wide; with a radius of 24, the
            // squares are 48 pixels.
            var d = radius * 2;
            path.AddArc(0, 0, d, d, 180, 90);
            path.AddArc(panel.Width - d, 0, d, d, 270, 90);
            path.AddArc(panel.Width - d, panel.Height - d, d, d, 0, 90);
            path.AddArc(0, panel.Height - d, d, d, 90, 90);
            path.CloseFigure();
            // The region clips both painting and mouse hits to the rounded shape.
            panel.Region = new Region(path);
        };
        return panel;
    }

    private static Button StyledButton(string text, Color back, Color fore, bool border, Font font)
    {
        var button = new Button { Text = text };
        ApplyButtonStyle(button, back, fore, border, font);
        return button;
    }

    private static void ApplyButtonStyle(Button button, Color back, Color fore, bool border, Font font)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = back;
        button.ForeColor = fore;
        button.Font = font;
        button.Cursor = Cursors.Hand;
        // The border is always set to blue here; UpdateChatButton later recolours the chat
        // button's border.
        button.FlatAppearance.BorderColor = Blue;
        button.FlatAppearance.BorderSize = border ? 1 : 0;
    }
}
