using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using RemoteControl.Media.Windows;
using RemoteControl.Shared;

namespace RemoteControl.Agent;

/// <summary>
/// Enrollment and presence of an identity on the server: every call is signed with the device key;
/// the server holds each presence call until an operator's connection offer arrives.
/// </summary>
internal static class AgentPresenceClient
{
    private sealed record Check(Guid ServerId);
    private sealed record Enrolled(Guid OrganizationId, Guid DeviceId, Guid CredentialId);

    private static HttpClient Client(Uri server, HttpMessageHandler? transport)
    {
        var handler = transport ?? new HttpClientHandler { AllowAutoRedirect = false };
        if (handler is HttpClientHandler http) AgentTls.Configure(http);
        return new HttpClient(handler) { BaseAddress = server, Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>Returns null when the server refuses the token; a refused pending identity is discarded.</summary>
    public static async Task<LocalAgentIdentity?> EnrollAsync(string path, Uri server, string token, bool machine, CancellationToken ct)
    {
        using var client = Client(server, null);
        using var check = await client.PostAsJsonAsync("api/agent/enrollment/check", new { token }, ct);
        if (check.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound) return null;
        check.EnsureSuccessStatusCode();
        var serverId = (await check.Content.ReadFromJsonAsync<Check>(ct))!.ServerId;
        var pending = machine ? AgentIdentityStore.CreateMachinePending(path, server, serverId)
            : AgentIdentityStore.CreatePending(path, server, serverId);
        byte[] publicKey;
        using (var key = AgentIdentityStore.OpenKey(pending.KeyName))
        using (var ecdsa = new ECDsaCng(key)) publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        using var response = await client.PostAsJsonAsync("api/agent/enrollment",
            new { token, publicKey = Convert.ToBase64String(publicKey), hostname = Environment.MachineName }, ct);
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            AgentIdentityStore.DiscardRejectedPending(path, pending);
            return null;
        }
        response.EnsureSuccessStatusCode();
        var ids = (await response.Content.ReadFromJsonAsync<Enrolled>(ct))!;
        var identity = pending with { OrganizationId = ids.OrganizationId, DeviceId = ids.DeviceId, CredentialId = ids.CredentialId };
        AgentIdentityStore.Save(path, identity);
        return identity;
    }

    public static async Task<int> RunAsync(LocalAgentIdentity identity, CancellationToken ct, AgentConsoleIo console,
        ScreenDiagnosticLog? log, AgentUpdateGate gate, Func<ConnectionOffer, CancellationToken, Task<bool>>? consent,
        HttpMessageHandler? transport, MachineSessionAuthority? authority)
    {
        using var client = Client(new Uri(identity.ServerUri), transport);
        using var key = AgentIdentityStore.OpenKey(identity.KeyName);
        using var signer = new ECDsaCng(key);
        Task<HttpResponseMessage> Send(string path, bool? accepted = null)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var signature = signer.SignData(Encoding.UTF8.GetBytes($"{path}\n{identity.DeviceId:D}\n{identity.CredentialId:D}\n{timestamp}"),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return client.PostAsJsonAsync(path, new { identity.DeviceId, identity.CredentialId, timestamp, signature = Convert.ToBase64String(signature), accepted }, ct);
        }
        console.WriteLine($"DorlaDex: Agent на связи, устройство {identity.DeviceId:D}. Ctrl+C завершает Agent.");
        while (!ct.IsCancellationRequested)
        {
            ConnectionOffer? offer;
            try
            {
                using var response = await Send("api/agent/presence");
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    console.WriteLine("Сервер отклонил идентичность устройства. " + AgentIdentityStore.RecoveryAdvice, true);
                    return 1;
                }
                response.EnsureSuccessStatusCode();
                if (response.StatusCode == HttpStatusCode.NoContent) continue;
                offer = await response.Content.ReadFromJsonAsync<ConnectionOffer>(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                console.WriteLine("Сервер недоступен, повтор через 5 секунд: " + ex.Message, true);
                try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { break; }
                continue;
            }
            if (offer is null) continue;
            using var lease = gate.TryEnterSession();
            bool accepted = lease is not null && await (authority is not null ? authority.Authorize(offer, ct)
                : consent is not null ? consent(offer, ct) : DiagnosticConsole.ConsentAsync(console, offer, ct));
            (await Send($"api/agent/offers/{offer.SessionId:D}/answer", accepted)).Dispose();
            if (!accepted) { console.WriteLine($"DorlaDex: запрос {offer.SessionId:D} отклонён."); continue; }
            using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (offer.SessionExpiresUtc is { } expires) session.CancelAfter(expires - DateTimeOffset.UtcNow);
            async Task End(CancellationToken _) => (await Send($"api/agent/sessions/{offer.SessionId:D}/end")).Dispose();
            if (authority is null) await DiagnosticConsole.WatchEndAsync(console, End, offer.SessionId, offer.Profile, session.Token);
            else
            {
                try { while (authority.IsValid()) await Task.Delay(1000, session.Token); }
                catch (OperationCanceledException) { }
                if (!ct.IsCancellationRequested) await End(ct);
            }
        }
        return 0;
    }
}
