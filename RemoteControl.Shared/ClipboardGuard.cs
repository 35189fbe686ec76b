namespace RemoteControl.Shared;

// Prevents echo loops: text that was just applied verbatim from the wire is
// not re-emitted when the local clipboard change notification fires.
public sealed class ClipboardGuard
{
    private string? _lastApplied;

    /// <summary>
    /// Call before writing remote text to the local clipboard.
    /// </summary>
    public void MarkApplied(string text) => _lastApplied = text;

    // Returns true when a local clipboard change should be sent to the peer.
    public bool ShouldSend(string text)
    {
        // One-shot: the first matching change is suppressed and cleared, so later identical local
        // copies are sent.
        if (text == _lastApplied) { _lastApplied = null; return false; }
        return true;
    }
}
