namespace RemoteControl.Shared;

/// <summary>Maps a click on an aspect-fit video picture to normalized coords.</summary>
public static class Viewport
{
    /// <summary>
    /// The picture is scaled to fit keeping aspect; letterboxed when it hits the
    /// other axis. Returns null when the click lands on the black borders.
    /// </summary>
    public static NormalizedPoint? ClickToNormalized(int clickX, int clickY, int viewW, int viewH, int imgW, int imgH)
    {
        if (viewW <= 0 || viewH <= 0 || imgW <= 0 || imgH <= 0) return null;

        double scale = Math.Min((double)viewW / imgW, (double)viewH / imgH);
        double drawnW = imgW * scale, drawnH = imgH * scale;
        double left = (viewW - drawnW) / 2, top = (viewH - drawnH) / 2;

        double imgX = clickX - left, imgY = clickY - top;
        if (imgX < 0 || imgY < 0 || imgX > drawnW || imgY > drawnH) return null;

        return new NormalizedPoint(imgX / drawnW, imgY / drawnH);
    }
}
