// Stand-in for PowerPoint's object model: a slide master's Office theme (colour scheme and font scheme).
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public class OfficeTheme
    {
        internal OfficeTheme()
        {
        }

        public ThemeColorScheme ThemeColorScheme { get; } = new ThemeColorScheme();
        public ThemeFontScheme ThemeFontScheme { get; } = new ThemeFontScheme();
    }

    public class ThemeColorScheme
    {
        private readonly Dictionary<MsoThemeColorSchemeIndex, ThemeColor> _colors = new Dictionary<MsoThemeColorSchemeIndex, ThemeColor>();

        /// <summary>
        /// Each scheme here holds the same twelve fixed colours whatever the master, unlike
        /// PowerPoint, which reads them from the master's theme. The swap stores red in the low
        /// byte, so 0x4472C4 gives 0xC47244.
        /// </summary>
        internal ThemeColorScheme()
        {
            // The "Office" theme of Office 2013-2022, as RGB values (0x00BBGGRR).
            int[] rgb = { 0x000000, 0xFFFFFF, 0x44546A, 0xE7E6E6, 0x4472C4, 0xED7D31, 0xA5A5A5, 0xFFC000, 0x5B9BD5, 0x70AD47, 0x0563C1, 0x954F72 };
            for (int i = 0; i < rgb.Length; i++)
            {
                int c = rgb[i];
                _colors[(MsoThemeColorSchemeIndex)(i + 1)] = new ThemeColor { RGB = ((c >> 16) & 0xFF) | (c & 0xFF00) | ((c & 0xFF) << 16) };
            }
        }

        public ThemeColor Colors(MsoThemeColorSchemeIndex Index)
        {
            ThemeColor c;
            if (!_colors.TryGetValue(Index, out c)) throw new ArgumentException("The index into the specified collection is out of bounds.");
            return c;
        }
    }

    public class ThemeColor
    {
        internal ThemeColor()
        {
        }

        public int RGB { get; internal set; }
    }

    public class ThemeFontScheme
    {
        internal ThemeFontScheme()
        {
        }

        public ThemeFonts MajorFont { get; } = new ThemeFonts("Calibri Light");
        public ThemeFonts MinorFont { get; } = new ThemeFonts("Calibri");
    }

    public class ThemeFonts
    {
        private readonly ThemeFont[] _fonts;

        internal ThemeFonts(string latin)
        {
            _fonts = new[] { new ThemeFont { Name = latin }, new ThemeFont { Name = "" }, new ThemeFont { Name = "" } };
        }

        public ThemeFont Item(MsoFontLanguageIndex Index)
        {
            int i = (int)Index;
            if (i < 1 || i > _fonts.Length) throw new ArgumentException("The index into the specified collection is out of bounds.");
            return _fonts[i - 1];
        }
    }

    public class ThemeFont
    {
        internal ThemeFont()
        {
        }

        public string Name { get; internal set; }
    }
}
