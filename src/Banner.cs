/*
 * Renders a string as bold white text with a dark outline, centred on a transparent 1280×80 PNG at
 * the given path. The text is built as a vector path and measured, then shrunk or shortened until
 * it fits the width, moved to the centre, and drawn as stroke then fill.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

internal static class Banner
{
    public const int W = 1280;
    public const int H = 80;

    public static void Render(string text, string path)
    {
        using (var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb))
        using (var g = Graphics.FromImage(bmp))
        using (var family = new FontFamily("Arial"))
        using (var fmt = new StringFormat())
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            fmt.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
            // The right-to-left flag is set only when the first letter found falls in one of the
            // ranges IsRtl checks.
            if (IsRtl(text)) fmt.FormatFlags |= StringFormatFlags.DirectionRightToLeft;

            GraphicsPath gp = null;
            string shown = text;
            float size = 50f;
            RectangleF b;
            // Starts at 50 and drops 3 per pass (47, 44 … 32) while the path is wider than 1256.
            // Once size reaches 32, each pass instead cuts two characters and adds an ellipsis at
            // that size. The +3 here cancels the -3 below. It stops when the text fits or is down
            // to four characters.
            while (true)
            {
                if (gp != null) gp.Dispose();
                gp = new GraphicsPath();
                gp.AddString(shown, family, (int)FontStyle.Bold, size, new PointF(0, 0), fmt);
                b = gp.GetBounds();
                if (b.Width <= W - 24)
                    break;
                if (size <= 32f)
                {
                    if (shown.Length <= 4) break;
                    shown = shown.Substring(0, shown.Length - 2).TrimEnd() + "…";
                    size += 3f;
                }
                size -= 3f;
            }
            using (var m = new Matrix())
            {
                // The path's bounds can start away from the origin, so b.X and b.Y are subtracted.
                // For example, a width of 1000 with X = 3 shifts the path by 137.
                m.Translate((W - b.Width) / 2f - b.X, (H - b.Height) / 2f - b.Y);
                gp.Transform(m);
            }
            using (var pen = new Pen(Color.FromArgb(235, 0, 0, 0), 8f))
            {
                pen.LineJoin = LineJoin.Round;
                g.DrawPath(pen, gp);
            }
            g.FillPath(Brushes.White, gp);
            gp.Dispose();
            bmp.Save(path, ImageFormat.Png);
        }
    }

    // Direction is decided by the first strong letter.
    static bool IsRtl(string s)
    {
        foreach (var c in s)
        {
            // Characters that are not letters, such as digits, spaces and punctuation, are
            // skipped. An empty string gives false.
            if ((c >= 0x0590 && c <= 0x08FF) || (c >= 0xFB1D && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF)) return true;
            if (char.IsLetter(c)) return false;
        }
        return false;
    }
}
