/*
 * Draws a grey RGB image of the requested size in memory, centres the requested dimensions on it
 * in bold text, adds a small credit line at the bottom right when there is room, and encodes the
 * result as a PNG. RenderPng fills a raw scanline buffer and hands it to DrawText, which flattens
 * glyph outlines into line segments and rasterises them with four sub-sampled scanlines per pixel
 * row and fractional horizontal coverage from AddSpan, blending the text colour into the buffer.
 * The buffer is then zlib-compressed into one IDAT chunk between IHDR and IEND, each chunk
 * carrying its length and a CRC-32.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>
/// A last-resort image source that draws a grey placeholder with the requested dimensions as
/// text, entirely in process, and encodes it as a PNG.
/// </summary>
/// <remarks>
/// <para>
/// The seeder's stated design goal is that it works offline, and every image source sold as a
/// stock photograph or an illustration service is a network call that can fail. Those services
/// exist to make the content look authored rather than to supply the only picture the seeder
/// can ever use, so the last link of the chain has to be something that cannot fail and does
/// not go anywhere.
/// </para>
/// <para>
/// The shape and size still come from the request, because a
/// content area is seeded with images rendered at the widths the theme actually displays. The
/// dimensions are also printed in the middle of the image, so the output reads as what it is
/// rather than as a photograph that happens to be nineteen hundred pixels wide.
/// </para>
/// <para>
/// The text is drawn with the Noto Sans glyph outlines carried in <see cref="NotoSansOutlines"/>
/// and rasterised with exact, sub-sampled coverage, which is what makes the digits
/// antialias cleanly rather than stair-step. The PNG itself is emitted by hand
/// - eight-bit truecolour, one filter byte per row, one deflate stream - so it
/// depends on nothing.
/// </para>
/// </remarks>
public sealed class GeneratedImageSource : IImageSource, IDescribesProvider
{
    /// <summary>
    /// RGB triples, copied byte for byte into each pixel's three channels.
    /// </summary>
    private static readonly byte[] Background = [0xEE, 0xEE, 0xEE];
    private static readonly byte[] DimensionsColour = [0x2D, 0x30, 0x3A];
    private static readonly byte[] CreditColour = [0x96, 0x98, 0xA0];

    /// <summary>
    /// At 4096 × 4096 the raw buffer is 4096 rows of 12289 bytes, about 50 MB before compression.
    /// </summary>
    private const int MaxDimension = 4096;
    private const string Credit = "Created using RenleTra ContentSeeder";
    /// <summary>
    /// Vertical samples per pixel row; a pixel's summed coverage runs from 0 to this value.
    /// </summary>
    private const int SubSamples = 4;

    /// <inheritdoc />
    public ProviderInfo Describe() => new("Generated placeholders", "Grey placeholder images drawn in code");

    /// <inheritdoc />
    /// <remarks>
    /// Drawing is synchronous by nature; the method is asynchronous only to satisfy the
    /// interface, so the result is completed before it is returned rather than being scheduled
    /// on the thread pool.
    /// </remarks>
    public Task<GeneratedImage?> GetImageAsync(ImageRequest request, CancellationToken ct = default)
    {
        // Guards against a caller asking for a 100000 pixel image and inheriting the
        // cost when every real source refused it. No theme layout comes anywhere near this.
        int width = Math.Clamp(request.Width, 1, MaxDimension);
        // Zero or negative sizes become 1. Only the pixel size is clamped; the text drawn later
        // prints the requested numbers.
        int height = Math.Clamp(request.Height, 1, MaxDimension);

        // The cancellation token is not consulted; the work finishes before the completed task is
        // returned.
        return Task.FromResult<GeneratedImage?>(new GeneratedImage(RenderPng(width, height, request), ".png"));
    }

    /// <summary>
    /// Produces a truecolour PNG of the requested dimensions with the size marked on it.
    /// </summary>
    private static byte[] RenderPng(int width, int height, ImageRequest request)
    {
        // One filter byte plus three colour bytes per pixel, so a 100 pixel wide row takes 301
        // bytes.
        int stride = 1 + (width * 3);
        // The new array is zero-filled, so each row's filter byte is already 0 and the loop below
        // writes only the colour bytes.
        byte[] raw = new byte[height * stride];

        // Scanlines are emitted top to bottom and each begins with a filter byte. Zero means
        // "no filtering", which keeps this trivially correct and costs nothing measurable.
        for (int y = 0; y < height; y++)
        {
            int rowStart = y * stride;
            for (int x = 0; x < width; x++)
            {
                // The + 1 skips the row's filter byte.
                int p = rowStart + 1 + (x * 3);
                raw[p] = Background[0];
                raw[p + 1] = Background[1];
                raw[p + 2] = Background[2];
            }
        }

        // Sizes are worked out against the height of a capital letter, 714 font units.
        string dimensions = $"{request.Width} × {request.Height}";
        // Width in font units, to be multiplied by a scale to get pixels.
        double dimensionsWidth = TextWidth(NotoSansOutlines.Bold, dimensions);
        // Takes the smaller of two scales: one that makes a capital 14.5% of the image height and
        // one that makes the whole text 70% of the image width. On a 600 pixel high image the
        // first gives a capital 87 pixels tall, unless the text would then be too wide.
        double dimensionsScale = Math.Min(height * 0.145 / 714, width * 0.7 / dimensionsWidth);
        // Text whose capitals would be under 4 pixels is skipped; a 20 pixel high image gives at
        // most 2.9 pixels, so it stays blank.
        if (dimensionsScale * 714 >= 4)
        {
            double originX = (width - (dimensionsWidth * dimensionsScale)) / 2;
            // Putting the baseline at (height + capital height) / 2 centres the capitals
            // vertically.
            double baseline = (height + (714 * dimensionsScale)) / 2;
            DrawText(raw, width, height, NotoSansOutlines.Bold, dimensions, originX, baseline, dimensionsScale, DimensionsColour);
        }

        // Capital height for the credit is the larger of 8 pixels and 2.8% of the shorter side:
        // 16.8 pixels on an 800 × 600 image, 8 on a 240 × 120 one.
        double creditScale = Math.Max(8, Math.Min(width, height) * 0.028) / 714;
        double creditWidth = TextWidth(NotoSansOutlines.Regular, Credit) * creditScale;
        // With that 16.8 pixel capital, 600 font units scale to about 14.1 pixels, so the margin
        // is 14.1.
        double margin = Math.Max(8, creditScale * 600);
        // The credit is drawn only on images at least 240 × 120 whose width fits it between the
        // two margins.
        if (width >= 240 && height >= 120 && creditWidth <= width - (margin * 2))
        {
            double originX = width - margin - creditWidth;
            // The baseline sits the margin plus 200 scaled font units above the bottom edge.
            double baseline = height - margin - (200 * creditScale);
            DrawText(raw, width, height, NotoSansOutlines.Regular, Credit, originX, baseline, creditScale, CreditColour);
        }

        using MemoryStream output = new();
        // The fixed eight-byte PNG signature.
        output.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);

        // Bytes 10 to 12 (compression, filter and interlace methods) stay zero, which the PNG
        // format reads as deflate, the standard filter set and no interlacing.
        byte[] header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        header[8] = 8; // Bit depth.
        header[9] = 2; // Truecolour, no alpha.
        WriteChunk(output, "IHDR", header);

        using (MemoryStream compressed = new())
        {
            // ZLibStream adds the zlib header and checksum that IDAT data needs; disposing it
            // flushes the stream, and leaveOpen keeps compressed readable for ToArray.
            using (ZLibStream deflate = new(compressed, CompressionLevel.Optimal, leaveOpen: true))
            {
                deflate.Write(raw);
            }

            // The whole image goes into a single IDAT chunk.
            WriteChunk(output, "IDAT", compressed.ToArray());
        }

        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    /// <summary>
    /// Advance width of a piece of text in font units.
    /// </summary>
    /// <param name="font"> The font to measure with. </param>
    /// <param name="text"> The text. </param>
    /// <returns> The text's width in font units. </returns>
    private static double TextWidth(IReadOnlyDictionary<char, NotoSansOutlines.Glyph> font, string text)
    {
        double width = 0;
        foreach (char c in text)
        {
            // Characters with no glyph add no width, matching DrawText, which skips them without
            // moving the pen.
            width += font.TryGetValue(c, out NotoSansOutlines.Glyph glyph) ? glyph.Advance : 0;
        }

        return width;
    }

    /// <summary>
    /// Draws a piece of text with its left end at a nominated point.
    /// </summary>
    /// <param name="raw"> The raw colour data. </param>
    /// <param name="width"> Width in px. </param>
    /// <param name="height"> Height in px. </param>
    /// <param name="font"> The font to be used. </param>
    /// <param name="text"> The text. </param>
    /// <param name="originX"> Left hand side x text drawing position. </param>
    /// <param name="baseline"> Y position of the text's baseline. </param>
    /// <param name="scale"> Text scale. </param>
    /// <param name="colour"> Text colour. </param>
    private static void DrawText(byte[] raw, int width, int height, IReadOnlyDictionary<char, NotoSansOutlines.Glyph> font, string text, double originX, double baseline, double scale, byte[] colour)
    {
        // Flatten every glyph contour into line segments in pixel coordinates.
        List<(double AX, double AY, double BX, double BY)> segments = [];
        double penX = originX;
        foreach (char character in text)
        {
            if (!font.TryGetValue(character, out NotoSansOutlines.Glyph? glyph))
            {
                continue;
            }

            // Each contour is a flat list of x, y pairs in font units, closed by the modulo
            // joining the last point back to the first. Y is flipped because font y grows upward
            // while image rows grow downward: with pen 10, baseline 100 and scale 0.1, point (100,
            // 714) maps to (20, 28.6).
            foreach (short[] contour in glyph.Contours)
            {
                int points = contour.Length / 2;
                for (int index = 0; index < points; index++)
                {
                    int next = (index + 1) % points;
                    segments.Add((
                        penX + (contour[2 * index] * scale),
                        baseline - (contour[(2 * index) + 1] * scale),
                        penX + (contour[2 * next] * scale),
                        baseline - (contour[(2 * next) + 1] * scale)));
                }
            }

            penX += glyph.Advance * scale;
        }

        // Nothing to fill, for example when no character of the text has a glyph.
        if (segments.Count == 0)
        {
            return;
        }

        // Only rows between the highest and lowest segment, clipped to the image, are scanned.
        int top = Math.Max(0, (int)Math.Floor(segments.Min(s => Math.Min(s.AY, s.BY))));
        int bottom = Math.Min(height - 1, (int)Math.Ceiling(segments.Max(s => Math.Max(s.AY, s.BY))));

        // Per-pixel coverage for the current row, summed across sub-samples.
        double[] coverage = new double[width];
        List<(double X, int Direction)> crossings = [];

        for (int y = top; y <= bottom; y++)
        {
            Array.Clear(coverage);

            for (int sample = 0; sample < SubSamples; sample++)
            {
                // A position defined relative to the sub-sample's own centre, because putting a
                // scanline boundary on a horizontal edge is what produces a solid double edge.
                double scanY = y + ((sample + 0.5) / SubSamples);

                crossings.Clear();
                foreach ((double AX, double AY, double BX, double BY) in segments)
                {
                    // A horizontal segment never crosses a sample line, and skipping it avoids
                    // dividing by zero below.
                    if (AY == BY)
                    {
                        continue;
                    }

                    bool rising = BY > AY;
                    double low = rising ? AY : BY;
                    double high = rising ? BY : AY;
                    // The half-open range counts a vertex shared by two segments once rather than
                    // twice.
                    if (scanY < low || scanY >= high)
                    {
                        continue;
                    }

                    double x = AX + ((scanY - AY) / (BY - AY) * (BX - AX));
                    // Direction is +1 for a segment running toward larger y and -1 for the
                    // opposite way.
                    crossings.Add((x, rising ? 1 : -1));
                }

                crossings.Sort((a, b) => a.X.CompareTo(b.X));

                // Non-zero winding rule. Each span is closed at the crossings either side of
                // it, so coverage is exact rather than nearest-neighbour.
                int winding = 0;
                // Crossings at 2 (+1), 4 (-1), 6 (+1) and 9 (-1) give winding 1, 0, 1 in turn, so
                // 2 to 4 and 6 to 9 are filled and 4 to 6 is left as a hole.
                for (int i = 0; i + 1 < crossings.Count; i++)
                {
                    winding += crossings[i].Direction;
                    if (winding != 0)
                    {
                        AddSpan(coverage, width, crossings[i].X, crossings[i + 1].X);
                    }
                }
            }

            // Same layout as RenderPng's buffer, with the filter byte skipped.
            int rowStart = (y * (1 + (width * 3))) + 1;
            for (int x = 0; x < width; x++)
            {
                // Full coverage in all four samples gives 255; half a pixel in one sample gives
                // 0.5 × 255 / 4 + 0.5, which truncates to 32.
                int alpha = (int)Math.Min(255, (coverage[x] * 255 / SubSamples) + 0.5);
                if (alpha == 0)
                {
                    continue;
                }

                int p = rowStart + (x * 3);
                for (int channel = 0; channel < 3; channel++)
                {
                    // Blends by alpha with rounding: fully covered, the 0xEE background against a
                    // 0x2D text channel gives (45 × 255 + 127) / 255 = 45.
                    raw[p + channel] = (byte)((raw[p + channel] * (255 - alpha) + colour[channel] * alpha + 127) / 255);
                }
            }
        }
    }

    /// <summary>
    /// Accumulates coverage for the span between two x positions, splitting a fraction onto
    /// each end pixel so the edge lands proportionally rather than snapping to the nearest one.
    /// </summary>
    private static void AddSpan(double[] coverage, int width, double from, double to)
    {
        // Clipping to 0 and width keeps spans that start or end off the image inside the array.
        from = Math.Max(from, 0);
        to = Math.Min(to, width);
        if (to <= from)
        {
            return;
        }

        // Both ends are non-negative here, so the casts act as floor.
        int first = (int)from;
        int last = (int)to;
        if (first == last)
        {
            // A span from 2.3 to 2.8 adds 0.5 to pixel 2 alone.
            coverage[first] += to - from;
            return;
        }

        // A span from 2.3 to 5.6 adds 0.7 to pixel 2, 1 to pixels 3 and 4, and 0.6 to pixel 5.
        coverage[first] += (first + 1) - from;
        for (int x = first + 1; x < last; x++)
        {
            coverage[x] += 1;
        }

        // When the span ends exactly at width, last is out of range and its share would be zero
        // anyway.
        if (last < width)
        {
            coverage[last] += to - last;
        }
    }

    /// <summary>
    /// PNG stores its integers most significant byte first.
    /// </summary>
    private static void WriteBigEndian(byte[] target, int offset, uint value)
    {
        target[offset] = (byte)(value >> 24);
        target[offset + 1] = (byte)(value >> 16);
        target[offset + 2] = (byte)(value >> 8);
        target[offset + 3] = (byte)value;
    }

    /// <summary>
    /// Writes a chunk as its data length, four-byte type, data and CRC; the length counts the data
    /// only.
    /// </summary>
    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        byte[] length = new byte[4];
        WriteBigEndian(length, 0, (uint)data.Length);
        output.Write(length);

        // The checksum covers the type and the data together, which lets the two be written
        // from one buffer rather than hashing and then writing the type a second time.
        byte[] crcInput = new byte[4 + data.Length];
        for (int i = 0; i < 4; i++)
        {
            // Each character of the type is cast to one byte, so the type is taken to be four
            // ASCII letters.
            crcInput[i] = (byte)type[i];
        }

        data.CopyTo(crcInput, 4);
        output.Write(crcInput);

        // The four-byte length buffer is reused to hold the CRC.
        WriteBigEndian(length, 0, Crc32(crcInput));
        output.Write(length);
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Builds the lookup table for the reflected CRC-32 with polynomial 0xEDB88320, the checksum
    /// PNG chunks use.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    private static uint Crc32(byte[] data)
    {
        // The register starts at all ones and is inverted at the end, as that CRC-32 requires.
        uint crc = uint.MaxValue;
        foreach (byte b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc ^ uint.MaxValue;
    }
}
