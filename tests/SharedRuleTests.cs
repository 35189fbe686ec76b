using RemoteControl.Shared;

namespace RemoteControl.Tests;

public sealed class SharedRuleTests
{
    [Fact]
    public void FileReceiverRefusesBadChunksAndWritesThroughTheSink()
    {
        var receiver = new FileReceiver(maxBytes: 8);
        Assert.Throws<InvalidOperationException>(() => receiver.Begin("big", "x", 9));
        receiver.Begin("a", "../a.txt", 6);
        receiver.Chunk("a", 0, [1, 2, 3]);
        Assert.Throws<InvalidOperationException>(() => receiver.Chunk("a", 2, [4]));
        receiver.Chunk("a", 1, [4, 5, 6]);
        var (name, bytes) = receiver.End("a");
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var first = FileSink.Save(dir, name, bytes);
        var second = FileSink.Save(dir, name, bytes);
        Assert.Equal(Path.Combine(dir, "a (1).txt"), second);
        Assert.Equal(bytes, File.ReadAllBytes(first));
        receiver.Begin("b", "b", 8);
        Assert.Throws<InvalidOperationException>(() => receiver.Chunk("b", 0, new byte[9]));
        Assert.Throws<InvalidOperationException>(() => receiver.Chunk("b", 0, [1]));
    }

    [Fact]
    public void ViewerClicksMapToScreenPixels()
    {
        Assert.Null(Viewport.ClickToNormalized(10, 10, 200, 200, 100, 50));
        var point = Viewport.ClickToNormalized(200, 100, 400, 200, 1920, 1080)!.Value;
        Assert.Equal((960, 540), Coordinates.ToAbsolute(point, 1920, 1080));
        Assert.Equal((1919, 0), Coordinates.ToAbsolute(new(1.0, -0.5), 1920, 1080));
    }

    [Fact]
    public void ClipboardAndProtocolRulesHold()
    {
        ClipboardLimits.EnsureWithinLimit(ClipboardLimits.MaximumPayloadBytes);
        Assert.Throws<InvalidOperationException>(() => ClipboardLimits.EnsureWithinLimit(ClipboardLimits.MaximumPayloadBytes + 1L));
        var guard = new ClipboardGuard();
        guard.MarkApplied("x");
        Assert.False(guard.ShouldSend("x"));
        Assert.True(guard.ShouldSend("y"));
        Assert.Equal("session:AB12CD", Protocol.SessionGroup(Protocol.NormalizeId("ab-12 cd")));
        Assert.True(AccessKey.Matches(AccessKey.Value));
        Assert.False(AccessKey.Matches(AccessKey.Value + "x"));
        Assert.True(DeviceAuthentication.IsMachineId(new string('A', 32)));
        Assert.Equal("GET\n/wake/host/abc\n1\nn", DeviceAuthentication.Canonical("ABC", 1, "n"));
    }
}
