// Stand-in for the app's backend: generates the files it serves (cover PNGs, WAV audio, update package).
using System.IO.Compression;
using System.Text;

namespace Server;

internal static class Media
{
    /// <summary>A solid-colour RGB PNG with a lighter diagonal band.</summary>
    public static byte[] Png(int size, byte r, byte g, byte b)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < size; y++)
        {
            raw.WriteByte(0); // filter: none
            for (int x = 0; x < size; x++)
            {
                bool band = Math.Abs(x - y) < size / 8;
                raw.WriteByte(band ? Lighten(r) : r);
                raw.WriteByte(band ? Lighten(g) : g);
                raw.WriteByte(band ? Lighten(b) : b);
            }
        }

        var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            raw.WriteTo(z);

        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        WriteBE(ihdr, 0, (uint)size);
        WriteBE(ihdr, 4, (uint)size);
        ihdr[8] = 8;  // bit depth
        ihdr[9] = 2;  // colour type: RGB
        WriteChunk(png, "IHDR", ihdr);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>PCM 16-bit mono WAV of a sine tone with a short fade in and out.</summary>
    public static byte[] Wav(int sampleRate, double seconds, double frequency)
    {
        int samples = (int)(sampleRate * seconds);
        int dataBytes = samples * 2;
        var ms = new MemoryStream(44 + dataBytes);
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + dataBytes);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);            // PCM
        w.Write((short)1);            // mono
        w.Write(sampleRate);
        w.Write(sampleRate * 2);      // byte rate
        w.Write((short)2);            // block align
        w.Write((short)16);           // bits per sample
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataBytes);
        int fade = sampleRate / 10;
        for (int i = 0; i < samples; i++)
        {
            double envelope = Math.Min(1.0, Math.Min(i, samples - 1 - i) / (double)fade);
            double v = Math.Sin(2 * Math.PI * frequency * i / sampleRate) * 0.5 * envelope;
            w.Write((short)(v * short.MaxValue));
        }
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>The update package: a zip archive with one text entry, fixed timestamps so its hash is stable.</summary>
    public static byte[] UpdatePackage(string versionName)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry("release.txt");
            entry.LastWriteTime = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var s = new StreamWriter(entry.Open());
            s.Write($"Update package {versionName} (served by the backend stand-in).");
        }
        return ms.ToArray();
    }

    private static byte Lighten(byte c) => (byte)(c + (255 - c) / 2);

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        WriteBE(len, 0, (uint)data.Length);
        s.Write(len);
        var typeAndData = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
        data.CopyTo(typeAndData, 4);
        s.Write(typeAndData);
        var crc = new byte[4];
        WriteBE(crc, 0, Crc32(typeAndData));
        s.Write(crc);
    }

    private static void WriteBE(byte[] buf, int offset, uint v)
    {
        buf[offset] = (byte)(v >> 24);
        buf[offset + 1] = (byte)(v >> 16);
        buf[offset + 2] = (byte)(v >> 8);
        buf[offset + 3] = (byte)v;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Crc32(byte[] data)
    {
        uint c = 0xFFFFFFFFu;
        foreach (byte b in data)
            c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}
