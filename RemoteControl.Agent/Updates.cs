using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace RemoteControl.Updates;

/// <summary>Trust settings compiled into this build; test faults only act in a test build.</summary>
public sealed record UpdateTrust(bool TestBuild)
{
    public static UpdateTrust Embedded() => new(false);
}

public sealed record InstallationConfig(bool MachineService, string IdentityPath, string? TestFault = null);

public sealed record PendingUpdate(long Sequence, bool Staged);

public sealed record UpdateState(long Current, PendingUpdate? Pending = null);

/// <summary>An installed copy: config.json and state.json in the root, one folder per version under versions/.</summary>
public sealed class UpdateInstallation(string root, UpdateTrust trust)
{
    public string Root { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    public UpdateTrust Trust { get; } = trust;
    public InstallationConfig Config => LocalFiles.Read<InstallationConfig>(Path.Combine(Root, "config.json"));
    public UpdateState State => LocalFiles.Read<UpdateState>(Path.Combine(Root, "state.json"));
    public string VersionPath(long sequence) => Path.Combine(Root, "versions", sequence.ToString());
}

/// <summary>Where the machine service keeps its program and data.</summary>
public sealed class MachineServiceLayout
{
    public string ProgramRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DorlaDex");
    public string DataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorlaDex");
    public string PolicyPath => Path.Combine(DataDirectory, "policy.json");
    public string IdentityPath => Path.Combine(DataDirectory, "identity.json");
    public string EnrollmentPath => Path.Combine(DataDirectory, "enrollment.json");

    public static MachineServiceLayout Current(UpdateTrust trust) => new();

    public void ValidateRoot(string root)
    {
        if (!Path.IsPathFullyQualified(root) || !Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))
                .Equals(ProgramRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("MACHINE_ROOT_INVALID");
        LocalFiles.NoLinks(root);
        LocalFiles.PrivateDirectory(DataDirectory, strict: true);
    }
}

/// <summary>Server and invitation left by the installer; read once and deleted.</summary>
public sealed record MachineEnrollment(string Server, string Invitation)
{
    public static MachineEnrollment Consume(MachineServiceLayout layout)
    {
        LocalFiles.NoLinks(layout.EnrollmentPath);
        MachineServiceSecurity.RequirePrivateFile(layout.EnrollmentPath);
        MachineEnrollment enrollment = LocalFiles.Read<MachineEnrollment>(layout.EnrollmentPath);
        File.Delete(layout.EnrollmentPath);
        return enrollment;
    }
}

public static class LocalFiles
{
    public static void NoLinks(string path)
    {
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("LINK_REJECTED");
    }

    /// <summary>Creates the folder when missing; strict also requires SYSTEM or administrators as owner.</summary>
    public static void PrivateDirectory(string directory, bool strict)
    {
        NoLinks(directory);
        DirectoryInfo info = Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows()) return;
        DirectorySecurity security = info.GetAccessControl();
        if (strict && !MachineServiceSecurity.Trusted(security.GetOwner(typeof(SecurityIdentifier))))
            throw new UnauthorizedAccessException("DIRECTORY_OWNER");
        MachineServiceSecurity.RequireTrustedWriters(security);
    }

    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) ?? throw new InvalidDataException(Path.GetFileName(path));
}

public static class MachineServiceSecurity
{
    private const FileSystemRights Write = FileSystemRights.Write | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    // The process account does not change, so its SID is read once and the token handle released.
    private static readonly Lazy<SecurityIdentifier?> CurrentUser = new(() =>
    {
        using WindowsIdentity current = WindowsIdentity.GetCurrent();
        return current.User;
    });

    internal static bool Trusted(IdentityReference? sid) =>
        sid is SecurityIdentifier id && (id.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
            id.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || CurrentUser.Value == id);

    /// <summary>Only SYSTEM and administrators may own or change the file.</summary>
    public static void RequirePrivateFile(string path)
    {
        FileSecurity security = new FileInfo(path).GetAccessControl();
        if (!Trusted(security.GetOwner(typeof(SecurityIdentifier)))) throw new UnauthorizedAccessException("FILE_OWNER");
        RequireTrustedWriters(security);
    }

    internal static void RequireTrustedWriters(FileSystemSecurity security)
    {
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & Write) != 0 && !Trusted(rule.IdentityReference))
                throw new UnauthorizedAccessException("UNTRUSTED_WRITER");
    }
}

/// <summary>The machine policy: which members may open a service session on this device, and until when.</summary>
public sealed record ServiceAccessPolicy(Guid OrganizationId, Guid DeviceId, Guid[] Members, bool BeforeLogon, DateTimeOffset ValidUntilUtc)
{
    public bool Allows(Guid organizationId, Guid deviceId, Guid memberId, bool beforeLogon, DateTimeOffset expires, DateTimeOffset now) =>
        organizationId == OrganizationId && deviceId == DeviceId && Members.Contains(memberId)
        && (!beforeLogon || BeforeLogon) && now < expires && expires <= ValidUntilUtc;
}

/// <summary>Checks an installed version folder against the file hashes in its .release.json.</summary>
public static class ReleasePackage
{
    private sealed record Manifest(long Sequence, Dictionary<string, string> Files);

    public static void VerifyInstalled(string directory, UpdateTrust trust, long sequence)
    {
        Manifest manifest = LocalFiles.Read<Manifest>(Path.Combine(directory, ".release.json"));
        if (manifest.Sequence != sequence) throw new InvalidDataException("RELEASE_SEQUENCE");
        foreach ((string name, string hash) in manifest.Files)
        {
            string path = Path.GetFullPath(Path.Combine(directory, name));
            if (!path.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar) || FileHash(path) != hash.ToLowerInvariant())
                throw new InvalidDataException("RELEASE_FILE " + name);
        }
    }

    public static string FileHash(string path)
    {
        using FileStream input = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(input));
    }
}

public sealed record LocalReply(string Status, long ApprovedSequence = 0);
public sealed record LocalCommand(string Name, long Sequence);
public sealed record LocalHealth(string Nonce, int ProcessId, string IdentityHash, string Proof);

/// <summary>Messages on the launcher pipe: a 4-byte length followed by that many bytes of JSON.</summary>
public static class LocalUpdatePipe
{
    private const int MaximumLength = 64 * 1024;

    public static async Task Write<T>(Stream pipe, T value, CancellationToken ct)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(value);
        await pipe.WriteAsync(BitConverter.GetBytes(body.Length), ct);
        await pipe.WriteAsync(body, ct);
        await pipe.FlushAsync(ct);
    }

    public static async Task<T> Read<T>(Stream pipe, CancellationToken ct)
    {
        byte[] header = new byte[4];
        await pipe.ReadExactlyAsync(header, ct);
        int length = BitConverter.ToInt32(header);
        if (length is <= 0 or > MaximumLength) throw new InvalidDataException("PIPE_MESSAGE_LENGTH");
        byte[] body = new byte[length];
        await pipe.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException("PIPE_MESSAGE");
    }

    public static byte[] HealthBytes(string nonce, int processId, string identityHash) =>
        Encoding.UTF8.GetBytes($"{nonce}\n{processId}\n{identityHash}");
}
