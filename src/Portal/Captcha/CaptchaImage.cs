/*
 * Makes a captcha: the constructor picks a GUID key and a random five-character text, and
 * RenderImage draws that text into a new bitmap on request. Drawing runs in a fixed order. The
 * background is filled white, then each character is drawn in its own slot with a random font and
 * colour and bent by WarpPath, then dots and curves are laid over the text. The warp and noise
 * properties only change the drawing. Every random choice comes from RandomNumber, which uses a
 * cryptographic generator.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Web;

namespace LanriZa.Portal.Captcha
{
    /// <summary>
    /// One captcha: a random text kept in HttpRuntime.Cache under UniqueId and drawn on request
    /// as a distorted image with background and line noise.
    /// </summary>
    public class CaptchaImage
    {
        /// <summary>
        /// Seconds a captcha stays in the cache after it is created.
        /// </summary>
        public const int CacheTimeOut = 600;

        // Letters and digits that are hard to confuse with each other once distorted.
        private const string TextChars = "ACDEFGHJKLNPQRTUVXYZ2346789";
        /// <summary>
        /// Also splits Width into equal slots in DrawText. With the default width of 140, each slot
        /// is 28 pixels wide.
        /// </summary>
        private const int TextLength = 5;

        /// <summary>
        /// One family is picked at random for each character, not once per image.
        /// </summary>
        private static readonly string[] FontFamilies = { "Arial", "Verdana", "Times New Roman", "Courier New" };

        public CaptchaImage()
        {
            // This GUID is the key that GetCachedCaptcha looks up.
            UniqueId = Guid.NewGuid().ToString();
            Text = RandomText();
            Width = 140;
            Height = 35;
            FontWarp = FontWarpFactor.Low;
            BackgroundNoise = BackgroundNoiseLevel.Low;
            LineNoise = LineNoiseLevel.Low;
        }

        public string UniqueId { get; private set; }

        public string Text { get; private set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public FontWarpFactor FontWarp { get; set; }

        public BackgroundNoiseLevel BackgroundNoise { get; set; }

        public LineNoiseLevel LineNoise { get; set; }

        /// <summary>
        /// The cached captcha with this id, or null when it expired, was used or never existed.
        /// </summary>
        public static CaptchaImage GetCachedCaptcha(string guid)
        {
            // An empty or null id returns null before the cache is read.
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            // The "as" cast gives null both when the key is missing and when the entry holds some
            // other type.
            return HttpRuntime.Cache.Get(guid) as CaptchaImage;
        }

        public Bitmap RenderImage()
        {
            // The bitmap goes back undisposed, so the caller owns it and must dispose it.
            var bitmap = new Bitmap(Width, Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                var rectangle = new Rectangle(0, 0, Width, Height);
                graphics.FillRectangle(Brushes.White, rectangle);

                // The noise is drawn after the text so that it lies over the glyphs.
                DrawText(graphics, rectangle);
                DrawBackgroundNoise(graphics, rectangle);
                DrawLineNoise(graphics, rectangle);
            }

            return bitmap;
        }

        private void DrawText(Graphics graphics, Rectangle rectangle)
        {
            // This is integer division. With 140 and 5, the slots start at 0, 28, 56, 84 and 112.
            int charWidth = Width / TextLength;
            for (int i = 0; i < Text.Length; i++)
            {
                // The em size is 70 % of Height in pixels, so 24.5 at the default height of 35.
                using (var font = new Font(FontFamilies[RandomNumber(FontFamilies.Length)], Height * 0.7f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    var charRectangle = new Rectangle(i * charWidth, 0, charWidth, Height);
                    var glyph = new GraphicsPath();
                    // The glyph is centred inside its own slot. With the default settings it
                    // starts at that position and is then warped.
                    glyph.AddString(Text[i].ToString(), font.FontFamily, (int)font.Style, font.Size, charRectangle, format);

                    // WarpPath either disposes the glyph and returns a new path, or returns the
                    // glyph itself. Either way this using disposes the path that is left. The
                    // colour channels are each 0 to 99, so the text stays dark on white.
                    using (var path = WarpPath(glyph, charRectangle))
                    using (var brush = new SolidBrush(Color.FromArgb(RandomNumber(100), RandomNumber(100), RandomNumber(100))))
                    {
                        graphics.FillPath(brush, path);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the corners of the glyph's box inwards by up to Height / divisor and every point of
        /// the glyph with them (bilinear), so a stronger warp factor bends the glyph more; None
        /// leaves it as drawn.
        /// </summary>
        private GraphicsPath WarpPath(GraphicsPath path, Rectangle rectangle)
        {
            int divisor;
            switch (FontWarp)
            {
                case FontWarpFactor.Low: divisor = 6; break;
                case FontWarpFactor.Medium: divisor = 5; break;
                case FontWarpFactor.High: divisor = 4; break;
                case FontWarpFactor.Extreme: divisor = 3; break;
                default: return path;
            }

            // At the default height of 35, Low gives 35 / 6 = 5, so each corner moves 0 to 4
            // pixels. Extreme gives 11, so each corner moves 0 to 10 pixels.
            int range = Math.Max(1, Height / divisor);
            // The signs always push each corner towards the centre of the slot.
            var topLeft = new PointF(RandomNumber(range), RandomNumber(range));
            var topRight = new PointF(-RandomNumber(range), RandomNumber(range));
            var bottomLeft = new PointF(RandomNumber(range), -RandomNumber(range));
            var bottomRight = new PointF(-RandomNumber(range), -RandomNumber(range));

            var points = path.PathPoints;
            for (int i = 0; i < points.Length; i++)
            {
                // u and v give the point's place in its slot, from 0 to 1. Clamping makes points
                // outside the slot take the offset of the nearest edge.
                float u = Math.Min(1f, Math.Max(0f, (points[i].X - rectangle.Left) / rectangle.Width));
                float v = Math.Min(1f, Math.Max(0f, (points[i].Y - rectangle.Top) / rectangle.Height));
                // Bilinear blend. A point at u = v = 0.5 moves by the average of the four corner
                // offsets, and a point at a corner moves by that corner's offset alone.
                points[i].X += (1 - u) * (1 - v) * topLeft.X + u * (1 - v) * topRight.X + (1 - u) * v * bottomLeft.X + u * v * bottomRight.X;
                points[i].Y += (1 - u) * (1 - v) * topLeft.Y + u * (1 - v) * topRight.Y + (1 - u) * v * bottomLeft.Y + u * v * bottomRight.Y;
            }

            // The path is rebuilt from the moved points with the original point types, so curves
            // and figure ends keep their meaning.
            var warped = new GraphicsPath(points, path.PathTypes);
            path.Dispose();
            return warped;
        }

        private void DrawBackgroundNoise(Graphics graphics, Rectangle rectangle)
        {
            int density;
            switch (BackgroundNoise)
            {
                // A smaller density gives more dots, since it divides the area in the count below.
                case BackgroundNoiseLevel.Low: density = 30; break;
                case BackgroundNoiseLevel.Medium: density = 18; break;
                case BackgroundNoiseLevel.High: density = 16; break;
                case BackgroundNoiseLevel.Extreme: density = 12; break;
                default: return;
            }

            // For 140 × 35 this is max(2, 140 / 40 = 3) = 3, so each dot is 1 to 3 pixels across.
            int maxSize = Math.Max(2, Math.Max(rectangle.Width, rectangle.Height) / 40);
            // At 140 × 35, Low gives 4900 / 30 / 10 = 16 dots. Extreme gives 4900 / 12 / 10 = 40.
            int count = rectangle.Width * rectangle.Height / density / 10;
            using (var brush = new HatchBrush(HatchStyle.SmallConfetti, Color.LightGray, Color.White))
            {
                for (int i = 0; i < count; i++)
                {
                    graphics.FillEllipse(brush, RandomNumber(rectangle.Width), RandomNumber(rectangle.Height), RandomNumber(maxSize) + 1, RandomNumber(maxSize) + 1);
                }
            }
        }

        private void DrawLineNoise(Graphics graphics, Rectangle rectangle)
        {
            int lines;
            float width;
            switch (LineNoise)
            {
                // At height 35 the pen is 35 / 31.25 = 1.12 pixels wide.
                case LineNoiseLevel.Low: lines = 1; width = Height / 31.25f; break;
                case LineNoiseLevel.Medium: lines = 1; width = Height / 27.7f; break;
                case LineNoiseLevel.High: lines = 2; width = Height / 25f; break;
                case LineNoiseLevel.Extreme: lines = 3; width = Height / 22.7f; break;
                default: return;
            }

            // The pen is kept at least one pixel wide, however small Height is.
            using (var pen = new Pen(Color.DimGray, Math.Max(1f, width)))
            {
                for (int i = 0; i < lines; i++)
                {
                    // Four random points inside the image are joined by a cardinal spline. The
                    // tension of 1.75 bends the curve more than the default of 0.5.
                    var points = new PointF[4];
                    for (int p = 0; p < points.Length; p++)
                    {
                        points[p] = new PointF(RandomNumber(rectangle.Width), RandomNumber(rectangle.Height));
                    }

                    graphics.DrawCurve(pen, points, 1.75f);
                }
            }
        }

        private static string RandomText()
        {
            var chars = new char[TextLength];
            for (int i = 0; i < chars.Length; i++)
            {
                // At 27 characters and a length of 5, there are 27^5 = 14,348,907 possible texts.
                chars[i] = TextChars[RandomNumber(TextChars.Length)];
            }

            return new string(chars);
        }

        /// <summary>
        /// A number from 0 up to, not including, max, taken from a cryptographic generator so the
        /// text cannot be predicted from earlier captchas.
        /// </summary>
        private static int RandomNumber(int max)
        {
            // This handles a max of 0 or below as well as 1, and it skips the generator in those
            // cases.
            if (max <= 1)
            {
                return 0;
            }

            var bytes = new byte[4];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }

            // Four random bytes are read as an unsigned integer and reduced modulo max. For max =
            // 27, the result is 0 to 26.
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)max);
        }
    }
}
