/*
 * Renders the brand mark into any Graphics target and packages it three ways: as square bitmaps,
 * as a header wordmark with the product name and tagline set beside the mark, and as a multi-frame
 * Windows .ico image. Draw is the one renderer. CreateBitmap wraps it on a transparent 32-bpp
 * canvas, and CreateWordmark calls it for the left square of a wider canvas. BuildIco calls
 * CreateBitmap once per entry in IconSizes and encodes each frame as PNG or DIB. The only shared
 * state is the lazily built SharedIcon, which is created once and then reused.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace Remote.Ui;

/// <summary>
/// The product brand mark, drawn in code so it stays crisp at any DPI and never needs a .ico/.png
/// resource in output: a rounded-square tile in the brand blues with a white monitor carrying a
/// dark screen holding a white cursor pointer, and a broadcast arc above the monitor's top-right corner.
///
/// <see cref="Draw"/> is the single source of truth for the artwork. Small sizes are drawn with
/// integer-snapped geometry instead of being down-sampled from a large source. <see cref="CreateIcon"/>
/// emits frames re-rendered per size, and the header logo is <see cref="CreateBitmap"/> output.
/// </summary>
public static class BrandLogo
{
    /// <summary>
    /// Gradient and accent colors of the artwork. The tile runs from TileTop to TileBottom and the
    /// screen from ScreenTop to ScreenBottom, while ArcColor serves the arcs, the center dot and
    /// the pointer outline.
    /// </summary>
    static readonly Color TileTop = Color.FromArgb(0x2B, 0x6C, 0xF0);
    static readonly Color TileBottom = Color.FromArgb(0x0F, 0x2C, 0x6E);
    static readonly Color ScreenTop = Color.FromArgb(0x16, 0x3E, 0x9E);
    static readonly Color ScreenBottom = Color.FromArgb(0x0E, 0x27, 0x66);
    static readonly Color ArcColor = Color.FromArgb(0x3F, 0xD8, 0xF2);

    /// <summary>Sizes embedded in the shell icon (classic Windows icon frames + jumbo 256 px).</summary>
    public static readonly int[] IconSizes = { 16, 20, 24, 32, 40, 48, 64, 128, 256 };

    /// <summary>
    /// Stays null until the first read of SharedIcon; the icon built then is kept and returned on
    /// every later read.
    /// </summary>
    static Icon? _sharedIcon;

    /// <summary>Application-wide icon, created by <see cref="CreateIcon"/> on first access.</summary>
    public static Icon SharedIcon => _sharedIcon ??= CreateIcon();

    /// <summary>
    /// Returns a new size × size ARGB bitmap that the caller owns and must dispose; sizes under 8
    /// are rejected before any allocation.
    /// </summary>
    public static Bitmap CreateBitmap(int size)
    {
        if (size < 8) throw new ArgumentOutOfRangeException(nameof(size), "Minimum logo size is 8 px.");
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        // Clearing to transparent keeps the tile's rounded corners at alpha 0, which is what the
        // DIB frames' AND mask tests for.
        g.Clear(Color.Transparent);
        Draw(g, new RectangleF(0, 0, size, size));
        return bmp;
    }

    /// <summary>
    /// Draws the mark centered and aspect-fit inside <paramref name="bounds"/>. Geometry is all expressed
    /// as ratios of the mark size <c>s</c> (the fitting square's side); below 28 px the monitor and arcs
    /// use simplified proportions, and up to 64 px the structural rectangles are aligned to the
    /// whole-pixel grid.
    /// </summary>
    public static void Draw(Graphics g, RectangleF bounds)
    {
        ArgumentNullException.ThrowIfNull(g);
        // Antialiasing everywhere; only the snapped pedestal rectangles are drawn with it switched off.
        var saved = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        // The mark is square: s is the shorter side and ox/oy center it, e.g. bounds 100×60 at the
        // origin give s = 60, ox = 20, oy = 0.
        float s = Math.Min(bounds.Width, bounds.Height);
        if (s <= 0) { g.Restore(saved); return; }
        float ox = bounds.X + (bounds.Width - s) / 2f;
        float oy = bounds.Y + (bounds.Height - s) / 2f;
        // Three size bands: under 28 px uses simplified proportions with one thicker arc, 28–64 px
        // keeps full proportions but snaps to pixels, and above 64 px uses exact fractional
        // geometry.
        bool small = s < 28;
        bool snap = s <= 64; // whole-pixel grid for every structural rectangle

        // Maps ratio coordinates to pixels. When snapping it rounds each edge rather than the
        // width, so neighbouring shapes share exact pixel edges; e.g. s = 48 with (0.15, 0.33,
        // 0.52, 0.38) gives left 7, top round(15.84) = 16, right round(32.16) = 32, bottom
        // round(34.08) = 34, a 25×18 rectangle.
        RectangleF R(float x, float y, float w, float h)
        {
            if (!snap) return new RectangleF(ox + x * s, oy + y * s, w * s, h * s);
            return new RectangleF(
                ox + MathF.Round(x * s),
                oy + MathF.Round(y * s),
                MathF.Round((x + w) * s) - MathF.Round(x * s),
                MathF.Round((y + h) * s) - MathF.Round(y * s));
        }

        // ---- tile ----
        var outer = new RectangleF(ox, oy, s, s);
        // The brush rectangle is one pixel larger than the tile on every side, so the filled path
        // lies entirely inside the gradient's span; the 62° angle slants the run from upper left
        // toward lower right.
        using (var tile = Theme.RoundedRect(outer, s * 0.225f))
        using (var tileBrush = new LinearGradientBrush(RectangleF.Inflate(outer, 1, 1), TileTop, TileBottom, 62f))
            g.FillPath(tileBrush, tile);

        // ---- monitor (white) ----
        var body = small
            ? R(0.125f, 5f / 16f, 0.5625f, 0.4375f)
            : R(0.15f, 0.33f, 0.52f, 0.38f);
        // Frame is the white bezel width, in whole pixels up to 64 px. For s = 16 the small body
        // is 9×7 px at (2, 5) and frame = 1, leaving a 7×5 screen; at s = 48 frame = max(2,
        // round(2.16)) = 2.
        float frame = small ? Math.Max(1f, MathF.Round(s / 16f)) : (snap ? Math.Max(2f, MathF.Round(s * 0.045f)) : s * 0.042f);
        using (var white = new SolidBrush(Color.White))
        {
            // The body's corner radius is proportionally larger on small marks.
            using (var bodyPath = Theme.RoundedRect(body, small ? s * 0.07f : s * 0.055f))
                g.FillPath(white, bodyPath);

            // ---- dark screen + white cursor ----
            var screen = RectangleF.Inflate(body, -frame, -frame);
            // Below 28 px the screen has square corners. Its vertical gradient is padded by a
            // pixel above and below so the fill stays inside the brush span.
            using (var screenPath = Theme.RoundedRect(screen, small ? 0 : s * 0.022f))
            using (var screenBrush = new LinearGradientBrush(
                       new PointF(0, screen.Top - 1), new PointF(0, screen.Bottom + 1), ScreenTop, ScreenBottom))
                g.FillPath(screenBrush, screenPath);
            // Stem and pedestal center on the body, not the tile; the body spans 0.15–0.67 of s,
            // so it sits left of center with the arcs to its right.
            float centerX = body.X + body.Width / 2f;
            if (snap)
            {
                // Whole-pixel pedestal: the stand is hard rectangles landing exactly on the pixel grid,
                // drawn with antialiasing briefly switched off.
                float heavy = Math.Max(1f, MathF.Round(s / 16f));
                // The stem starts exactly at body.Bottom and the pedestal at stem.Bottom, so the
                // pieces butt without gaps. At s = 48: heavy = 3, stemW = round(4.8) = 5, stem
                // height = max(3, round(3.12)) = 3, baseW = round(15.36) = 15, pedestal height 3.
                float stemW = Math.Max(2f, MathF.Round(s * 0.1f));
                var stem = new RectangleF(MathF.Round(centerX - stemW / 2f), body.Bottom, stemW, Math.Max(heavy, MathF.Round(s * 0.065f)));
                float baseW = MathF.Round(s * 0.32f);
                var pedestal = new RectangleF(MathF.Round(centerX - baseW / 2f), stem.Bottom, baseW, heavy);
                // With antialiasing off and a Half pixel offset, whole-number rectangles cover
                // whole pixels with no half-tone edges. Both modes are put back afterwards for the
                // pointer and arcs.
                g.SmoothingMode = SmoothingMode.None;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.FillRectangle(white, stem);
                g.FillRectangle(white, pedestal);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            }
            else
            {
                // Unsnapped sizes overlap the stem 1% into the body and the pedestal 0.5% into the
                // stem, so no antialiased seam shows between the pieces.
                var stem = new RectangleF(centerX - s * 0.045f, body.Bottom - s * 0.01f, s * 0.09f, s * 0.075f);
                g.FillRectangle(white, stem);
                using (var pedestalPath = Theme.RoundedRect(
                           new RectangleF(centerX - s * 0.15f, stem.Bottom - s * 0.005f, s * 0.3f, s * 0.05f),
                           s * 0.025f))
                    g.FillPath(white, pedestalPath);
            }
            // Arrow pointer inside the screen. Dropped below 32 px, where a glyph that small is just a smudge.
            if (s >= 32)
            {
                // The pointer is 70% of the screen height, with its tip at 40% of the screen
                // width, vertically centered and then nudged down by 2% of its own height.
                float cursorH = screen.Height * 0.7f;
                float cursorX = screen.X + screen.Width * 0.4f;
                float cursorY = screen.Y + (screen.Height - cursorH) / 2f + cursorH * 0.02f;
                // The arc-colored outline is added only from 48 px up.
                DrawPointer(g, cursorX, cursorY, cursorH, outline: s >= 48);
            }
        }

        // ---- cyan broadcast arcs centered on the monitor's top-right corner ----
        var arcCenter = new PointF(body.Right - (small ? 0 : s * 0.005f), body.Top + (small ? 0 : s * 0.005f));
        // Small marks get one thicker arc at radius 0.21·s; larger marks get two arcs at 0.14·s
        // and 0.235·s, with a pen of at least 2 px. For s = 16: pen = max(1.5, 1.44) = 1.5 and
        // radius 3.36.
        float arcPen = small ? Math.Max(1.5f, s * 0.09f) : Math.Max(2f, s * 0.055f);
        var radii = small ? new[] { s * 0.21f } : new[] { s * 0.14f, s * 0.235f };
        using (var pen = new Pen(ArcColor, arcPen) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // GDI+ arc angles run clockwise from the +x axis, so starting at −84° and sweeping 78°
            // traces each arc from just right of straight up to just above the horizontal, in the
            // quadrant above and right of the corner.
            foreach (float r in radii)
                g.DrawArc(pen, arcCenter.X - r, arcCenter.Y - r, 2 * r, 2 * r, -84f, 78f);
        }
        // From 40 px a ringed dot marks the arcs' center; the white ring is stroked after the fill
        // so it sits on the dot's edge.
        if (s >= 40)
        {
            // Small cyan dot at the arcs' center.
            float dotR = s * 0.045f;
            using (var dotBrush = new SolidBrush(ArcColor))
            using (var ring = new Pen(Color.White, s * 0.022f))
            {
                g.FillEllipse(dotBrush, arcCenter.X - dotR, arcCenter.Y - dotR, 2 * dotR, 2 * dotR);
                g.DrawEllipse(ring, arcCenter.X - dotR, arcCenter.Y - dotR, 2 * dotR, 2 * dotR);
            }
        }

        g.Restore(saved);
    }

    /// <summary>
    /// A white arrow pointer whose top-left tip sits at (x, y), optionally outlined in the arc color.
    /// </summary>
    static void DrawPointer(Graphics g, float x, float y, float h, bool outline)
    {
        // Unit outline: tip, down the long left edge, the elbow notch, the tail, back to the right wing.
        var pts = new PointF[]
        {
            new(0, 0), new(0, 0.8f), new(0.2f, 0.62f), new(0.34f, 0.93f),
            new(0.47f, 0.87f), new(0.33f, 0.57f), new(0.58f, 0.57f),
        }.Select(p => new PointF(x + p.X * h, y + p.Y * h)).ToArray();
        // The polygon is a unit shape scaled by h and offset to (x, y), so the pointer spans
        // 0.58·h wide and 0.93·h tall.
        using var shape = new GraphicsPath();
        shape.AddPolygon(pts);
        using var fill = new SolidBrush(Color.White);
        g.FillPath(fill, shape);
        if (outline)
        {
            // The pen is centered on the path, so half its width spreads outside the white fill;
            // round joins stop the sharp tip from extending into a miter spike.
            using var pen = new Pen(ArcColor, Math.Max(1f, h * 0.07f)) { LineJoin = LineJoin.Round };
            g.DrawPath(pen, shape);
        }
    }

    #region Light/dark header wordmark

    /// <summary>
    /// A bitmap of the full mark plus the product name and tagline, vertically centered on a transparent
    /// canvas. <paramref name="darkText"/> chooses dark type (for a light surface) vs light type (for a
    /// dark surface); the mark itself is always the full-color artwork.
    /// </summary>
    public static Bitmap CreateWordmark(int height, bool darkText)
    {
        // At the 16 px minimum the tagline em is 0.215 × 16 ≈ 3.4 px.
        if (height < 16) throw new ArgumentOutOfRangeException(nameof(height), "Minimum wordmark height is 16 px.");
        Color title = darkText ? Theme.TextPrimary : Color.White;
        Color sub = darkText ? Theme.TextSecondary : Color.FromArgb(0xC8, 0xD6, 0xEE);
        // Both families are disposed when the method returns; SafeFamily substitutes the generic
        // sans-serif family when a theme font cannot be created.
        using var titleFamily = SafeFamily(Theme.UiSemiboldFontFamily);
        using var subFamily = SafeFamily(Theme.UiFontFamily);
        // Text sizes scale with the canvas height; e.g. height 40 gives a 20 px title em, an 8.6
        // px tagline em, an 11.2 px gap after the mark and a 4 px line gap, so text starts at
        // 51.2.
        float titleEm = height * 0.5f;
        float subEm = height * 0.215f;
        using var titlePath = new GraphicsPath();
        // Text becomes paths at the origin using the typographic format, whose GetBounds ink boxes
        // are then used to place the glyphs exactly.
        titlePath.AddString("LiveDesk", titleFamily, 0, titleEm, PointF.Empty, StringFormat.GenericTypographic);
        using var subPath = new GraphicsPath();
        subPath.AddString("by Brightfield Labs", subFamily, 0, subEm, PointF.Empty, StringFormat.GenericTypographic);
        var titleBounds = titlePath.GetBounds();
        var subBounds = subPath.GetBounds();
        float gap = height * 0.28f;      // mark ↔ text
        float lineGap = height * 0.1f;   // title ↔ subtitle
        // blockH stacks title ink, line gap and tagline ink, and blockTop centers that stack on
        // the canvas height.
        float blockH = titleBounds.Height + lineGap + subBounds.Height;
        float markSize = height + gap;   // mark occupies the canvas height, plus a gap
        float blockTop = (height - blockH) / 2f;
        // The canvas is wide enough for the mark, the gap and the further right of the two text
        // bounds, plus 6% of the height as a trailing margin, rounded up to whole pixels.
        var bitmap = new Bitmap((int)Math.Ceiling(markSize + Math.Max(titleBounds.Right, subBounds.Right) + height * 0.06f),
            height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.Transparent);
        // The mark fills the left height × height square. Draw restores the graphics state it was
        // given, so the quality modes are set again here for the text.
        Draw(g, new RectangleF(0, 0, height, height));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        using (var m = new Matrix())
        {
            // Subtracting the path's own bounds origin places the title's first ink pixel exactly
            // at (markSize, blockTop), cancelling the side bearing and leading inside the path.
            m.Translate(markSize - titleBounds.X, blockTop - titleBounds.Y);
            titlePath.Transform(m);
        }
        using (var m = new Matrix())
        {
            // The tagline's ink top lands just below the title ink plus lineGap, shifted right by
            // 1% of the height.
            m.Translate(markSize - subBounds.X + height * 0.01f,
                        blockTop + titleBounds.Height + lineGap - subBounds.Y);
            subPath.Transform(m);
        }
        using (var titleBrush = new SolidBrush(title)) g.FillPath(titleBrush, titlePath);
        using (var subBrush = new SolidBrush(sub)) g.FillPath(subBrush, subPath);
        return bitmap;
    }

    static FontFamily SafeFamily(string name)
    {
        // The FontFamily constructor throws ArgumentException when the family cannot be created,
        // and only that case falls back; the returned family is owned by the caller.
        try { return new FontFamily(name); }
        catch (ArgumentException) { return new FontFamily(GenericFontFamilies.SansSerif); }
    }

    #endregion

    #region ICO file emission

    /// <summary>An <see cref="Icon"/> carrying frames at every size in <see cref="IconSizes"/>
    /// (PNG frames at 64 px and above, classic DIB frames below).</summary>
    public static Icon CreateIcon()
    {
        // Each call decodes a fresh Icon from the in-memory .ico image; callers outside SharedIcon
        // own the icon they get.
        using var ms = new MemoryStream(BuildIco());
        return new Icon(ms);
    }

    /// <summary>Writes a .ico file to <paramref name="path"/>, creating its directory if needed.</summary>
    public static void SaveIcoFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // The full path gives a directory part even for a bare file name; CreateDirectory does
        // nothing when the directory already exists.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllBytes(path, BuildIco());
    }

    static byte[] BuildIco()
    {
        var frames = new List<(int Size, byte[] Data)>();
        // Each frame is rendered at its own size rather than scaled, and IconSizes order becomes
        // the directory order.
        foreach (int size in IconSizes)
        {
            using var bmp = CreateBitmap(size);
            // Large frames are stored as PNG; frames below 64 px stay in the classic DIB format.
            frames.Add((size, size >= 64 ? EncodePng(bmp) : EncodeDib(bmp)));
        }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((ushort)0);                 // reserved
        w.Write((ushort)1);                 // type: icon
        w.Write((ushort)frames.Count);      // image count
        // Image data begins after the 6-byte header and one 16-byte entry per frame: with nine
        // sizes that is 6 + 144 = 150. Each later offset advances by the previous frame's length.
        int dataOffset = 6 + 16 * frames.Count;
        foreach (var (size, data) in frames)
        {
            w.Write((byte)(size >= 256 ? 0 : size));  // width  (0 == 256)
            w.Write((byte)(size >= 256 ? 0 : size));  // height (0 == 256)
            w.Write((byte)0);               // no palette
            w.Write((byte)0);               // reserved
            w.Write((ushort)1);             // color planes
            w.Write((ushort)32);            // bits per pixel
            // BinaryWriter writes integers little-endian, the byte order the .ico format uses.
            w.Write(data.Length);           // image data size
            w.Write(dataOffset);            // image data offset
            dataOffset += data.Length;
        }
        // Frame data follows the directory in the same order, so the offsets written above point
        // at the right bytes.
        foreach (var (_, data) in frames) w.Write(data);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>A self-contained 32-bpp PNG frame.</summary>
    static byte[] EncodePng(Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>BITMAPINFOHEADER DIB (height doubled, classic AND-mask) holding the rendered artwork.</summary>
    static byte[] EncodeDib(Bitmap bmp)
    {
        // Only the width is read, so the bitmap must be square, which CreateBitmap guarantees.
        int n = bmp.Width;
        // AND-mask rows are 1 bit per pixel padded to 4 bytes: n = 24 gives (55 / 32) · 4 = 4
        // bytes, and n = 48 gives 8.
        int stride = (n + 31) / 32 * 4;
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(40);                      // header size
            w.Write(n);                       // width
            w.Write(n * 2);                   // height (XOR + AND parts)
            w.Write((ushort)1);               // planes
            w.Write((ushort)32);              // bpp
            w.Write(0);                       // compression: none
            // Size is the 32-bpp color block plus the mask; for n = 16 that is 1024 + 4 · 16 =
            // 1088 bytes.
            w.Write(n * n * 4 + stride * n);  // image size
            w.Write(0); w.Write(0); w.Write(0); w.Write(0); // resolution / palette

            // Format32bppArgb pixels lie in memory as B, G, R, A, the same order a 32-bpp DIB
            // uses, so rows are copied byte for byte.
            var data = bmp.LockBits(new Rectangle(0, 0, n, n), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[n * 4];
                for (int y = n - 1; y >= 0; y--) // bottom-up
                {
                    // Copies n·4 bytes from the start of each scan line, so any stride padding is
                    // left out.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    w.Write(row);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }

            // AND mask: one bit per pixel, bottom-up; a set bit marks a fully transparent pixel.
            byte[] mask = new byte[stride * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Mask row y describes pixel row n − 1 − y, matching the bottom-up color rows.
                    // Bits go most significant first, so x = 0 sets 0x80 and x = 9 sets 0x40 of
                    // the row's second byte.
                    if (bmp.GetPixel(x, n - 1 - y).A == 0)
                        mask[y * stride + x / 8] |= (byte)(128 >> (x % 8));
                }
            w.Write(mask);
            w.Flush();
            // The array is taken inside the writer's using block because disposing the
            // BinaryWriter also closes the stream.
            return ms.ToArray();
        }
    }

    #endregion
}
