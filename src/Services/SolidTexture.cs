namespace Branetor.Services;

/// <summary>
/// Knows how to recreate Roblox's little 64x64 blank textures, in whatever
/// format they happen to be in.
///
/// It sniffs the existing file and keeps the same header, so the written
/// texture is in the format that game build expects. We only ever copy the
/// format - never the pixels.
///
/// Right now that's KTX and DDS.
/// </summary>
public static class SolidTexture
{
    private const int Size = 64;
    private static readonly byte[] KtxMagic =
    [ 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x31, 0x31, 0xBB, 0x0D, 0x0A, 0x1A, 0x0A ];
    private static readonly byte[] DdsMagic = [ 0x44, 0x44, 0x53, 0x20 ]; // "DDS "

    /// <summary>
    /// Build a solid-colour file in the same format found at
    /// <paramref name="existingFile"/>, or null if its format isn't one we
    /// support (in which case we leave the game's texture alone).
    /// </summary>
    public static byte[]? CreateLike(string existingFile, byte r, byte g, byte b)
    {
        // Twelve bytes covers the full KTX identifier; a file shorter than that can't be matched,
        // so it is left untouched.
        byte[] header = new byte[12];
        using (var file = File.OpenRead(existingFile))
            if (file.Read(header, 0, header.Length) < header.Length)
                return null;

        // KTX needs all 12 identifier bytes to match, while DDS is checked on its first 4 only, so
        // KTX is tried first.
        if (header.AsSpan().SequenceEqual(KtxMagic))
            return Ktx(r, g, b);

        if (header.AsSpan(0, 4).SequenceEqual(DdsMagic))
            return Dds(r, g, b);

        return null;
    }

    /// <summary>
    /// A KTX 1.1 file (magic at offset 0). KTX stores its header little-endian.
    /// </summary>
    private static byte[] Ktx(byte r, byte g, byte b)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);

        // Writing the identifier back verbatim keeps the new file recognisable by the same check
        // CreateLike uses to sniff it.
        w.Write(KtxMagic);               // 12-byte identifier
        w.Write(0x04030201u);            // endianness marker, little-endian
        w.Write(0x1401u);                // glType: unsigned byte (8 bits per channel)
        w.Write(1u);                     // glTypeSize
        w.Write(0x1908u);                // glFormat: GL_RGBA
        w.Write(0x8058u);                // glInternalFormat: GL_RGBA8 (32-bit RGBA)
        w.Write(0x1908u);                // glBaseInternalFormat: GL_RGBA
        w.Write((uint)Size);             // pixelWidth
        w.Write((uint)Size);             // pixelHeight
        w.Write(0u);                     // pixelDepth
        w.Write(0u);                     // numberOfArrayElements
        w.Write(1u);                     // numberOfFaces (not a cubemap)
        w.Write(1u);                     // numberOfMipmapLevels
        w.Write(0u);                     // bytesOfKeyValueData

        // 64 * 64 * 4 = 16384 bytes, which must equal the pixel loop's output or readers will
        // misjudge where the level ends.
        w.Write((uint)(Size * Size * 4)); // imageSize - one 64x64 RGBA level

        // Bytes go out as R, G, B, A to match GL_RGBA with unsigned-byte channels; alpha is fixed
        // at fully opaque.
        for (int i = 0; i < Size * Size; i++)
        {
            w.Write(r);
            w.Write(g);
            w.Write(b);
            w.Write((byte)0xFF);         // alpha
        }

        w.Flush();
        // ToArray is taken after Flush so the writer's buffered bytes are in the stream before it
        // is copied.
        return ms.ToArray();
    }

    /// <summary>
    /// A DDS file with an uncompressed 32-bit header (B8G8R8A8).
    /// </summary>
    private static byte[] Dds(byte r, byte g, byte b)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);

        w.Write(DdsMagic);               // magic

        w.Write(124u);                   // dwSize - header size, always 124
        // dwFlags: CAPS | HEIGHT | WIDTH | PITCH | PIXELFORMAT
        w.Write(0x00000001u | 0x00000002u | 0x00000004u | 0x00000008u | 0x00001000u);
        w.Write((uint)Size);             // dwHeight
        w.Write((uint)Size);             // dwWidth
        // 64 pixels * 4 bytes = 256 bytes per row, as the PITCH flag in dwFlags promises.
        w.Write((uint)Size * 4);         // dwPitchOrLinearSize - bytes per row of a 32-bit RGBA image

        w.Write(0u);                     // dwDepth - not a volume texture
        w.Write(0u);                     // dwMipMapCount - unused without the MIPMAPCOUNT flag
        // The eleven reserved dwords bring the header to offset 76, where the 32-byte pixel format
        // must begin.
        for (int i = 0; i < 11; i++)     // dwReserved1
            w.Write(0u);

        // DDS_PIXELFORMAT (32 bytes, starts at offset 76)
        w.Write(32u);                    // dwSize
        w.Write(0x00000001u | 0x00000040u); // dwFlags: ALPHAPIXELS | RGB (uncompressed)
        w.Write(0u);                     // dwFourCC - unused for uncompressed
        w.Write(32u);                    // dwRGBBitCount
        // With these masks a little-endian 32-bit pixel is stored B, G, R, A in memory, which is
        // why the loop below writes blue first.
        w.Write(0x00FF0000u);            // dwRBitMask
        w.Write(0x0000FF00u);            // dwGBitMask
        w.Write(0x000000FFu);            // dwBBitMask
        w.Write(0xFF000000u);            // dwABitMask

        w.Write(0x00001000u);            // dwCaps: DDSCAPS_TEXTURE
        // dwCaps2, dwCaps3, dwCaps4 and dwReserved2 are zero, closing the 124-byte header: 4 magic
        // + 124 = 128 bytes before the pixels.
        w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u);

        // Pixel data - B,G,R,A per pixel
        for (int i = 0; i < Size * Size; i++)
        {
            w.Write(b);
            w.Write(g);
            w.Write(r);
            w.Write((byte)0xFF);
        }

        w.Flush();
        return ms.ToArray();
    }
}
