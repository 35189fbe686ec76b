using RemoteControl.Agent;
using RemoteControl.Shared;
using SkiaSharp;
using Vortice.DXGI;

namespace RemoteControl.Tests;

public sealed class AgentRuleTests
{
    private static ConnectionOffer Offer(DateTimeOffset deadline) => new(Guid.NewGuid(), "ScreenViewV1", "Org", "Op", deadline, null, false,
        new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()));

    private static AgentConsoleIo Console(string typed, List<string> shown)
    {
        var keys = new Queue<ConsoleKeyInfo>(typed.Select(c => c == '\n'
            ? new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false)
            : new ConsoleKeyInfo(c, ConsoleKey.A, false, false, false)));
        return new AgentConsoleIo((text, _) => { lock (shown) shown.Add(text); }, () => keys.Count > 0 ? keys.Dequeue() : null, true);
    }

    [Fact]
    public async Task ConsentNeedsTheExactAnswerBeforeTheDeadline()
    {
        var shown = new List<string>();
        var offer = Offer(DateTimeOffset.UtcNow.AddMinutes(1));
        using (var console = Console($"yes\nYES {offer.SessionId:D}\n", shown))
            Assert.True(await DiagnosticConsole.ConsentAsync(console, offer, default));
        Assert.Contains(shown, s => s.Contains("ПРОСМОТР ЭКРАНА") && s.Contains(offer.SessionId.ToString("D")));
        var late = Offer(DateTimeOffset.UtcNow.AddMilliseconds(-1));
        using (var console = Console($"YES {late.SessionId:D}\n", shown))
            Assert.False(await DiagnosticConsole.ConsentAsync(console, late, default));
    }

    [Fact]
    public void SecondAgentWithTheSameIdentityIsRefused()
    {
        var identity = new LocalAgentIdentity("https://localhost/", Guid.NewGuid(), "k", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var first = AgentIdentityLock.Acquire(identity);
        Assert.Throws<AgentAlreadyRunningException>(() => AgentIdentityLock.Acquire(identity));
    }

    [Fact]
    public void MachineModesRefuseOutsideTheWindowsService()
    {
        var error = Assert.Throws<InvalidDataException>(() => RemoteControl.Agent.Program.Main(["--machine-register", "C:\\DorlaDex"]));
        Assert.StartsWith("MACHINE_SERVICE_REQUIRED", error.Message);
        error = Assert.Throws<InvalidDataException>(() => RemoteControl.Agent.Program.Main(["--machine-agent", "C:\\DorlaDex"]));
        Assert.StartsWith("MACHINE_SERVICE_REQUIRED", error.Message);
    }

    [Fact]
    public void CapturedFrameAndCursorBecomeMessages()
    {
        using var frame = new SKBitmap(64, 32, SKColorType.Bgra8888, SKAlphaType.Premul);
        frame.Erase(SKColors.Red);
        var jpeg = JpegEncoder.Encode(frame, new System.Drawing.Rectangle(8, 8, 16, 8), 70);
        using var decoded = SKBitmap.Decode(jpeg);
        Assert.Equal((16, 8), (decoded.Width, decoded.Height));

        var pixels = new byte[2 * 2 * 4];
        pixels[3] = 255;
        var cursor = CursorShape.ToMessage(pixels, new OutduplPointerShapeInfo { Type = (uint)PointerShapeType.Color, Width = 2, Height = 2, Pitch = 8 });
        Assert.Equal(2, cursor!.Width);
        Assert.Null(CursorShape.ToMessage(pixels, new OutduplPointerShapeInfo { Type = (uint)PointerShapeType.Color, Width = 0, Height = 2, Pitch = 8 }));
    }
}
