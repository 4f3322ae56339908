/*
 * Builds a resized copy of the seal artwork, with the medallion and crest composited on it, in a
 * pixel array that a Bitmap wraps directly, then animates a highlight that sweeps across it.
 * Prepare runs whenever the requested size changes: it draws the layers, then scans each column
 * once for warm, metal-coloured pixels and stores their base colour and their headroom toward
 * white. Draw advances the sweep at most once per thirtieth of a second. UpdateShine rewrites only
 * the stored pixels of columns whose strength changed, splitting wide frames across parallel
 * workers. Writes to the array appear in the next DrawImage without any copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

/// <summary>The original client's thirty-frame metallic highlight: strongest at
/// the centre and absent at 40% distance from it. Luma and chroma are kept apart
/// so bright edges are not mistaken for metal.</summary>
internal sealed class SealArtwork : IDisposable
{
    private const int Levels = 256;
    internal const int FramesPerSecond = 30;
    private readonly Bitmap original = Load("BlackSeal");
    private readonly Bitmap crest = Load("OriginalCrest");
    private Bitmap frame;
    /// <summary>
    /// Keeps the pixels array fixed in memory for as long as frame wraps it.
    /// </summary>
    private GCHandle pinned;
    private int[] pixels;
    private MetalPixel[] metal;
    /// <summary>
    /// Offsets into metal: entries for column x run from columns[x] up to but not including
    /// columns[x + 1], hence width + 1 slots.
    /// </summary>
    private int[] columns;
    /// <summary>
    /// Last strength applied to each column; it starts at zero, which matches unshaded pixels, so
    /// columns that stay dark are skipped.
    /// </summary>
    private byte[] columnShine;
    /// <summary>
    /// Frame index of the last shading pass; -1 forces a pass on the next Draw.
    /// </summary>
    private long lastFrame = -1;
    /// <summary>
    /// Static and shared with SealButton, so Dispose leaves it alone.
    /// </summary>
    internal static readonly Bitmap Medallion = Load("ObsidianMedallion");
    private static readonly int ShineWorkers = Math.Min(4, Environment.ProcessorCount);
    private struct MetalPixel
    {
        internal int Index, Base;
        internal byte R, G, B;
    }
    private static readonly byte[] Profile = MakeProfile();
    /// <summary>
    /// Copies the decoded image into a new Bitmap so the resource stream can be closed at once.
    /// </summary>
    internal static Bitmap Load(string resource)
    {
        using (Stream source = typeof(SealArtwork).Assembly.GetManifestResourceStream(resource))
        using (Image image = Image.FromStream(source)) return new Bitmap(image);
    }
    /// <summary>
    /// Samples a sum of two Gaussians over distances 0 to 1 in 1024 steps; the weights 0.7 and 0.3
    /// add to 1, so index 0 gives 255, and the narrower term sharpens the peak.
    /// </summary>
    private static byte[] MakeProfile()
    {
        byte[] result = new byte[1025];
        for (int i = 0; i < result.Length; i++)
        {
            double d = i / 1024.0;
            result[i] = (byte)(255 * (0.7 * Math.Exp(-0.5 * Math.Pow(d / 0.106, 2)) +
                0.3 * Math.Exp(-0.5 * Math.Pow(d / 0.052, 2))));
        }
        return result;
    }
    private static double Unit(double x) { return Math.Min(1, Math.Max(0, x)); }
    /// <summary>
    /// Swings the highlight centre back and forth every six seconds, from -0.09 at zero seconds to
    /// 1.09 at three, so it turns just past each edge.
    /// </summary>
    internal static double Position(double seconds)
    {
        return 0.5 - 0.59 * Math.Cos(seconds * Math.PI / 3.0);
    }
    /// <summary>
    /// Maps a distance in frame widths to a 0–255 strength; for example, 0.1 gives index 102, about
    /// 127, and distances past the table give 0.
    /// </summary>
    internal static int Strength(double distance)
    {
        int index = (int)(Math.Abs(distance) * 1024);
        return index >= Profile.Length ? 0 : Profile[index];
    }
    private void Prepare(Size size)
    {
        ReleaseFrame();
        int width = size.Width, height = size.Height;
        // checked makes an oversized frame throw instead of wrapping; the bitmap then uses this
        // array as its storage at four bytes per pixel.
        pixels = new int[checked(width * height)];
        pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        frame = new Bitmap(width, height, width * 4, PixelFormat.Format32bppPArgb, pinned.AddrOfPinnedObject());
        using (Graphics g = Graphics.FromImage(frame))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(original, new Rectangle(0, 0, width, height));
            // Medallion diameter and centre are fixed fractions of the frame, so the layout scales
            // with size.
            float diameter = width * 400f / 1024f;
            float medallionY = height * 214f / 578f;
            g.DrawImage(Medallion, new RectangleF((width - diameter) / 2f,
                medallionY - diameter / 2f, diameter, diameter));
            // Crest is fitted inside 21.1% of the width and 43.8% of the height, on the
            // medallion's centre.
            float crestScale = Math.Min(width * .211f / crest.Width, height * .438f / crest.Height);
            float w = crest.Width * crestScale, h = crest.Height * crestScale;
            g.DrawImage(crest, new RectangleF((width - w) / 2, medallionY - h / 2,
                w, h));
        }
        List<MetalPixel> buffer = new List<MetalPixel>();
        columns = new int[width + 1];
        columnShine = new byte[width];
        for (int x = 0; x < width; x++)
        {
            // Each column's decorative metal pixels are recorded once, then shaded every frame.
            columns[x] = buffer.Count;
            // Walks down column x after compositing, so medallion and crest pixels can qualify as
            // metal too.
            for (int i = x; i < pixels.Length; i += width)
            {
                int v = pixels[i];
                int r = (v >> 16) & 255, g = (v >> 8) & 255, b = v & 255;
                // Nonzero only where red exceeds blue by more than 18, green exceeds blue by more
                // than 6 and red exceeds 42. Each channel stores its headroom to 255 scaled by the
                // mask, so added shine never carries into the next channel.
                double mask = Unit((r - b - 18) / 66.0) * Unit((g - b - 6) / 32.0) *
                    Unit((r - 42) / 95.0);
                if (mask >= 0.02) buffer.Add(new MetalPixel
                {
                    Index = i, Base = v,
                    R = (byte)((255 - r) * mask * 0.76),
                    G = (byte)((255 - g) * mask * 0.65),
                    B = (byte)((255 - b) * mask * 0.43)
                });
            }
        }
        columns[width] = buffer.Count;
        metal = buffer.ToArray();
    }
    internal void Draw(Graphics g, Size size, double seconds, Rectangle source)
    {
        if (size.Width < 1 || size.Height < 1) return;
        if (frame == null || frame.Size != size) Prepare(size);
        // Several paints within one frame period reuse the pixels already shaded.
        long newFrame = (long)(seconds * FramesPerSecond);
        if (newFrame != lastFrame)
        {
            lastFrame = newFrame;
            UpdateShine(size.Width, Position(seconds));
        }
        // Copies the source region of the frame to the origin at its own size.
        g.DrawImage(frame, new Rectangle(Point.Empty, source.Size), source, GraphicsUnit.Pixel);
    }

    private void UpdateShine(int width, double center)
    {
        // Narrow frames are shaded on one thread. Wider ones split into disjoint ranges; width
        // 1024 with four workers gives 0–256, 256–512, 512–768 and 768–1024. Each column touches
        // only its own pixels and columnShine slot, so no locking is needed.
        if (ShineWorkers == 1 || width < 512) UpdateShineColumns(0, width, width, center);
        else Parallel.For(0, ShineWorkers, partition => UpdateShineColumns(partition * width / ShineWorkers,
            (partition + 1) * width / ShineWorkers, width, center));
    }
    private void UpdateShineColumns(int first, int end, int width, double center)
    {
        for (int column = first; column < end; column++)
        {
            int shine = Strength((double)column / width - center);
            if (columnShine[column] == shine) continue;
            columnShine[column] = (byte)shine;
            for (int p = columns[column]; p < columns[column + 1]; p++)
            {
                MetalPixel m = metal[p];
                // Adds scaled headroom to the unshaded base, so the result depends only on the
                // current strength; shine 255 adds 255/256 of each headroom.
                pixels[m.Index] = m.Base +
                    ((m.R * shine / Levels) << 16) + ((m.G * shine / Levels) << 8) +
                    (m.B * shine / Levels);
            }
        }
    }

    private void ReleaseFrame()
    {
        // Frame is disposed before the handle is freed, because the bitmap reads the pinned array.
        if (frame != null) frame.Dispose();
        lastFrame = -1;
        frame = null;
        if (pinned.IsAllocated) pinned.Free();
    }
    public void Dispose() { ReleaseFrame(); original.Dispose(); crest.Dispose(); }
}
