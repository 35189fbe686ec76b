using System.Net;
using System.Net.Sockets;

namespace RemoteControl.Tests;

/// <summary>Runs the stand-in server from stubs/ in this process on a free loopback port.</summary>
public sealed class StandInServer
{
    public Uri Address { get; }

    public StandInServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        var entry = typeof(Program).Assembly.EntryPoint!;
        new Thread(() => entry.Invoke(null, [new[] { "--urls", Address.ToString().TrimEnd('/') }])) { IsBackground = true }.Start();
        using var client = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { client.GetAsync(new Uri(Address, "api/auth/csrf")).GetAwaiter().GetResult().Dispose(); return; }
            catch (HttpRequestException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("stand-in server did not start");
    }
}

[CollectionDefinition(nameof(StandInServer))]
public sealed class StandInCollection : ICollectionFixture<StandInServer>;
