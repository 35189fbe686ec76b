using System.Runtime.InteropServices;
using System.Text;

namespace RemoteControl.Shared;

// Windows clipboard over P/Invoke, polled by sequence number: no message-only
// window needed, and true change-detection without comparing contents.
public sealed class ClipboardBridge : IDisposable
{
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint hWndNewOwner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint uFormat);
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint uFormat, nint hMem);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint hMem);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    private Timer? _poll;
    private uint _lastSeq;

    public event Action<string>? Changed;

    public void Start()
    {
        // Baseline taken at start so text already on the clipboard is not reported as a change.
        _lastSeq = GetClipboardSequenceNumber();
        // Fires every 500 ms on a thread-pool thread, so Changed subscribers run off the caller's
        // thread.
        _poll = new Timer(_ => Tick(), null, 500, 500);
    }

    private void Tick()
    {
        var seq = GetClipboardSequenceNumber();
        // The sequence number changes on every clipboard write, including non-text formats;
        // unchanged means nothing to do.
        if (seq == _lastSeq) return;
        _lastSeq = seq;
        var text = GetText();
        // Null or empty text (no text format, clipboard busy) is swallowed, but the sequence is
        // still consumed.
        if (!string.IsNullOrEmpty(text)) Changed?.Invoke(text);
    }

    public string? GetText()
    {
        if (!IsClipboardFormatAvailable(CF_UNICODETEXT)) return null;
        // Fails while another process holds the clipboard; treated the same as "no text".
        if (!OpenClipboard(nint.Zero)) return null;
        try
        {
            var h = GetClipboardData(CF_UNICODETEXT);
            if (h == nint.Zero) return null;
            var p = GlobalLock(h);
            if (p == nint.Zero) return null;
            // Reads up to the first NUL, so the terminator written by SetText bounds the string.
            try { return Marshal.PtrToStringUni(p); }
            finally { GlobalUnlock(h); }
        }
        finally { CloseClipboard(); }
    }

    public void SetText(string text)
    {
        if (!OpenClipboard(nint.Zero)) return;
        try
        {
            // Required so the process becomes clipboard owner before SetClipboardData.
            EmptyClipboard();
            // Trailing NUL needed for CF_UNICODETEXT; "ab" becomes 6 bytes.
            var bytes = Encoding.Unicode.GetBytes(text + "\0");
            var h = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
            if (h == nint.Zero) return;
            var p = GlobalLock(h);
            if (p == nint.Zero) return;
            Marshal.Copy(bytes, 0, p, bytes.Length);
            GlobalUnlock(h);
            // On success the system owns the handle; recording the new sequence stops Tick echoing
            // our own write.
            if (SetClipboardData(CF_UNICODETEXT, h) != nint.Zero)
                _lastSeq = GetClipboardSequenceNumber();
        }
        finally { CloseClipboard(); }
    }

    public void Dispose() => _poll?.Dispose();
}
