using System.Drawing;
using RemoteControl.Shared;
using SkiaSharp;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice;

namespace RemoteControl.Agent;

/// <summary>
/// DXGI desktop duplication of one monitor: keeps the latest image in CurrentFrame (BGRA) and the
/// changed rectangles of each capture; any loss of the duplication surfaces as DuplicationLostException.
/// </summary>
public sealed class DesktopDuplicator(int index) : IDisposable
{
    private ID3D11Device? _device;
    private ID3D11Texture2D? _staging;
    private IDXGIOutputDuplication? _duplication;
    private CursorMessage? _cursorUpdate;
    private byte[] _pointerBuffer = [];
    private RawRect[] _rects = new RawRect[64];

    public int OffsetX { get; private set; }
    public int OffsetY { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public string DeviceName { get; private set; } = string.Empty;
    public SKBitmap CurrentFrame { get; private set; } = new();

    public static IReadOnlyList<MonitorInfo> ListMonitors() =>
        Outputs().Select(o => { using (o.Adapter) using (o.Output) return ToInfo(o.Output.Description); }).ToList();

    private static MonitorInfo ToInfo(OutputDescription d) => new()
    {
        DeviceName = d.DeviceName, Left = d.DesktopCoordinates.Left, Top = d.DesktopCoordinates.Top,
        Width = d.DesktopCoordinates.Right - d.DesktopCoordinates.Left, Height = d.DesktopCoordinates.Bottom - d.DesktopCoordinates.Top
    };

    private static IEnumerable<(IDXGIAdapter1 Adapter, IDXGIOutput Output)> Outputs()
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; factory.EnumAdapters1(a, out IDXGIAdapter1? adapter).Success; a++)
        {
            // Each output gets its own reference to the adapter, so callers dispose both once.
            for (uint o = 0; adapter.EnumOutputs(o, out IDXGIOutput? output).Success; o++)
            {
                if (output.Description.AttachedToDesktop) yield return (adapter.QueryInterface<IDXGIAdapter1>(), output);
                else output.Dispose();
            }
            adapter.Dispose();
        }
    }

    public void Initialize()
    {
        var outputs = Outputs().ToList();
        if (outputs.Count == 0) throw new DuplicationLostException("Kein Monitor gefunden.");
        var (adapter, output) = outputs[Math.Clamp(index, 0, outputs.Count - 1)];
        try
        {
            MonitorInfo info = ToInfo(output.Description);
            (DeviceName, OffsetX, OffsetY, Width, Height) = (info.DeviceName, info.Left, info.Top, info.Width, info.Height);
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0], out _device).CheckError();
            using IDXGIOutput1 output1 = output.QueryInterface<IDXGIOutput1>();
            _duplication = output1.DuplicateOutput(_device);
            _staging = _device!.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)Width, (uint)Height, 1, 1,
                BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
            CurrentFrame = new SKBitmap(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        }
        catch (SharpGen.Runtime.SharpGenException ex) { throw new DuplicationLostException(ex.Message); }
        finally
        {
            foreach (var (a, o) in outputs) { o.Dispose(); a.Dispose(); }
        }
    }

    public bool CaptureFull(int timeoutMs) => Capture(timeoutMs, null);

    public bool TryCapture(int timeoutMs, List<Rectangle> dirty) => Capture(timeoutMs, dirty);

    public CursorMessage? TakeCursorUpdate() => Interlocked.Exchange(ref _cursorUpdate, null);

    private bool Capture(int timeoutMs, List<Rectangle>? dirty)
    {
        dirty?.Clear();
        var result = _duplication!.AcquireNextFrame((uint)timeoutMs, out OutduplFrameInfo info, out IDXGIResource? resource);
        if (result == Vortice.DXGI.ResultCode.WaitTimeout) return false;
        if (result.Failure) throw new DuplicationLostException(result.Description);
        try
        {
            if (info.PointerShapeBufferSize > 0) ReadPointerShape(info.PointerShapeBufferSize);
            // Only the mouse moved: the image is unchanged.
            if (info.LastPresentTime == 0) return false;
            using ID3D11Texture2D texture = resource!.QueryInterface<ID3D11Texture2D>();
            _device!.ImmediateContext.CopyResource(_staging!, texture);
            CopyStaging();
            if (dirty is null) return true;
            uint size = (uint)(_rects.Length * 16);
            result = _duplication.GetFrameDirtyRects(size, _rects, out uint required);
            if (result.Failure && required > size)
            {
                _rects = new RawRect[required / 16];
                result = _duplication.GetFrameDirtyRects(required, _rects, out required);
            }
            if (result.Failure) throw new DuplicationLostException(result.Description);
            for (int i = 0; i < required / 16; i++)
                dirty.Add(Rectangle.FromLTRB(_rects[i].Left, _rects[i].Top, _rects[i].Right, _rects[i].Bottom));
            return dirty.Count > 0;
        }
        finally
        {
            resource?.Dispose();
            _duplication.ReleaseFrame();
        }
    }

    private unsafe void CopyStaging()
    {
        MappedSubresource map = _device!.ImmediateContext.Map(_staging!, 0, MapMode.Read);
        try
        {
            nint target = CurrentFrame.GetPixels();
            for (int y = 0; y < Height; y++)
                Buffer.MemoryCopy((byte*)map.DataPointer + y * map.RowPitch, (byte*)target + y * CurrentFrame.RowBytes,
                    CurrentFrame.RowBytes, Width * 4);
        }
        finally { _device.ImmediateContext.Unmap(_staging!, 0); }
    }

    private unsafe void ReadPointerShape(uint size)
    {
        if (_pointerBuffer.Length < size) _pointerBuffer = new byte[size];
        fixed (byte* buffer = _pointerBuffer)
        {
            if (_duplication!.GetFramePointerShape(size, (nint)buffer, out _, out OutduplPointerShapeInfo shape).Failure) return;
            if (CursorShape.ToMessage(_pointerBuffer, shape) is { } message) _cursorUpdate = message;
        }
    }

    public void Dispose()
    {
        _duplication?.Dispose();
        _staging?.Dispose();
        _device?.Dispose();
        CurrentFrame.Dispose();
    }
}

/// <summary>Cuts one rectangle out of a captured frame and encodes it as JPEG.</summary>
public static class JpegEncoder
{
    public static byte[] Encode(SKBitmap frame, Rectangle rect, int quality)
    {
        using SKBitmap part = new();
        if (!frame.ExtractSubset(part, new SKRectI(rect.Left, rect.Top, rect.Right, rect.Bottom)))
            throw new ArgumentOutOfRangeException(nameof(rect));
        using SKImage image = SKImage.FromBitmap(part);
        using SKData data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }
}
