using System.IO;

namespace Branetor.Services;

/// <summary>
/// Wraps PNG bytes in a minimal one-image .ico container. Windows Vista and later decode PNG-compressed frames,
/// so there's no need to resize or re-encode anything (and no GDI involvement).
/// </summary>
public static class Ico
{
    public static byte[] FromPng(byte[] png)
    {
        // Dimensions come from the IHDR chunk: 8-byte signature, chunk length + "IHDR", then width/height.
        if (png.Length < 24 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47)
            throw new InvalidDataException("Not a PNG image.");
        // IHDR stores width and height big-endian at offsets 16 and 20.
        var width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        var height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        // The ICO directory has one byte per dimension, so 256 is the largest size it can
        // describe.
        if (width is < 1 or > 256 || height is < 1 or > 256)
            throw new InvalidDataException($"Icons can be at most 256×256 (this one is {width}×{height}).");

        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write((ushort)0);          // reserved
        writer.Write((ushort)1);          // type = icon
        writer.Write((ushort)1);          // one image
        writer.Write((byte)(width == 256 ? 0 : width));   // 0 means 256 in the format
        writer.Write((byte)(height == 256 ? 0 : height));
        writer.Write((byte)0);            // palette size
        writer.Write((byte)0);            // reserved
        writer.Write((ushort)1);          // color planes
        writer.Write((ushort)32);         // bits per pixel
        writer.Write((uint)png.Length);   // image data size
        // 22 is the 6-byte header plus one 16-byte directory entry; the PNG follows directly.
        writer.Write(22u);                // offset of the image data: 6 + 16
        writer.Write(png);
        writer.Flush();
        return output.ToArray();
    }
}
