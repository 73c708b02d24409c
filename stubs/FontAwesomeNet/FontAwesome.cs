// Stand-in for the FontAwesomeNet package, which no registry here serves. Icon names and codes
// come from the stylesheet of Debian's fonts-font-awesome, and glyphs are drawn from its font
// (fontawesome-webfont.ttf), installed for the system under the family name FontAwesome.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace FontAwesomeNet
{
    public static class FontAwesome
    {
        const string Css = "/usr/share/fonts-font-awesome/css/font-awesome.css";

        /// <summary>Icon name (e.g. "fa-cog") to its code point.</summary>
        public static readonly Dictionary<string, int> TypeDict = ReadCodes();

        static Dictionary<string, int> ReadCodes()
        {
            var dict = new Dictionary<string, int>();
            // A rule such as ".fa-gear:before, .fa-cog:before { content: "\f013"; }" names one code.
            foreach (Match rule in Regex.Matches(File.ReadAllText(Css), @"([^{}]+)\{\s*content:\s*""\\([0-9a-fA-F]+)"""))
            {
                int code = int.Parse(rule.Groups[2].Value, NumberStyles.HexNumber);
                foreach (Match name in Regex.Matches(rule.Groups[1].Value, @"\.(fa-[\w-]+):before"))
                    dict[name.Groups[1].Value] = code;
            }
            return dict;
        }

        /// <summary>Draws the glyph of code, black on transparent, into a 64 x 64 bitmap.</summary>
        public static Bitmap GetImage(int code)
        {
            var bmp = new Bitmap(64, 64);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font("FontAwesome", 48, GraphicsUnit.Pixel))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawString(char.ConvertFromUtf32(code), font, Brushes.Black, new RectangleF(0, 0, 64, 64), format);
            }
            return bmp;
        }
    }
}
