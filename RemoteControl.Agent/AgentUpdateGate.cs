/*
 * Keeps a remote session and an update from overlapping: whichever reserves first blocks the
 * other. A session frees its hold by disposing the returned object, while an update reservation is
 * never cleared here.
 */
namespace RemoteControl.Agent;

internal sealed class AgentUpdateGate
{
    private readonly object sync = new();
    private bool busy;
    private bool updating;
    public bool IsIdle { get { lock (sync) return !busy && !updating; } }

    public IDisposable? TryEnterSession()
    {
        lock (sync)
        {
            if (updating || busy) return null;
            busy = true;
            return new Release(this);
        }
    }

    public bool TryReserveUpdate()
    {
        lock (sync)
        {
            if (busy || updating) return false;
            updating = true;
            return true;
        }
    }

    private sealed class Release(AgentUpdateGate owner) : IDisposable
    {
        private int disposed;
        public void Dispose()
        {
            // The Interlocked exchange makes repeated Dispose calls free the session only once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lock (owner.sync) owner.busy = false;
        }
    }
}
