// Stand-in part of CommunityToolkit.Maui's MediaElement: reads a media file's header (WAV or MP3) for its duration.
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Text;

namespace CommunityToolkit.Maui.Views;

/// <summary>
/// The toolkit gets the duration from its platform players. This stub reads it from the header
/// instead, so only WAV and MP3 are recognised. An MP3 without a Xing or Info frame is timed as
/// file size over the first frame's bit rate.
/// </summary>
static class MediaHeader
{
    const int HeadSize = 64 * 1024;
    static readonly HttpClient Http = new();

    /// <summary>Reads the start of the media behind <paramref name="source"/> and returns its duration.</summary>
    public static async Task<TimeSpan> ReadDurationAsync(MediaSource source, CancellationToken ct)
    {
        var (head, total) = await ReadAsync(source, 0, HeadSize, ct);

        if (head.Length >= 12 && Ascii(head, 0, 4) == "RIFF" && Ascii(head, 8, 4) == "WAVE")
            return WavDuration(head, total);

        // MP3: skip an ID3v2 tag, which may be longer than the first read.
        long offset = 0;
        if (head.Length >= 10 && Ascii(head, 0, 3) == "ID3")
        {
            offset = 10 + ((head[6] & 0x7F) << 21 | (head[7] & 0x7F) << 14 | (head[8] & 0x7F) << 7 | (head[9] & 0x7F));
            if ((head[5] & 0x10) != 0) offset += 10;
            (head, _) = await ReadAsync(source, offset, 8 * 1024, ct);
        }
        return Mp3Duration(head, offset, total);
    }

    static async Task<(byte[] Bytes, long Total)> ReadAsync(MediaSource source, long offset, int count, CancellationToken ct)
    {
        string? path = source switch
        {
            FileMediaSource f => f.Path,
            UriMediaSource { Uri.IsFile: true } u => u.Uri!.LocalPath,
            _ => null,
        };

        if (path is not null)
        {
            await using var file = File.OpenRead(path);
            file.Position = offset;
            return (await ReadUpToAsync(file, count, ct), file.Length);
        }

        var uri = (source as UriMediaSource)?.Uri ?? throw new InvalidOperationException("The media source has no path or URI.");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Range = new RangeHeaderValue(offset, offset + count - 1);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength ?? 0;
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent && offset > 0)
            await ReadUpToAsync(body, (int)offset, ct); // the server sent the whole file: skip to the offset
        return (await ReadUpToAsync(body, count, ct), total);
    }

    static async Task<byte[]> ReadUpToAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read, count - read), ct);
            if (n == 0) break;
            read += n;
        }
        return buffer[..read];
    }

    static TimeSpan WavDuration(byte[] head, long total)
    {
        long byteRate = 0;
        var pos = 12;
        while (pos + 8 <= head.Length)
        {
            var id = Ascii(head, pos, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(pos + 4));
            var body = pos + 8;
            if (id == "fmt " && body + 12 <= head.Length)
                byteRate = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(body + 8));
            if (id == "data")
            {
                // A streamed WAV may leave the data size unset: the rest of the file is data then.
                if (size == 0 || size == uint.MaxValue || (total > 0 && body + size > total))
                    size = total - body;
                if (byteRate <= 0 || size <= 0)
                    break;
                return TimeSpan.FromSeconds((double)size / byteRate);
            }
            pos = body + (int)size + (int)(size & 1);
        }
        throw new InvalidDataException("The WAV header has no readable format or data chunk.");
    }

    static readonly int[] Mpeg1Layer3Kbps = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    static readonly int[] Mpeg2Layer3Kbps = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];

    static TimeSpan Mp3Duration(byte[] head, long offset, long total)
    {
        for (var i = 0; i + 4 <= head.Length; i++)
        {
            if (head[i] != 0xFF || (head[i + 1] & 0xE0) != 0xE0)
                continue;
            var version = (head[i + 1] >> 3) & 3; // 3 = MPEG1, 2 = MPEG2, 0 = MPEG2.5
            var layer = (head[i + 1] >> 1) & 3;   // 1 = Layer III
            var bitrateIndex = head[i + 2] >> 4;
            var rateIndex = (head[i + 2] >> 2) & 3;
            if (version == 1 || layer != 1 || bitrateIndex is 0 or 15 || rateIndex == 3)
                continue;

            int[] rates = version switch { 3 => [44100, 48000, 32000], 2 => [22050, 24000, 16000], _ => [11025, 12000, 8000] };
            var sampleRate = rates[rateIndex];
            var samplesPerFrame = version == 3 ? 1152 : 576;
            var mono = (head[i + 3] >> 6) == 3;
            var sideInfo = version == 3 ? (mono ? 17 : 32) : (mono ? 9 : 17);

            // A Xing/Info frame gives the frame count (variable bit rate).
            var xing = i + 4 + sideInfo;
            if (xing + 12 <= head.Length && Ascii(head, xing, 4) is "Xing" or "Info" && (head[xing + 7] & 1) != 0)
            {
                var frames = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(xing + 8));
                return TimeSpan.FromSeconds((double)frames * samplesPerFrame / sampleRate);
            }

            // Otherwise constant bit rate: the audio bytes over the bit rate.
            var kbps = (version == 3 ? Mpeg1Layer3Kbps : Mpeg2Layer3Kbps)[bitrateIndex];
            var audioBytes = total - offset - i;
            if (audioBytes <= 0)
                break;
            return TimeSpan.FromSeconds(audioBytes * 8.0 / (kbps * 1000.0));
        }
        throw new InvalidDataException("Unsupported media format: no WAV or MP3 header found.");
    }

    static string Ascii(byte[] bytes, int index, int count) => Encoding.ASCII.GetString(bytes, index, count);
}
