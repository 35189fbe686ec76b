namespace RemoteControl.Shared;

// Accumulates a chunked file transfer (file-offer / file-chunk frames) on
// the receiving side. Files are small by definition, so we buffer in memory
// per transfer; the size is checked against a cap up front.
public sealed class FileReceiver
{
    private sealed class Transfer
    {
        public long Declared;
        public long Received;
        public string Name = "";
        public readonly List<byte[]> Chunks = new();
    }

    private const int MaxActive = 8;
    // Worst-case global cap on buffered bytes when many transfers are in
    // flight concurrently (8 * _maxBytes is too much for default 100 MiB).
    private const long MaxActiveBytes = 200L * 1024 * 1024;
    private readonly Dictionary<string, Transfer> _active = new();
    private readonly LinkedList<string> _order = new();
    private readonly long _maxBytes;
    private long _activeBytes;

    public int ActiveCount => _active.Count;

    public FileReceiver(long maxBytes = 100L * 1024 * 1024) { _maxBytes = maxBytes; }

    public void Begin(string id, string name, long size)
    {
        // Rejects negative and oversized declarations before any buffering; Declared is not
        // otherwise enforced.
        if (size < 0 || size > _maxBytes)
            throw new InvalidOperationException($"file size {size} exceeds cap {_maxBytes}");
        // Evict the oldest partial transfers until under the concurrency cap.
        while (_active.Count >= MaxActive && _order.First is { } head)
        {
            _order.RemoveFirst();
            // Keeps the global byte budget in step with evicted data.
            if (_active.Remove(head.Value, out var dropped)) _activeBytes -= dropped.Received;
        }
        // Re-offering an existing id restarts it: its bytes are released and it moves to the back
        // of the order.
        if (_active.TryGetValue(id, out var existing)) { _activeBytes -= existing.Received; _order.Remove(id); }
        _active[id] = new Transfer { Name = name, Declared = size };
        _order.AddLast(id);
    }

    public void Chunk(string id, int seq, byte[] data)
    {
        if (!_active.TryGetValue(id, out var t))
            throw new InvalidOperationException("chunk for unknown transfer");
        // Chunks must arrive as 0, 1, 2...; a repeat or gap throws without dropping the transfer.
        if (seq != t.Chunks.Count)
            throw new InvalidOperationException($"out-of-order chunk (expected {t.Chunks.Count}, got {seq})");
        // Per-file cap applies to actual bytes received, independent of the declared size.
        if (t.Received + data.Length > _maxBytes)
        {
            DropTransfer(id, t);
            throw new InvalidOperationException("transfer exceeds size cap");
        }
        // Exceeding the shared budget drops only this transfer, not the older ones.
        if (_activeBytes + data.Length > MaxActiveBytes)
        {
            DropTransfer(id, t);
            throw new InvalidOperationException("active transfers exceed global byte budget");
        }
        t.Received += data.Length;
        _activeBytes += data.Length;
        t.Chunks.Add(data);
    }

    private void DropTransfer(string id, Transfer t)
    {
        _activeBytes -= t.Received;
        _active.Remove(id);
        _order.Remove(id);
    }

    public (string Name, byte[] Bytes) End(string id)
    {
        if (!_active.TryGetValue(id, out var t)) throw new InvalidOperationException("end for unknown transfer");
        _active.Remove(id);
        _order.Remove(id);
        _activeBytes -= t.Received;
        // Output length is what arrived, which may differ from the declared size.
        var buf = new byte[t.Received];
        var off = 0;
        foreach (var c in t.Chunks) { Buffer.BlockCopy(c, 0, buf, off, c.Length); off += c.Length; }
        return (t.Name, buf);
    }
}
