/*
 * Turns a DXGI pointer shape buffer into a CursorMessage holding the hotspot and a top-down BGRA
 * image of width × height × 4 bytes. ToMessage checks the sizes and dispatches on the shape type
 * to one of three converters. Each converter first checks that pitch × height bytes are present
 * and returns null otherwise, as ToMessage does for an unknown type. Pixels that leave the screen
 * unchanged stay all zero, that is transparent, in the output.
 */
using System;
using Vortice.DXGI;
using RemoteControl.Shared;

namespace RemoteControl.Agent;

/// <summary>
/// Der Mauszeiger steckt nicht in den Bildern: seine Form wird gesondert
/// übertragen und dafür hier in BGRA umgewandelt.
/// </summary>
internal static class CursorShape
{
    /// <summary>Aus DXGIs Zeiger-Shape eine Mitteilung machen – null, wenn die Form nicht brauchbar ist.</summary>
    public static CursorMessage? ToMessage(byte[] data, OutduplPointerShapeInfo info)
    {
        var width = (int)info.Width;
        var height = (int)info.Height;
        var pitch = (int)info.Pitch;
        // The uint fields are cast to int; values above int.MaxValue turn negative and are
        // rejected here along with zeros.
        if (width <= 0 || height <= 0 || pitch <= 0)
            return null;

        var message = info.Type switch
        {
            (uint)PointerShapeType.Monochrome => FromMonochrome(data, width, height, pitch),
            (uint)PointerShapeType.Color => FromColor(data, width, height, pitch),
            (uint)PointerShapeType.MaskedColor => FromMaskedColor(data, width, height, pitch),
            _ => null
        };
        if (message is null)
            return null;

        message.HotspotX = info.HotSpot.X;
        message.HotspotY = info.HotSpot.Y;
        return message;
    }

    /// <summary>
    /// Monochrom: oben die AND-Maske, unten die XOR-Maske – je ein Bit pro Punkt,
    /// jede halb so hoch wie die gemeldete Höhe. <c>And=1, Xor=0</c> ist
    /// transparent, <c>0/1</c> wird weiß, <c>0/0</c> und <c>1/1</c> werden
    /// schwarz gezeichnet.
    /// </summary>
    private static CursorMessage? FromMonochrome(byte[] data, int width, int height, int pitch)
    {
        // For a reported 32 × 64 shape, real is 32: rows 0 to 31 hold the AND mask and rows 32 to
        // 63 the XOR mask.
        var real = height / 2;     // die gemeldete Höhe umfasst beide Masken
        if (real <= 0 || (long)pitch * height > data.Length)
            return null;

        var bgra = new byte[(long)width * real * 4];
        for (var y = 0; y < real; y++)
        {
            var andRow = y * pitch;
            var xorRow = (real + y) * pitch;
            for (var x = 0; x < width; x++)
            {
                // Bits run from the most significant bit down: x = 10 reads byte 1 with mask 0x20.
                var mask = (byte)(0x80 >> (x & 7));
                var and = (data[andRow + (x >> 3)] & mask) != 0;
                var xor = (data[xorRow + (x >> 3)] & mask) != 0;

                var o = (y * width + x) * 4;
                // The output array starts zeroed, so a skipped pixel stays fully transparent.
                if (and && !xor)
                    continue;      // transparent – der Bildschirm bleibt stehen
                var light = (byte)(!and && xor ? 255 : 0);   // 0/1 ist weiß, sonst schwarz
                bgra[o] = light;
                bgra[o + 1] = light;
                bgra[o + 2] = light;
                bgra[o + 3] = 255;
            }
        }
        return new CursorMessage { Width = width, Height = real, Bgra = bgra };
    }

    /// <summary>Farbiger Zeiger ohne Maske: BGRA mit Alpha, zeilenweise übernommen.</summary>
    private static CursorMessage? FromColor(byte[] data, int width, int height, int pitch)
    {
        if ((long)pitch * height > data.Length)
            return null;

        var bgra = new byte[(long)width * height * 4];
        for (var y = 0; y < height; y++)
        {
            // Only width × 4 bytes of each row are copied, dropping any padding beyond that in the
            // pitch.
            Array.Copy(data, (long)y * pitch, bgra, (long)y * width * 4, width * 4);
        }
        return new CursorMessage { Width = width, Height = height, Bgra = bgra };
    }

    /// <summary>
    /// Zeiger mit XOR-Anteil: mit Alpha 0xFF werden RGB und Bildschirm geXORt,
    /// mit Alpha 0 ersetzt RGB den Bildschirm. Ohne den Bildschirm zu lesen, wird
    /// der XOR-Anteil deckend gezeichnet; XOR mit Schwarz bleibt transparent.
    /// </summary>
    private static CursorMessage? FromMaskedColor(byte[] data, int width, int height, int pitch)
    {
        if ((long)pitch * height > data.Length)
            return null;

        var bgra = new byte[(long)width * height * 4];
        for (var y = 0; y < height; y++)
        {
            var source = y * pitch;
            var target = y * width * 4;
            for (var x = 0; x < width; x++)
            {
                var b = data[source + x * 4];
                var g = data[source + x * 4 + 1];
                var r = data[source + x * 4 + 2];
                // A pixel with non-zero alpha and black RGB is skipped and stays transparent. Any
                // other pixel is copied as opaque, whatever its alpha was.
                if (data[source + x * 4 + 3] != 0 && b == 0 && g == 0 && r == 0)
                    continue;               // XOR mit Schwarz lässt den Bildschirm stehen
                bgra[target + x * 4] = b;
                bgra[target + x * 4 + 1] = g;
                bgra[target + x * 4 + 2] = r;
                bgra[target + x * 4 + 3] = 255; // deckend gezeichnet
            }
        }
        return new CursorMessage { Width = width, Height = height, Bgra = bgra };
    }
}
