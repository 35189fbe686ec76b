using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace RemoteControl.Agent;

/// <summary>
/// The identity's signing keys in the Microsoft software key storage provider; machine keys carry
/// their own name prefix and are only used by the Windows machine service.
/// </summary>
internal static class AgentKeyStore
{
    private const string UserPrefix = "RemoteControl.Agent.";
    private const string MachinePrefix = "RemoteControl.Agent.Machine.";

    public static void RequireMachineService()
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidDataException("MACHINE_SERVICE_REQUIRED: Windows");
        using WindowsIdentity current = WindowsIdentity.GetCurrent();
        if (!current.IsSystem) throw new InvalidDataException("MACHINE_SERVICE_REQUIRED: LocalSystem");
    }

    public static bool IsMachine(string name) => name.StartsWith(MachinePrefix, StringComparison.Ordinal);

    public static bool ValidName(string name)
    {
        string id = IsMachine(name) ? name[MachinePrefix.Length..] : name.StartsWith(UserPrefix, StringComparison.Ordinal) ? name[UserPrefix.Length..] : "";
        return id.Length == 32 && id.All(Uri.IsHexDigit);
    }

    public static CngKey Open(string name)
    {
        if (!ValidName(name)) throw new InvalidDataException(AgentIdentityStore.InvalidMetadataMessage);
        return CngKey.Open(name, CngProvider.MicrosoftSoftwareKeyStorageProvider,
            IsMachine(name) ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None);
    }

    /// <summary>Leaves the machine key to SYSTEM and administrators only.</summary>
    public static void ProtectMachineKey(CngKey key)
    {
        RawSecurityDescriptor descriptor = new("D:P(A;;GA;;;SY)(A;;GA;;;BA)");
        byte[] bytes = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(bytes, 0);
        // 4 = DACL_SECURITY_INFORMATION: the property sets the key's access list.
        key.SetProperty(new CngProperty("Security Descr", bytes, (CngPropertyOptions)4));
    }
}

internal static class GuestPendingIdentity
{
    public static bool IsPending(string path) =>
        JsonSerializer.Deserialize<LocalAgentIdentity>(File.ReadAllBytes(path)) is { GuestRegistrationPending: true } identity
        && identity.OrganizationId == Guid.Empty && identity.DeviceId == Guid.Empty && identity.CredentialId == Guid.Empty;
}

internal static class DesktopWindowAttention
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo { public uint Size; public nint Window; public uint Flags; public uint Count; public uint Timeout; }

    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FlashInfo info);

    /// <summary>Flashes the window's caption and taskbar button until it comes to the foreground.</summary>
    public static void Flash(nint window)
    {
        // 3 = FLASHW_ALL, 12 = FLASHW_TIMERNOFG.
        FlashInfo info = new() { Size = (uint)Marshal.SizeOf<FlashInfo>(), Window = window, Flags = 3 | 12 };
        FlashWindowEx(ref info);
    }
}
