/*
 * Keeps an agent's enrolment record as a small JSON file, each record paired with a named,
 * non-exportable ECDSA P-256 key. A pending record has the server fields and key name set but
 * empty organization, device and credential IDs. The Create*Pending methods write pending records,
 * Save persists records, and Load accepts only completed ones. Every file operation first runs
 * ValidatePath, which checks the owner, allow rules and links on the parent folder and on any
 * existing file.
 */
namespace RemoteControl.Agent;

using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using RemoteControl.Updates;

/// <summary>
/// JsonRequired makes deserialization throw a JsonException when any of these six properties is
/// missing, and Load turns that into InvalidDataException; GuestRegistrationPending may be absent
/// and then defaults to false.
/// </summary>
internal sealed record LocalAgentIdentity(
    [property: System.Text.Json.Serialization.JsonRequired] string ServerUri,
    [property: System.Text.Json.Serialization.JsonRequired] Guid ServerId,
    [property: System.Text.Json.Serialization.JsonRequired] string KeyName,
    [property: System.Text.Json.Serialization.JsonRequired] Guid OrganizationId,
    [property: System.Text.Json.Serialization.JsonRequired] Guid DeviceId,
    [property: System.Text.Json.Serialization.JsonRequired] Guid CredentialId)
{
    public bool GuestRegistrationPending { get; init; }
}

internal static class AgentIdentityStore
{
    public const string RecoveryAdvice =
        "Сохраните файл идентичности и ключ. Обратитесь к администратору для сверки с сервером по инструкции docs/AGENT-IDENTITY.md. Не удаляйте ключ и не повторяйте регистрацию: сервер мог её завершить. Автоматическое восстановление Pending пока не поддерживается.";
    public const string InvalidMetadataMessage = "Файл идентичности повреждён, неполон или содержит незавершённую регистрацию (Pending). " + RecoveryAdvice;
    /// <summary>
    /// Resolves under the current user's local application data, so each Windows account has its
    /// own default file.
    /// </summary>
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ASP.NET", "RemoteControl.Agent", "identity.json");

    public static LocalAgentIdentity Load(string path)
    {
        ValidatePath(path);
        LocalAgentIdentity? value;
        try
        {
            using var input = File.OpenRead(path);
            // The length check rejects large files before reading; the buffer is one byte larger
            // than the limit, so a file that grew after this check still gives read > 16384 and is
            // rejected.
            if (input.Length > 16 * 1024) throw new InvalidDataException(InvalidMetadataMessage);
            var buffer = new byte[16 * 1024 + 1];
            var read = input.ReadAtLeast(buffer, buffer.Length, false);
            if (read > 16 * 1024) throw new InvalidDataException(InvalidMetadataMessage);
            var span = buffer.AsSpan(0, read);
            // PowerShell may prepend one UTF-8 BOM to a valid object; strip it
            // before parsing the bounded metadata.
            if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) span = span[3..];
            value = JsonSerializer.Deserialize<LocalAgentIdentity>(span);
        }
        catch (JsonException) { throw new InvalidDataException(InvalidMetadataMessage); }
        if (value == null || value.ServerId == Guid.Empty || value.DeviceId == Guid.Empty || value.CredentialId == Guid.Empty ||
            value.OrganizationId == Guid.Empty || !ValidKeyName(value.KeyName) ||
            !Uri.TryCreate(value.ServerUri, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/")
            throw new InvalidDataException(InvalidMetadataMessage);
        // Validate that the enrolled key exists; the handle is released at once.
        using var key = OpenKey(value.KeyName);
        return value;
    }

    public static CngKey OpenKey(string name) => AgentKeyStore.Open(name);

    private static bool ValidKeyName(string name) => AgentKeyStore.ValidName(name);

    public static LocalAgentIdentity CreatePending(string path, Uri server, Guid serverId)
        => CreatePending(path, server, serverId, false);

    internal static LocalAgentIdentity GuestPending(string path, Uri server, Guid serverId)
    {
        // With no file, this creates a fresh guest record; with an existing file, it only resumes
        // a guest-pending one and keeps any other identity.
        if (!File.Exists(path)) return CreatePending(path, server, serverId, false, true);
        ValidatePath(path);
        if (!GuestPendingIdentity.IsPending(path))
            throw new InvalidOperationException("EXISTING_IDENTITY_PRESERVED");
        // The record must name the same server ID and the same normalized URI; otherwise it is
        // refused, and its existing key is reopened, never replaced.
        var identity = JsonSerializer.Deserialize<LocalAgentIdentity>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException();
        if (identity.ServerId != serverId || identity.ServerUri != server.AbsoluteUri)
            throw new InvalidDataException("PENDING_SERVER_MISMATCH");
        using var key = OpenKey(identity.KeyName);
        return identity;
    }

    public static void DiscardRejectedPending(string path, LocalAgentIdentity expected)
    {
        ValidatePath(path);
        // Deletes only while the caller's record still has all three IDs empty and equals the
        // file's contents under record value equality, GuestRegistrationPending included. Opening
        // the key first means a missing key leaves both file and key untouched; the file is then
        // deleted before the key.
        if (expected.OrganizationId != Guid.Empty || expected.DeviceId != Guid.Empty ||
            expected.CredentialId != Guid.Empty || JsonSerializer.Deserialize<LocalAgentIdentity>(
                File.ReadAllBytes(path)) != expected) throw new InvalidDataException("REGISTRATION_PENDING_CHANGED");
        using var key = OpenKey(expected.KeyName);
        File.Delete(path);
        key.Delete();
    }

    public static LocalAgentIdentity CreateMachinePending(string path, Uri server, Guid serverId)
    {
        AgentKeyStore.RequireMachineService();
        return CreatePending(path, server, serverId, true);
    }

    private static LocalAgentIdentity CreatePending(string path, Uri server, Guid serverId, bool machine, bool guest = false)
    {
        // An existing file always blocks creation, so a record the server may already have
        // completed is never overwritten.
        if (File.Exists(path)) throw new InvalidOperationException("Идентичность уже существует; новая регистрация запрещена.");
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        // A missing guest folder is created with inheritance cut off and full control for the
        // current user only, inherited by its files and subfolders.
        if (guest && !Directory.Exists(parent))
        {
            LocalFiles.NoLinks(parent!);
            var acl = new DirectorySecurity();
            acl.SetAccessRuleProtection(true, false);
            acl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(parent!).Create(acl);
        }
        else
        {
            Directory.CreateDirectory(parent!);
        }
        // Runs after the folder exists because ValidatePath reads the parent folder's access
        // control.
        ValidatePath(path);
        // Non-exportable, signing-only key in the Microsoft software provider;
        // it is deleted again if the identity cannot be saved.
        var name = (machine ? "RemoteControl.Agent.Machine." : "RemoteControl.Agent.") + Guid.NewGuid().ToString("N");
        using var key = CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyCreationOptions = machine ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing
        });
        var identity = new LocalAgentIdentity(server.AbsoluteUri, serverId, name, Guid.Empty, Guid.Empty, Guid.Empty)
        { GuestRegistrationPending = guest };
        try
        {
            if (machine) AgentKeyStore.ProtectMachineKey(key);
            // overwrite is false, so a file that appeared since the check above makes Move throw;
            // the catch then deletes the new key, leaving neither key nor record behind.
            Save(path, identity, false);
        }
        catch { key.Delete(); throw; }
        return identity;
    }

    public static void Save(string path, LocalAgentIdentity identity, bool overwrite = true)
    {
        ValidatePath(path);
        // The unique temp file sits beside the target so the final Move is a rename within the
        // same folder.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(identity)); File.Move(temp, path, overwrite); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static void ValidatePath(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new InvalidOperationException("Требуется абсолютный путь идентичности.");
        using var current = WindowsIdentity.GetCurrent();
        // The only SIDs allowed as owner or in allow rules are the current user, LocalSystem and
        // built-in Administrators.
        var allowed = new[] { current.User!, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) };
        static void Validate(FileSystemInfo entry, IdentityReference[] allowed)
        {
            // Reject links, and owners or allow rules outside the current user,
            // SYSTEM and local administrators.
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Ссылки в пути идентичности запрещены.");
            FileSystemSecurity security = entry is DirectoryInfo directory ? directory.GetAccessControl() : ((FileInfo)entry).GetAccessControl();
            if (!allowed.Contains(security.GetOwner(typeof(SecurityIdentifier)))) throw new InvalidOperationException("Недопустимый владелец идентичности.");
            // Deny rules are not checked, and allow rules marked InheritOnly are skipped because
            // they do not apply to this entry itself.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow && !allowed.Contains(rule.IdentityReference)
                    && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0)
                    throw new InvalidOperationException("Небезопасные права идентичности; ACL автоматически не меняются.");
        }
        // Only the immediate parent folder and the file itself are checked; higher folders are
        // not.
        Validate(new DirectoryInfo(Path.GetDirectoryName(path)!), allowed);
        if (File.Exists(path)) Validate(new FileInfo(path), allowed);
    }
}
