/*
 * Shows the chat history between the two sides in a rich text box and sends typed lines through
 * AgentConnection.TrySendChatAsync. Every incoming message, whole-history replacement and note
 * first goes into the _entries list. Until OnLoad has run, entries are only stored; OnLoad paints
 * them all at once, and after that each new entry is also drawn directly. Calls from other threads
 * are re-posted to the UI thread with BeginInvoke. Closing by the user only hides the window, so
 * the history and the object survive for the next Show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RemoteControl.Shared;

namespace RemoteControl.Agent;

/// <summary>
/// Das Chat-Fenster des Copiloten: ein kurzes Fenster, in dem Nachrichten
/// zwischen Kunde und Support hin und her gehen.
///
/// Der Verlauf kann als Ganzes ersetzt werden; ein neuerer Stand ersetzt den
/// älteren vollständig. Schließen durch den Benutzer versteckt das Fenster nur.
/// </summary>
internal sealed class ChatForm : Form
{
    /// <summary>
    /// Blue marks the agent side's sender names and the window's accents; Green marks the other
    /// side's sender names.
    /// </summary>
    private static readonly Color Blue = Color.FromArgb(19, 111, 232);
    private static readonly Color Green = Color.FromArgb(28, 166, 112);
    private static readonly Color Ink = Color.FromArgb(38, 50, 64);
    private static readonly Color Muted = Color.FromArgb(122, 134, 150);

    private readonly AgentConnection _agent;
    private readonly RichTextBox _log = new();
    private readonly TextBox _input = new();
    private readonly Button _sendButton = new();
    private readonly Font _regular;
    private readonly Font _bold;
    private readonly Font _italic;

    /// <summary>
    /// Was im Verlauf steht – auch, was vor dem ersten Anzeigen eintrifft;
    /// gemalt wird es beim Laden des Fensters.
    /// </summary>
    private readonly List<ChatEntry> _entries = new();
    /// <summary>
    /// Set once in OnLoad; before that nothing is drawn into the log control and ScrollToEnd does
    /// nothing.
    /// </summary>
    private bool _painted;

    /// <summary>Was im Verlauf steht: eine Nachricht beider Seiten oder eine Anmerkung.</summary>
    private readonly record struct ChatEntry(ChatMessage? Message, string? Note);

    public ChatForm(AgentConnection agent)
    {
        _agent = agent;

        Text = "Chat – MiroTro Fernsupport";
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.FromArgb(244, 248, 253);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        MinimizeBox = false;
        // das Symbol der EXE
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        _regular = new Font(Font, FontStyle.Regular);
        _bold = new Font(Font, FontStyle.Bold);
        _italic = new Font(Font, FontStyle.Italic);

        BuildLayout();
        // The handle is created here on the UI thread, so InvokeRequired moves calls from the
        // network thread onto it even before the window is first shown.
        CreateHandle();
    }

    /// <summary>
    /// Show opens the window without taking focus; ShowAndFocus calls Activate when focus is
    /// wanted.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    private void BuildLayout()
    {
        // All sizes are given for a font 18 pixels high and scaled by the real height: at a height
        // of 27 the factor is 1.5, so S(14) becomes 21.
        var scale = Font.Height / 18f;   // Designmaß ist der Schriftgrad 10
        int S(int designPixels) => (int)Math.Round(designPixels * scale);

        // ── Hinweis oben: beide Seiten, derselbe Verlauf ──
        var note = new Label
        {
            Dock = DockStyle.Top,
            Text = "Alle Beteiligten sehen denselben Verlauf.",
            ForeColor = Muted,
            AutoSize = false,
            Height = LineHeight(Font) + S(10),
            Padding = new Padding(S(4), S(6), S(4), 0)
        };
        var noteBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = note.Height + S(6),
            Padding = new Padding(S(14), 0, S(14), S(6)),
            BackColor = Color.White
        };
        noteBar.Controls.Add(note);
        // Added after the label, this thin strip is docked first and runs along the bottom edge,
        // with the label above it.
        noteBar.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = S(3), BackColor = Blue });

        // ── Verlauf in der Mitte ──
        _log.Dock = DockStyle.Fill;
        _log.ReadOnly = true;
        _log.BorderStyle = BorderStyle.None;
        _log.BackColor = Color.White;
        _log.ForeColor = Ink;
        _log.Font = _regular;
        _log.ScrollBars = RichTextBoxScrollBars.Vertical;
        _log.TabStop = false;
        _log.DetectUrls = false;

        var logHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(S(10)),
            BackColor = Color.White,
            Margin = new Padding(0)
        };
        logHost.Controls.Add(_log);

        // ── Eingabe unten ──
        _input.Dock = DockStyle.Fill;
        _input.Font = _regular;
        _input.MaxLength = ChatLimits.MaximumTextLength;
        _input.KeyDown += OnInputKeyDown;

        _sendButton.Text = "Senden";
        _sendButton.Dock = DockStyle.Right;
        // The button is at least 96 design pixels wide, or wider if its bold caption plus 28
        // design pixels of padding needs more.
        _sendButton.Width = Math.Max(S(96), TextWidth(_bold, _sendButton.Text) + S(28));
        _sendButton.FlatStyle = FlatStyle.Flat;
        _sendButton.BackColor = Blue;
        _sendButton.ForeColor = Color.White;
        _sendButton.Font = _bold;
        _sendButton.Cursor = Cursors.Hand;
        _sendButton.FlatAppearance.BorderSize = 0;
        _sendButton.Click += (_, _) => SendInput();

        var inputBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = Math.Max(S(52), LineHeight(Font) + S(26)),
            Padding = new Padding(S(14), S(6), S(14), S(10)),
            BackColor = Color.FromArgb(244, 248, 253)
        };
        var inputHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, S(4), S(8), S(4))
        };
        inputHost.Controls.Add(_input);
        inputBar.Controls.Add(inputHost);
        inputBar.Controls.Add(_sendButton);

        // logHost is added first because docking lays out controls from the last added to the
        // first. The top and bottom bars take their edges and the fill panel gets what is left.
        Controls.Add(logHost);
        Controls.Add(inputBar);
        Controls.Add(noteBar);

        ClientSize = new Size(S(460), S(420));
        // The frame size (window minus client area) is added so that the client area, not the
        // whole window, cannot shrink below 360 by 260 design pixels.
        MinimumSize = new Size(S(360) + (Width - ClientSize.Width), S(260) + (Height - ClientSize.Height));
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Only the key code is checked, so Enter with Shift or Ctrl also sends.
        if (e.KeyCode != Keys.Enter)
            return;
        e.Handled = true;
        e.SuppressKeyPress = true;   // kein Ton, kein Zeilenumbruch im Feld
        SendInput();
    }

    private async void SendInput()
    {
        // Input made only of whitespace sends nothing and leaves the field untouched.
        var text = _input.Text.Trim();
        if (text.Length == 0)
            return;
        // The field is cleared before the await, so after a failed send the text is gone and only
        // the note below appears in the history.
        _input.Clear();
        _input.Focus();

        // ist die Verbindung weg, steht eine Anmerkung im Verlauf
        if (!await _agent.TrySendChatAsync(text))
            Note("Nicht gesendet – keine Verbindung zum Server.");
    }

    /// <summary>Nachricht an den Verlauf anhängen (kommt aus dem Netzwerk-Thread).</summary>
    public void Append(ChatMessage message)
    {
        // Network callbacks can still arrive after the window is disposed; they are dropped.
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Append(message)));
            return;
        }
        // Every entry is kept even after painting, so RepaintAll can redraw the whole history.
        _entries.Add(new ChatEntry(message, null));
        if (!_painted)
            return;                 // gemalt wird beim ersten Anzeigen aus _entries
        Render(message);
        ScrollToEnd();
    }

    /// <summary>Den ganzen Verlauf ersetzen (kommt aus dem Netzwerk-Thread).</summary>
    public void Replace(IReadOnlyList<ChatMessage> messages)
    {
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Replace(messages)));
            return;
        }
        // Notes are entries too, so a replacement removes them along with the old messages.
        _entries.Clear();
        foreach (var message in messages)
            _entries.Add(new ChatEntry(message, null));
        if (!_painted)
            return;
        RepaintAll();
    }

    /// <summary>Eine Anmerkung im Verlauf – kursiv und gedämpft.</summary>
    public void Note(string text)
    {
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Note(text)));
            return;
        }
        _entries.Add(new ChatEntry(null, text));
        if (!_painted)
            return;
        RenderNote(text);
        ScrollToEnd();
    }

    /// <summary>
    /// Beim ersten Anzeigen den ganzen Verlauf malen – die eingehenden Nachrichten
    /// gehen davon aus, dass die Zeichenfläche steht.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // _painted is set before RepaintAll so that the ScrollToEnd at its end is not skipped.
        _painted = true;
        RepaintAll();
    }

    private void RepaintAll()
    {
        _log.Clear();
        foreach (var entry in _entries)
        {
            if (entry.Message is { } message)
                Render(message);
            else if (entry.Note is { } note)
                RenderNote(note);
        }
        ScrollToEnd();
    }

    private void Render(ChatMessage message)
    {
        // A message without a send time (default DateTime) is stamped with the current time;
        // either way it is shown in local time as HH:mm.
        var sent = (message.SentUtc == default ? DateTime.UtcNow : message.SentUtc).ToLocalTime();
        AppendRun($"[{sent:HH:mm}] ", Muted, _regular);
        AppendRun(message.Sender + ": ", message.FromAgent ? Blue : Green, _bold);
        AppendRun(message.Text + Environment.NewLine, Ink, _regular);
    }

    private void RenderNote(string text)
        => AppendRun(text + Environment.NewLine, Muted, _italic);

    private void AppendRun(string text, Color color, Font font)
    {
        // An empty selection at the end makes the colour and font apply to the text appended next,
        // not to existing text.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionLength = 0;
        _log.SelectionColor = color;
        _log.SelectionFont = font;
        _log.AppendText(text);
    }

    private void ScrollToEnd()
    {
        // vor dem ersten Anzeigen gibt es keine Zeichenfläche
        if (!_painted)
            return;
        // Moving the caret to the end and scrolling to it keeps the newest line in view.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionLength = 0;
        _log.ScrollToCaret();
    }

    /// <summary>Anzeigen, nach vorn holen und das Eingabefeld fokussieren.</summary>
    public void ShowAndFocus(IWin32Window owner)
    {
        Show(owner);
        // A minimized window is set back to Normal so that Activate brings it into view.
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
        _input.Focus();
    }

    /// <summary>
    /// Anzeigen, ohne den Blick zu erzwingen: ist das Fenster schon sichtbar,
    /// bleibt es, wo es ist; sonst geht es ohne Aktivierung auf.
    /// </summary>
    public void ShowQuietly(IWin32Window owner)
    {
        if (Visible)
            return;
        Show(owner);
    }

    /// <summary>Schließen durch den Benutzer versteckt das Fenster nur.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Other close reasons, such as the owner closing or the application exiting, go on to real
        // closing and disposal.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    private static int TextWidth(Font font, string sample)
        => System.Windows.Forms.TextRenderer.MeasureText(sample, font).Width;

    /// <summary>
    /// "Xg" covers both a capital's height and a descender; two pixels are added as a margin.
    /// </summary>
    private static int LineHeight(Font font)
        => System.Windows.Forms.TextRenderer.MeasureText("Xg", font).Height + 2;

    protected override void Dispose(bool disposing)
    {
        // The fonts are disposed after base.Dispose, so the controls using them are gone first.
        base.Dispose(disposing);
        if (disposing)
        {
            _regular.Dispose();
            _bold.Dispose();
            _italic.Dispose();
        }
    }
}
