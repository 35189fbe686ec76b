namespace RemoteControl.Shared;

public readonly record struct NormalizedPoint(double X, double Y);

// Guest sends normalized [0,1] coordinates; host maps to absolute screen px at current resolution.
public static class Coordinates
{
    public static (int X, int Y) ToAbsolute(NormalizedPoint p, int width, int height)
    {
        // Truncation: X=0.5 on width 1920 gives 960.
        var x = (int)(p.X * width);
        var y = (int)(p.Y * height);
        // Clamp keeps X=1.0 (which maps to width) on the last pixel; width or height of 0 makes
        // the upper bound -1.
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        return (x, y);
    }
}
