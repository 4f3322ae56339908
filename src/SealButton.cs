/*
 * Custom-painted command button that draws stone or round medallion artwork, an engraved face or
 * vector lettering, and press, hover and focus feedback. Artwork and the embedded lettering font
 * load once into static fields shared by every instance. Each instance keeps bitmaps pre-scaled to
 * its client size and rebuilds them when that size changes. OnPaint lays down a background, calls
 * DrawStone for non-Action styles, then draws the × or − glyph or the text label, and last a focus
 * underline. Play style also shows an update percentage by revealing the stone over a silvered
 * copy from the bottom up.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>Flat command control drawn as stone or medallion artwork with
/// engraved lettering. Hover and keyboard focus brighten it; focus also adds
/// an underline.</summary>
internal sealed class SealButton : Button
{
    private static readonly Bitmap medallion = SealArtwork.Medallion;
    /// <summary>
    /// Derived once from the medallion; used only as the Play style's unfilled progress background.
    /// </summary>
    private static readonly Bitmap silverMedallion = SilverRim();
    private static readonly Bitmap engravedControls = SealArtwork.Load("EngravedControls");
    private static readonly Bitmap playCrest = SealArtwork.Load("PlayCrest");
    /// <summary>
    /// Update percentage from 0 to 100, set through SetProgress.
    /// </summary>
    private int progress = 0;
    private static readonly Bitmap stone = LoadThinFrame();
    /// <summary>
    /// Per-instance copies scaled to the client size; DrawStone rebuilds them when the size
    /// differs, and Dispose releases them.
    /// </summary>
    private Bitmap fittedStone, fittedSilver, fittedFace;
    private static readonly PrivateFontCollection fonts = new PrivateFontCollection();
    /// <summary>
    /// Pins the font bytes so the memory font stays valid until the application exits.
    /// </summary>
    private static readonly GCHandle fontData;
    private static readonly FontFamily lettering;
    internal readonly SealStyle Style;
    /// <summary>
    /// Extra brightness read by DrawStone; a value of 1 adds 18%.
    /// </summary>
    internal float Highlight;
    private bool hover;
    /// <summary>
    /// Gives the pressed look while Space is held.
    /// </summary>
    private bool spaceDown;

    private static Bitmap SilverRim()
    {
        Bitmap source = new Bitmap(medallion);
        BitmapData data = source.LockBits(new Rectangle(Point.Empty, source.Size),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // Stride is in bytes and may include padding, so rows are indexed by stride / 4 rather
            // than by width.
            int stride = data.Stride / 4;
            int[] px = new int[stride * source.Height];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            // A polished silver rim. The medallion geometry remains the original's.
            for (int y = 0; y < source.Height; y++)
                for (int x = 0; x < source.Width; x++)
                {
                    // Normalised coordinates from -1 to 1; pixels within radius 0.65 of the centre
                    // keep their colour, and the rest become the rim.
                    double dx = (x + .5) / source.Width * 2 - 1;
                    double dy = (y + .5) / source.Height * 2 - 1;
                    if (dx * dx + dy * dy < .65 * .65) continue;
                    int i = y * stride + x, c = px[i];
                    // Integer luma with weights summing to 256; for example, (200, 100, 50) gives
                    // 30050 >> 8 = 117 and a blue of 125, a cool grey. Alpha is kept.
                    int luma = (54 * ((c >> 16) & 255) + 183 * ((c >> 8) & 255) +
                        19 * (c & 255)) >> 8;
                    int bright = Math.Min(255, (int)(luma * 1.07));
                    px[i] = (c & unchecked((int)0xff000000)) | (luma << 16) |
                        (luma << 8) | bright;
                }
            Marshal.Copy(px, 0, data.Scan0, px.Length);
        }
        finally { source.UnlockBits(data); }
        return source;
    }
    internal void SetProgress(int value)
    {
        // Clamps to 0–100 and mirrors the value in the accessible description before repainting.
        progress = Math.Max(0, Math.Min(100, value));
        AccessibleDescription = "Client update progress " + progress + "%";
        Invalidate();
    }
    private bool IsMedallion { get { return Style == SealStyle.Play || Style == SealStyle.Round; } }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Medallion buttons are clipped to an ellipse, so painting and clicks outside the circle
        // are dropped; the old region is disposed only after the new one is assigned.
        if (!IsMedallion || Width < 1 || Height < 1) return;
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddEllipse(ClientRectangle);
            Region old = Region; Region = new Region(path);
            if (old != null) old.Dispose();
        }
    }
    private static Bitmap LoadThinFrame()
    {
        using (Bitmap source = SealArtwork.Load("ObsidianButton"))
        {
            int width = source.Width, height = source.Height;
            // Nine-slice copy: 64-pixel source borders are squeezed into 32-pixel borders and the
            // middle is stretched, so the frame reads thinner at the same size. For example, width
            // 300 maps source columns 0–64, 64–236 and 236–300 to 0–32, 32–268 and 268–300.
            int[] sx = { 0, 64, width - 64, width };
            int[] sy = { 0, 64, height - 64, height };
            int[] dx = { 0, 32, width - 32, width };
            int[] dy = { 0, 32, height - 32, height };
            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(result))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                // SourceCopy writes alpha as it is instead of blending, and the flip wrap mode
                // keeps bicubic sampling from pulling in transparent pixels at slice edges.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        g.DrawImage(source, Rectangle.FromLTRB(dx[c], dy[r], dx[c + 1], dy[r + 1]),
                            sx[c], sy[r], sx[c + 1] - sx[c], sy[r + 1] - sy[r],
                            GraphicsUnit.Pixel, attributes);
            }
            return result;
        }
    }
    static SealButton()
    {
        byte[] bytes = null;
        using (Stream s = typeof(SealButton).Assembly.GetManifestResourceStream("Cinzel"))
        using (BinaryReader reader = new BinaryReader(s))
        {
            bytes = reader.ReadBytes(checked((int)s.Length));
            // AddMemoryFont reads from this pointer, so the bytes are pinned and freed only at
            // application exit, after the family and the collection.
            fontData = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            fonts.AddMemoryFont(fontData.AddrOfPinnedObject(), bytes.Length);
        }
        // Takes the first family in the collection as the lettering face.
        lettering = fonts.Families[0];
        Application.ApplicationExit += delegate
        {
            lettering.Dispose(); fonts.Dispose(); fontData.Free();
        };
    }
    internal SealButton(string text, SealStyle style)
    {
        Text = text; Style = style; Cursor = Cursors.Hand; FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0; UseVisualStyleBackColor = false;
        // The control paints every pixel itself with no background erase, which is why OnPaint
        // fills the background first.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        ForeColor = Color.FromArgb(248, 215, 154);
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Space) { spaceDown = true; Invalidate(); }
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Any key release ends the Space press look.
        spaceDown = false; Invalidate(); base.OnKeyUp(e);
    }
    protected override void OnLostFocus(EventArgs e)
    {
        // Clears the press so a button that loses focus mid-press is not left drawn pressed.
        spaceDown = false; base.OnLostFocus(e); Invalidate();
    }
    /// <summary>
    /// Releases only this instance's fitted bitmaps; the static artwork stays for other buttons.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (fittedStone != null) fittedStone.Dispose();
            if (fittedSilver != null) fittedSilver.Dispose();
            if (fittedFace != null) fittedFace.Dispose();
        }
        base.Dispose(disposing);
    }
    private void DrawStone(Graphics graphics, bool accent, bool pressed)
    {
        // Fitted art depends only on size and style, so it is rebuilt just when the client size
        // changes. Play gets a silver copy, and both medallion styles get an engraved face.
        if (fittedStone == null || fittedStone.Size != ClientSize)
        {
            if (fittedStone != null) fittedStone.Dispose(); fittedStone = Fit(IsMedallion ? medallion : stone);
            if (fittedSilver != null) fittedSilver.Dispose();
            if (Style == SealStyle.Play) fittedSilver = Fit(silverMedallion);
            if (fittedFace != null) fittedFace.Dispose();
            if (IsMedallion) fittedFace = FitFace();
        }
        // Example: Highlight 0 on an enabled, hovered button gives 1.13; pressing turns that into
        // about 0.95.
        float brightness = 1f + 0.18f * Highlight + (Enabled && accent ? 0.13f : 0f);
        if (pressed) brightness *= 0.84f;
        using (ImageAttributes attributes = new ImageAttributes())
        {
            // A diagonal matrix scales red, green and blue by the same factor and leaves alpha.
            ColorMatrix matrix = new ColorMatrix();
            matrix.Matrix00 = brightness; matrix.Matrix11 = brightness; matrix.Matrix22 = brightness;
            attributes.SetColorMatrix(matrix);
            // Pressed art shrinks by at least one pixel per side and drops one pixel.
            int inset = pressed ? Math.Max(1, Width / 80) : 0;
            Rectangle rect = Rectangle.Inflate(ClientRectangle, -inset, -inset);
            if (pressed) rect.Offset(0, 1);
            if (Style == SealStyle.Play && progress < 100)
            {
                graphics.DrawImage(fittedSilver, rect, 0, 0, Width, Height, GraphicsUnit.Pixel, attributes);
                // Save and Restore remove the clip again before the gem and face are drawn.
                GraphicsState state = graphics.Save();
                // Stone is revealed from the bottom up over the silver copy; for example, height
                // 120 at 25% clips to rows 90 to 120.
                int filled = Height * progress / 100;
                graphics.SetClip(new Rectangle(0, Height - filled, Width, filled), CombineMode.Intersect);
                graphics.DrawImage(fittedStone, rect, 0, 0, Width, Height, GraphicsUnit.Pixel, attributes);
                graphics.Restore(state);
            }
            else graphics.DrawImage(fittedStone, rect, 0, 0, Width, Height, GraphicsUnit.Pixel, attributes);
            if (IsMedallion && Enabled && (accent || pressed)) DrawGemFeedback(graphics, rect, pressed);
            if (fittedFace != null) graphics.DrawImage(fittedFace, rect, 0, 0, Width, Height, GraphicsUnit.Pixel, attributes);
        }
    }
    private static void DrawGemFeedback(Graphics g, Rectangle bounds, bool pressed)
    {
        // Gem circle spans 68% of the bounds and is centred. The gradient's bright point sits
        // upper left on hover and moves lower left in a dark tone when pressed, fading to
        // transparent at the rim. The arc runs from 195 degrees over 132 degrees across the top.
        float diameter = bounds.Width * .68f;
        RectangleF circle = new RectangleF(bounds.X + (bounds.Width - diameter) / 2,
            bounds.Y + (bounds.Height - diameter) / 2, diameter, diameter);
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddEllipse(circle);
            using (PathGradientBrush brush = new PathGradientBrush(path))
            {
                brush.CenterPoint = new PointF(circle.X + diameter * .32f,
                    circle.Y + diameter * (pressed ? .72f : .23f));
                brush.CenterColor = pressed ? Color.FromArgb(85, 7, 5, 4) :
                    Color.FromArgb(88, 209, 172, 111);
                brush.SurroundColors = new[] { Color.Transparent };
                g.FillPath(brush, path);
            }
            using (Pen highlight = new Pen(pressed ? Color.FromArgb(175, 33, 23, 13) :
                Color.FromArgb(145, 247, 212, 156), Math.Max(1f, diameter * .012f)))
                g.DrawArc(highlight, circle, 195, 132);
        }
    }

    private Bitmap FitFace()
    {
        // Icon and label rectangles are fixed regions of the engraved sheets; a non-Play medallion
        // picks the settings regions only when its text is exactly SETTINGS.
        bool isPlay = Style == SealStyle.Play;
        bool settings = Text == "SETTINGS";
        Rectangle icon = isPlay ? new Rectangle(Point.Empty, playCrest.Size) :
            settings ? Rectangle.FromLTRB(526, 194, 996, 647) :
            Rectangle.FromLTRB(1031, 181, 1496, 648);
        Rectangle label = isPlay ? Rectangle.FromLTRB(56, 731, 419, 855) :
            settings ? Rectangle.FromLTRB(483, 731, 1009, 855) :
            Rectangle.FromLTRB(1066, 731, 1505, 855);
        Bitmap face = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(face))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Icon fits within 40% of the width and about a third of the height, centred a little
            // above the middle; the label below is centred at about two thirds.
            DrawEngraving(g, isPlay ? playCrest : engravedControls, icon,
                .40f, isPlay ? .34f : .32f,
                isPlay ? .432f : .405f);
            DrawEngraving(g, engravedControls, label, isPlay ? .43f : .56f, isPlay ? .112f : .12f,
                isPlay ? .682f : .655f);
        }
        return face;
    }
    private void DrawEngraving(Graphics g, Bitmap sheet, Rectangle source, float maxWidth, float maxHeight, float centerY)
    {
        // Uniform scale that meets both limits, centred horizontally with its middle at centerY of
        // the height. For example, a 470×453 region on a 200×200 button with limits .40 and .32
        // takes scale 0.141 from the height, giving about 66×64.
        float scale = Math.Min(Width * maxWidth / source.Width, Height * maxHeight / source.Height);
        float w = source.Width * scale, h = source.Height * scale;
        g.DrawImage(sheet, new RectangleF((Width - w) / 2, Height * centerY - h / 2, w, h), source, GraphicsUnit.Pixel);
    }
    private Bitmap Fit(Bitmap source)
    {
        Bitmap result = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(result))
        using (ImageAttributes attributes = new ImageAttributes())
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            // Stretches the whole source to the client rectangle without keeping its aspect.
            g.DrawImage(source, ClientRectangle, 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
        }
        return result;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 6 || Height < 6) return;
        Graphics graphics = e.Graphics;
        // Medallions paint over black, which their elliptical region clips. Other buttons get
        // their parent's back colour, or black when there is no parent.
        DrareNix launcher = Parent as DrareNix;
        // Launcher text buttons sit directly on the fixed backdrop.
        if (IsMedallion) graphics.Clear(Color.Black);
        else if (launcher != null) launcher.DrawBackdrop(graphics, Bounds);
        else graphics.Clear(Parent == null ? Color.Black : Parent.BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        bool emphasised = hover || (Focused && ShowFocusCues);
        // Pressed means Space is held, or the left button holds capture while the pointer is still
        // over the button, so dragging off shows it released.
        bool pressed = Enabled && (spaceDown || (Capture && hover && (MouseButtons & MouseButtons.Left) != 0));
        Color ink = Enabled ? (emphasised ? Color.FromArgb(255, 244, 207) : ForeColor) :
            Color.FromArgb(161, 149, 127);
        if (Style != SealStyle.Action) DrawStone(graphics, emphasised, pressed);
        // × and − are drawn as lines rather than font text; arms reach 20% of the height from
        // centre, with a stroke of at least 1.3 pixels.
        if (Text == "×" || Text == "−")
        {
            float cx = Width * .5f, cy = Height * .5f, d = Height * .2f;
            using (Pen pen = new Pen(ink, Math.Max(1.3f, Height * .065f)))
            {
                if (Text == "×") { graphics.DrawLine(pen, cx - d, cy - d, cx + d, cy + d); graphics.DrawLine(pen, cx - d, cy + d, cx + d, cy - d); }
                else graphics.DrawLine(pen, cx - d, cy, cx + d, cy);
            }
        }
        else if (!IsMedallion)
        {
            string label = Text.ToUpperInvariant();
            using (GraphicsPath path = new GraphicsPath(FillMode.Winding))
            using (Matrix transform = new Matrix())
            using (SolidBrush brush = new SolidBrush(ink))
            {
                // Outlines the text at a fixed size of 100 only to measure its ink bounds, which
                // are then scaled to fit.
                float glyphSize = 100f;
                path.AddString(label, lettering, 0, glyphSize, PointF.Empty,
                    StringFormat.GenericTypographic);
                RectangleF bounds = path.GetBounds();
                // Blank ink, such as text of only spaces, leaves nothing to fit; this return also
                // skips the focus underline.
                if (bounds.Width <= 0f || bounds.Height <= 0f) return;
                float height = Height * (Style == SealStyle.Action ? .25f : .38f);
                float fill = Style == SealStyle.Action ? .77f : .63f;
                float width = Width * fill;
                // Scale meets both the height share and the width share: Action labels get 25% of
                // the height and 77% of the width, and others get 38% and 63%.
                float scale = Math.Min(height / bounds.Height, width / bounds.Width);
                // Normalise each wordmark's own ink, then anchor its visual ink
                // middle on the button's label row.
                float y = Height * .5f;
                // Matrix calls prepend, so the last one applies first: ink moves to the origin, is
                // scaled, then is centred and nudged down a pixel when pressed.
                transform.Translate((Width - bounds.Width * scale) / 2f, y - bounds.Height * scale / 2 + (pressed ? 1 : 0));
                transform.Scale(scale, scale);
                transform.Translate(-bounds.Left, -bounds.Top);
                path.Transform(transform);
                graphics.FillPath(brush, path);
            }
        }
        if (Focused && ShowFocusCues)
        {
            // Underline spans 31% to 69% of the width at 86% of the height, in the current ink
            // colour.
            using (Pen focus = new Pen(ink, 1.5f)) graphics.DrawLine(focus, Width * .31f, Height * .86f, Width * .69f, Height * .86f);
        }
    }
}
