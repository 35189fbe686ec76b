/*
 * Gives each server and device identity pair a per-user lock file, so only one agent process can
 * run for that pair while the returned stream stays open.
 */
using RemoteControl.Updates;

namespace RemoteControl.Agent;

internal sealed class AgentAlreadyRunningException : Exception;

internal static class AgentIdentityLock
{
    public static FileStream Acquire(LocalAgentIdentity identity)
    {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaDex", "AgentLocks");
        LocalFiles.PrivateDirectory(directory, true);
        string path = Path.Combine(directory, $"{identity.ServerId:N}-{identity.DeviceId:N}.lock");
        try
        {
            // FileShare.None makes the handle exclusive, so a second open fails with IOException,
            // which becomes AgentAlreadyRunningException.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new AgentAlreadyRunningException();
        }
    }
}
