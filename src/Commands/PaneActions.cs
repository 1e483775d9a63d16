/*
 * Turns small JSON requests from the task pane into PowerPoint shape inserts on the current slide,
 * and into a Send As flow that exports the deck and opens an Outlook draft. Each public entry
 * point reads its payload with the flat key lookups near the top and converts "#RRGGBB" colors
 * into PowerPoint's red-in-low-byte integer. It then builds shapes through the interop object
 * model and leaves the new shape or group selected. Three static counters, shared by every call,
 * stagger repeated icon, line and symbol inserts. Inserts return false with the slide untouched
 * when there is no current slide; only SendPresentation catches exceptions, logging them and
 * showing a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Host-side actions dispatched from the More Actions task-pane UI.
    /// Repeated inserts are staggered: _iconOffset and _symbolOffset cycle
    /// 0..10 (15 pt steps); _lineOffset cycles 0..8 (20 pt steps).
    /// </summary>
    internal static class PaneActions
    {
        /// <summary>
        /// Static, so each counter lives as long as the class and is shared across slides and
        /// presentations rather than reset per slide.
        /// </summary>
        private static int _iconOffset;
        private static int _lineOffset;
        private static int _symbolOffset;

        private const float ICON_SIZE = 48.24f;   // 40.2  * 1.2
        private const float CIRCLE_SIZE = 80.64f; // 67.2  * 1.2
        private const float SYM_SIZE = 24f;       // 20    * 1.2

        // Standard table geometry, in points.
        private const float TABLE_TOP = 100f;     // in points
        private const float TABLE_LEFT = 72f;
        private const float TABLE_RIGHT_MARGIN = 72f;
        private const float TABLE_BOTTOM_MARGIN = 72f;
        private const float CELL_MARGIN = 2f;
        private const float CELL_GAP = 2f;
        private const float DIVIDER_WEIGHT = 0.5f;
        private const int DIVIDER_COLOR = 0xA6A6A6; // A6A6A6 BGR

        private static Application App => Connect.App;

        /// <summary>
        /// Packs 0..255 components into PowerPoint's color integer with red in the lowest byte,
        /// e.g. Bgr(0xFF, 0x80, 0x00) = 0xFF | 0x8000 = 0x0080FF; a component above 255 would spill
        /// into the neighbouring byte.
        /// </summary>
        private static int Bgr(int r, int g, int b) { return r | (g << 8) | (b << 16); }

        /// <summary>
        /// Only the first six hex digits after an optional leading '#' are read, so "#FF8000CC"
        /// gives the same result as "#FF8000". Null, empty, shorter than six characters, or any
        /// non-hex pair returns fallback as given, so callers pass a value already in Bgr form.
        /// </summary>
        internal static int HexToRgb(string hex, int fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            string h = hex.StartsWith("#", StringComparison.Ordinal) ? hex.Substring(1) : hex;
            if (h.Length < 6) return fallback;
            int rr, gg, bb;
            if (!int.TryParse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rr) ||
                !int.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out gg) ||
                !int.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bb))
                return fallback;
            return Bgr(rr, gg, bb);
        }

        // Minimal flat-JSON accessors (payloads are small and shape-known).
        internal static string JsonString(string json, string key, string fallback)
        {
            // Matches the first case-insensitive occurrence of "key":" with no space around the
            // colon and returns the raw text up to the next double quote, with no unescaping;
            // {"dash":"dot"} gives "dot", while a non-string value or "key": "x" spacing gives
            // fallback.
            string pat = "\"" + key + "\":\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return fallback;
            int s = i + pat.Length;
            int e = json.IndexOf('"', s);
            if (e < 0) return fallback;
            return json.Substring(s, e - s);
        }

        /// <summary>
        /// Takes the characters after "key": up to the next comma, closing brace or space and
        /// parses them with the invariant culture, so {"rows":4,"cols":2} yields 4 for rows; a
        /// quoted number, a nested value or an empty token returns fallback.
        /// </summary>
        internal static float JsonNumber(string json, string key, float fallback)
        {
            string pat = "\"" + key + "\":";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return fallback;
            int s = i + pat.Length;
            int e = s;
            while (e < json.Length && json[e] != ',' && json[e] != '}' && json[e] != ' ') e++;
            float f;
            if (e > s && float.TryParse(json.Substring(s, e - s),
                NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
            return fallback;
        }

        /// <summary>
        /// True only for the exact token "key":true (case-insensitive, no space after the colon);
        /// "key": true, "key":"true" or a missing key all read as false.
        /// </summary>
        private static bool JsonTrue(string json, string key)
        {
            return json.IndexOf("\"" + key + "\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Slide CurrentSlide()
        {
            return Selection.CurrentSlide();
        }

        // ------------------------------------------------------------------
        // Icons
        // ------------------------------------------------------------------

        private static string SvgTempFile(string base64, string name)
        {
            // Invalid base64 returns null so callers can stop before adding shapes; the file goes
            // under a fixed name in the temp folder and is overwritten by the next call using that
            // name, while write errors are not caught here.
            byte[] bytes;
            try { bytes = Convert.FromBase64String(base64); }
            catch { return null; }
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// The two shapes are found by Name through Shapes.Range, and the resulting group, not its
        /// members, is left selected so the pair moves as one.
        /// </summary>
        private static void GroupAndSelect(Slide sld, Shape a, Shape b)
        {
            sld.Shapes.Range(new object[] { a.Name, b.Name }).Group()
                .Select(MsoTriState.msoTrue);
        }

        /// <summary>Insert an SVG (base64) picture; a colored oval backing is added
        /// when hasBg is true. Offset advances after each insert.</summary>
        public static bool InsertSvgOnSlide(string base64Svg, bool hasBg, string bgColorHex)
        {
            Slide slide = CurrentSlide();
            if (slide == null) return false;
            // The temp file is written before any shape exists, so bad base64 returns false with
            // the slide untouched and _iconOffset not advanced.
            string tmp = SvgTempFile(base64Svg, "ss_icon_insert.svg");
            if (tmp == null) return false;

            float slideW = App.ActivePresentation.PageSetup.SlideWidth;
            float slideH = App.ActivePresentation.PageSetup.SlideHeight;

            if (hasBg)
            {
                float bg = CIRCLE_SIZE;
                // Both the backed and the bare variant start centred on the slide and shift 15 pt
                // right and down per offset step; on a 960×540 slide with _iconOffset 2 the
                // circle's left is 480 - 40.32 + 30 = 469.68.
                float bgLeft = slideW / 2f - bg / 2f + _iconOffset * 15;
                float bgTop = slideH / 2f - bg / 2f + _iconOffset * 15;
                Shape oval = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval,
                    bgLeft, bgTop, bg, bg);
                oval.Fill.Visible = MsoTriState.msoTrue;
                oval.Fill.Solid();
                // Falls back to #333333 when the color is missing or invalid.
                oval.Fill.ForeColor.RGB = HexToRgb(bgColorHex, Bgr(0x33, 0x33, 0x33));
                oval.Line.Visible = MsoTriState.msoFalse;

                // The icon takes 60% of the circle and is centred in it: 80.64 × 0.6 = 48.384 pt,
                // inset (80.64 - 48.384) / 2 = 16.128 pt on each side.
                float icon = bg * 0.6f;
                float iconLeft = bgLeft + (bg - icon) / 2f;
                float iconTop = bgTop + (bg - icon) / 2f;
                // LinkToFile false with SaveWithDocument true embeds the image, so overwriting the
                // temp file later does not change the slide.
                Shape pic = slide.Shapes.AddPicture(tmp, MsoTriState.msoFalse,
                    MsoTriState.msoTrue, iconLeft, iconTop, icon, icon);
                // Set after the picture is added so later resizing keeps the square icon's
                // proportions.
                pic.LockAspectRatio = MsoTriState.msoTrue;
                GroupAndSelect(slide, oval, pic);
            }
            else
            {
                float size = ICON_SIZE;
                float left = slideW / 2f - size / 2f + _iconOffset * 15;
                float top = slideH / 2f - size / 2f + _iconOffset * 15;
                Shape pic = slide.Shapes.AddPicture(tmp, MsoTriState.msoFalse,
                    MsoTriState.msoTrue, left, top, size, size);
                pic.LockAspectRatio = MsoTriState.msoTrue;
                pic.Select(MsoTriState.msoTrue);
            }

            // Wraps after 10, so offsets run 0, 1, ..., 10 and the twelfth insert returns to the
            // centre.
            _iconOffset = (_iconOffset + 1) % 11;
            return true;
        }

        // ------------------------------------------------------------------
        // Lines
        // ------------------------------------------------------------------

        public static bool InsertLineOnSlide(string json)
        {
            Slide slide = CurrentSlide();
            if (slide == null) return false;

            // With keys missing the line is 0.5 pt, black, solid and has no arrowhead; an
            // unparsable color string also falls back to black.
            float weight = JsonNumber(json, "weight", 0.5f);
            int color = HexToRgb(JsonString(json, "color", "#000000"), 0x000000);
            MsoLineDashStyle dash = DashStyle(JsonString(json, "dash", "solid"));
            MsoArrowheadStyle end = EndStyle(JsonString(json, "endArrow", "none"));
            // Anything other than the exact "vertical":true token draws a horizontal line.
            bool vertical = JsonTrue(json, "vertical");

            float slideW = App.ActivePresentation.PageSetup.SlideWidth;
            float slideH = App.ActivePresentation.PageSetup.SlideHeight;

            Shape line;
            if (vertical)
            {
                // Vertical lines are 60% of the slide height, vertically centred, and step 20 pt
                // right per offset; on 960×540 with _lineOffset 1 the line runs from (500, 108) to
                // (500, 432).
                float len = slideH * 0.6f;
                float left = slideW / 2f + _lineOffset * 20;
                float top = (slideH - len) / 2f;
                line = slide.Shapes.AddLine(left, top, left, top + len);
            }
            else
            {
                // Horizontal lines are 60% of the slide width and step 20 pt down; on a 960 pt
                // slide the line spans 192 to 768 at y = 270 + offset × 20.
                float len = slideW * 0.6f;
                float left = (slideW - len) / 2f;
                float top = slideH / 2f + _lineOffset * 20;
                line = slide.Shapes.AddLine(left, top, left + len, top);
            }

            line.Line.Weight = weight;
            line.Line.ForeColor.RGB = color;
            line.Line.DashStyle = dash;
            line.Line.EndArrowheadStyle = end;

            // Cycles 0..8, so the tenth line returns to the centre position.
            _lineOffset = (_lineOffset + 1) % 9;
            line.Select(MsoTriState.msoTrue);
            return true;
        }

        /// <summary>
        /// Case-insensitive; "solid" and any unrecognised name both give a solid line, and "dot"
        /// maps to the round-dot style.
        /// </summary>
        private static MsoLineDashStyle DashStyle(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "dash": return MsoLineDashStyle.msoLineDash;
                case "dashdot": return MsoLineDashStyle.msoLineDashDot;
                case "dot": return MsoLineDashStyle.msoLineRoundDot;
                default: return MsoLineDashStyle.msoLineSolid;
            }
        }

        /// <summary>
        /// Only the end arrowhead is driven by the payload; unknown names give no arrowhead.
        /// </summary>
        private static MsoArrowheadStyle EndStyle(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "arrow": return MsoArrowheadStyle.msoArrowheadTriangle;
                case "diamond": return MsoArrowheadStyle.msoArrowheadDiamond;
                case "bullet": return MsoArrowheadStyle.msoArrowheadOval;
                default: return MsoArrowheadStyle.msoArrowheadNone;
            }
        }

        // ------------------------------------------------------------------
        // Textbox table
        // ------------------------------------------------------------------

        /// <summary>
        /// Insert a standard grid of textbox cells plus optional divider lines
        /// between rows and between columns, spanning the whole table.
        /// All shapes grouped and selected. The slide's size drives cell sizing.
        /// </summary>
        public static bool InsertTextboxTableOnSlide(string json)
        {
            Slide slide = CurrentSlide();
            if (slide == null) return false;

            // The cast truncates fractional counts (2.9 becomes 2) and missing keys give 3.
            int rows = (int)JsonNumber(json, "rows", 3);
            int cols = (int)JsonNumber(json, "cols", 3);
            bool rowDividers = JsonTrue(json, "rowDividers");
            bool colDividers = JsonTrue(json, "colDividers");
            // Rows are clamped to 1..20 and columns to 1..10, so zero or negative requests still
            // produce at least one cell.
            if (rows < 1) rows = 1; if (rows > 20) rows = 20;
            if (cols < 1) cols = 1; if (cols > 10) cols = 10;

            float slideW = App.ActivePresentation.PageSetup.SlideWidth;
            float slideH = App.ActivePresentation.PageSetup.SlideHeight;
            // The usable area is the slide minus 72 pt left and right, 100 pt at the top and 72 pt
            // at the bottom; a 960×540 slide leaves 816×368.
            float areaW = slideW - TABLE_LEFT - TABLE_RIGHT_MARGIN;
            float areaH = slideH - TABLE_TOP - TABLE_BOTTOM_MARGIN;
            // Width is shared evenly after the 2 pt gaps: 3 columns give (816 - 4) / 3 ≈ 270.67
            // pt. Height is split the same way but capped at 36 pt, so 3 rows give (368 - 4) / 3 ≈
            // 121.33, which becomes 36.
            float cellW = (areaW - (cols - 1) * CELL_GAP) / cols;
            float cellH = (areaH - (rows - 1) * CELL_GAP) / rows;
            if (cellH > 36f) cellH = 36f;
            // The capped table is centred vertically in the area: 3 rows of 36 give tableH 112 and
            // tableTop 100 + (368 - 112) / 2 = 228, while horizontally it fills the full area
            // width.
            float tableH = rows * cellH + (rows - 1) * CELL_GAP;
            float tableTop = TABLE_TOP + (areaH - tableH) / 2f;

            // Holds shape names as objects because Shapes.Range takes an array of index values;
            // names let the final step address every cell and divider together.
            var created = new List<object>();

            // Cells
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Each cell steps by its size plus the gap, so with cellW ≈ 270.67 the third
                    // column starts at 72 + 2 × 272.67 ≈ 617.33.
                    float left = TABLE_LEFT + c * (cellW + CELL_GAP);
                    float top = tableTop + r * (cellH + CELL_GAP);
                    Shape box = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal,
                        left, top, cellW, cellH);
                    TextFrame tf = box.TextFrame;
                    tf.MarginLeft = CELL_MARGIN;
                    tf.MarginRight = CELL_MARGIN;
                    tf.MarginTop = CELL_MARGIN;
                    tf.MarginBottom = CELL_MARGIN;
                    tf.WordWrap = MsoTriState.msoTrue;
                    // No autosize keeps every box at cellH whatever its text, and word wrap keeps
                    // longer text inside the cell width.
                    tf.AutoSize = PpAutoSize.ppAutoSizeNone;
                    tf.TextRange.Text = "Text";
                    tf.TextRange.Font.Name = "Segoe UI";
                    tf.TextRange.Font.Size = 9;
                    tf.TextRange.Font.Color.RGB = Bgr(0x33, 0x33, 0x33);
                    // Cell borders are hidden, so the grid shows only through the optional
                    // dividers.
                    box.Line.Visible = MsoTriState.msoFalse;
                    created.Add(box.Name);
                }
            }

            // Horizontal dividers between visible rows (r >= 1)
            if (rowDividers)
            {
                for (int r = 1; r < rows; r++)
                {
                    // The divider sits in the middle of the gap above row r: with tableTop 228 and
                    // cellH 36 the first one is at 228 + 38 - 1 = 265. It spans areaW, which
                    // equals the table width because the cells fill it exactly.
                    float y = tableTop + r * (cellH + CELL_GAP) - CELL_GAP / 2f;
                    Shape line = slide.Shapes.AddLine(TABLE_LEFT, y, TABLE_LEFT + areaW, y);
                    line.Line.Weight = DIVIDER_WEIGHT;
                    line.Line.ForeColor.RGB = DIVIDER_COLOR;
                    created.Add(line.Name);
                }
            }

            // Vertical dividers between visible cols (c >= 1)
            if (colDividers)
            {
                for (int c = 1; c < cols; c++)
                {
                    // Vertical dividers sit mid-gap left of column c and run the table's height;
                    // with cellW ≈ 270.67 the first is at 72 + 272.67 - 1 ≈ 343.67.
                    float x = TABLE_LEFT + c * (cellW + CELL_GAP) - CELL_GAP / 2f;
                    Shape line = slide.Shapes.AddLine(x, tableTop, x, tableTop + tableH);
                    line.Line.Weight = DIVIDER_WEIGHT;
                    line.Line.ForeColor.RGB = DIVIDER_COLOR;
                    created.Add(line.Name);
                }
            }

            // Grouping is used only for two or more shapes; a 1×1 table cannot have dividers, so
            // its lone textbox is selected directly.
            if (created.Count > 1)
                slide.Shapes.Range(created.ToArray()).Group().Select(MsoTriState.msoTrue);
            else if (created.Count == 1)
                slide.Shapes[(string)created[0]].Select(MsoTriState.msoTrue);
            return true;
        }

        // ------------------------------------------------------------------
        // Symbols & icons
        // ------------------------------------------------------------------

        public static bool InsertSymbolOnSlide(string json)
        {
            Slide slide = CurrentSlide();
            if (slide == null) return false;

            float slideW = App.ActivePresentation.PageSetup.SlideWidth;
            float slideH = App.ActivePresentation.PageSetup.SlideHeight;
            // _symbolOffset advances per insert.
            float left = slideW / 2f - SYM_SIZE / 2f + _symbolOffset * 15;
            float top = slideH / 2f - SYM_SIZE / 2f + _symbolOffset * 15;
            // The offset advances before the payload is checked, so a request that then returns
            // false (empty svgBase64, unknown variant) still moves the next symbol along the 0..10
            // cycle.
            _symbolOffset = (_symbolOffset + 1) % 11;

            string type = JsonString(json, "type", "char");
            string variant = JsonString(json, "variant", "dark");

            // Type and variant are compared case-sensitively; any type other than exactly "icon"
            // takes the character path.
            if (type == "icon")
            {
                string svg = JsonString(json, "svgBase64", "");
                // An empty or missing svgBase64 returns false before any shape is added.
                if (svg.Length == 0) return false;
                // #333333 is used both when ovalColor is missing and when it is not valid hex.
                int ovalClr = HexToRgb(JsonString(json, "ovalColor", "#333333"), Bgr(0x33, 0x33, 0x33));
                switch (variant)
                {
                    case "dark": return InsertIconDark(slide, svg, ovalClr, left, top);
                    case "light": return InsertIconLight(slide, svg, ovalClr, left, top);
                    case "standalone": return InsertIconStandalone(slide, svg, left, top);
                    default: return false;
                }
            }
            else
            {
                // A literal "?" is treated like a missing key, so "character" is consulted in both
                // cases and "?" is shown only when neither key supplies another value.
                string ch = JsonString(json, "char", "?");
                // Fall back to the "character" key.
                if (ch == "?") ch = JsonString(json, "character", "?");
                // Font size defaults to 14 pt; every character variant uses the fixed #333333 gray
                // rather than a payload color.
                float fontSize = JsonNumber(json, "fontSize", 14f);
                int theme = Bgr(0x33, 0x33, 0x33);
                switch (variant)
                {
                    case "dark":
                        InsertDark(slide, ch, left, top, fontSize, theme);
                        return true;
                    case "light":
                        InsertLight(slide, ch, left, top, fontSize, theme);
                        return true;
                    case "standalone":
                        InsertStandalone(slide, ch, left, top, fontSize, theme);
                        return true;
                    default: return false;
                }
            }
        }

        /// <summary>
        /// Bold text with zero margins, centred horizontally and anchored in the middle, keeps the
        /// glyph centred in the 24 pt shape; wrapping is off so it stays on one line. Callers pick
        /// the color: white on the dark fill, gray elsewhere.
        /// </summary>
        private static void SymbolText(Shape shp, string ch, float fontSize, int color)
        {
            TextFrame tf = shp.TextFrame;
            tf.TextRange.Text = ch;
            tf.TextRange.Font.Color.RGB = color;
            tf.TextRange.Font.Size = fontSize;
            tf.TextRange.Font.Bold = MsoTriState.msoTrue;
            tf.TextRange.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
            tf.MarginLeft = 0; tf.MarginRight = 0;
            tf.MarginTop = 0; tf.MarginBottom = 0;
            tf.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
            tf.WordWrap = MsoTriState.msoFalse;
            // Keep proportions when resized.
            shp.LockAspectRatio = MsoTriState.msoTrue;
        }

        /// <summary>
        /// Dark variant: a solid circle in the given fill with no outline and a white glyph.
        /// </summary>
        private static void InsertDark(Slide sld, string ch, float x, float y,
            float fontSize, int fill)
        {
            Shape shp = sld.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, x, y, SYM_SIZE, SYM_SIZE);
            shp.Fill.Solid();
            shp.Fill.ForeColor.RGB = fill;
            shp.Line.Visible = MsoTriState.msoFalse;
            SymbolText(shp, ch, fontSize, Bgr(0xFF, 0xFF, 0xFF));
            shp.Select(MsoTriState.msoTrue);
        }

        /// <summary>
        /// Light variant: an unfilled circle outlined 1.5 pt in the theme color, with the glyph in
        /// the same color.
        /// </summary>
        private static void InsertLight(Slide sld, string ch, float x, float y,
            float fontSize, int theme)
        {
            Shape shp = sld.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, x, y, SYM_SIZE, SYM_SIZE);
            shp.Fill.Visible = MsoTriState.msoFalse;
            shp.Line.Visible = MsoTriState.msoTrue;
            shp.Line.ForeColor.RGB = theme;
            shp.Line.Weight = 1.5f;
            SymbolText(shp, ch, fontSize, theme);
            shp.Select(MsoTriState.msoTrue);
        }

        /// <summary>
        /// Standalone variant: a textbox whose fill and outline are hidden after styling, so only
        /// the character shows.
        /// </summary>
        private static void InsertStandalone(Slide sld, string ch, float x, float y,
            float fontSize, int theme)
        {
            Shape shp = sld.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal,
                x, y, SYM_SIZE, SYM_SIZE);
            SymbolText(shp, ch, fontSize, theme);
            shp.Fill.Visible = MsoTriState.msoFalse;
            shp.Line.Visible = MsoTriState.msoFalse;
            shp.Select(MsoTriState.msoTrue);
        }

        /// <summary>
        /// Uses its own temp name, separate from the icon path; returns null on bad base64 so
        /// callers can remove the backing shape they already added.
        /// </summary>
        private static Shape AddSvgAsPicture(Slide sld, string svgBase64, float x, float y,
            float w, float h)
        {
            string tmp = SvgTempFile(svgBase64, "ss_symbol_insert.svg");
            if (tmp == null) return null;
            return sld.Shapes.AddPicture(tmp, MsoTriState.msoFalse, MsoTriState.msoTrue, x, y, w, h);
        }

        /// <summary>
        /// The picture is 60% of the 24 pt oval, 14.4 pt, inset 4.8 pt each side; if it cannot be
        /// added the oval is deleted so no half-built symbol stays on the slide.
        /// </summary>
        private static bool InsertIconDark(Slide sld, string svg, int ovalClr, float x, float y)
        {
            Shape oval = sld.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, x, y, SYM_SIZE, SYM_SIZE);
            oval.Fill.Solid();
            oval.Fill.ForeColor.RGB = ovalClr;
            oval.Line.Visible = MsoTriState.msoFalse;
            oval.LockAspectRatio = MsoTriState.msoTrue;
            float icon = SYM_SIZE * 0.6f;
            float off = (SYM_SIZE - icon) / 2f;
            Shape picture = AddSvgAsPicture(sld, svg, x + off, y + off, icon, icon);
            if (picture == null) { oval.Delete(); return false; }
            GroupAndSelect(sld, oval, picture);
            return true;
        }

        /// <summary>
        /// Same geometry as the dark icon but a white fill with a 1.5 pt outline in ovalClr; the
        /// circle is deleted if the picture fails.
        /// </summary>
        private static bool InsertIconLight(Slide sld, string svg, int ovalClr, float x, float y)
        {
            Shape circle = sld.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, x, y, SYM_SIZE, SYM_SIZE);
            circle.Fill.Solid();
            circle.Fill.ForeColor.RGB = Bgr(0xFF, 0xFF, 0xFF);
            circle.Line.Visible = MsoTriState.msoTrue;
            circle.Line.ForeColor.RGB = ovalClr;
            circle.Line.Weight = 1.5f;
            circle.LockAspectRatio = MsoTriState.msoTrue;
            float icon = SYM_SIZE * 0.6f;
            float off = (SYM_SIZE - icon) / 2f;
            Shape picture = AddSvgAsPicture(sld, svg, x + off, y + off, icon, icon);
            if (picture == null) { circle.Delete(); return false; }
            GroupAndSelect(sld, circle, picture);
            return true;
        }

        /// <summary>
        /// The picture fills the whole 24 pt square with no backing shape.
        /// </summary>
        private static bool InsertIconStandalone(Slide sld, string svg, float x, float y)
        {
            Shape picture = AddSvgAsPicture(sld, svg, x, y, SYM_SIZE, SYM_SIZE);
            if (picture == null) return false;
            picture.Select(MsoTriState.msoTrue);
            return true;
        }

        // ------------------------------------------------------------------
        // Send As
        // ------------------------------------------------------------------

        /// <summary>Export PDF and/or PPTX to the temp folder, strip the
        /// panel-injected parts from the PPTX so it stays editable, then attach
        /// the files to a new mail via late-bound Outlook automation.</summary>
        public static bool SendPresentation(string json)
        {
            try
            {
                // Host JSON keys are "attachName" / "format" / "slides".
                string attachName = JsonString(json, "attachName", "");
                string format = JsonString(json, "format", "pdf");
                string slidesScope = JsonString(json, "slides", "all");
                // An empty attachName aborts before any export; it serves as both the file base
                // name and the mail subject.
                if (attachName.Length == 0) return false;

                // Format must be exactly "pdf", "pptx" or "both"; any other value exports nothing
                // but still opens a mail with no attachments.
                bool exportPdf = format == "pdf" || format == "both";
                bool exportPptx = format == "pptx" || format == "both";
                // Only the exact value "selected" restricts the export; anything else sends the
                // whole deck.
                bool selectedOnly = slidesScope == "selected";

                Presentation active = App.ActivePresentation;
                var selectedIndices = new List<int>();
                if (selectedOnly)
                {
                    SlideRange sr = null;
                    // Any exception while reading the selection is swallowed and treated as no
                    // selection, which warns and returns false.
                    try { sr = App.ActiveWindow.Selection.SlideRange; } catch { }
                    if (sr == null)
                    {
                        Ui.Warn(
                            "No slides are selected. Please select slides in the slide panel.",
                            "Send As");
                        return false;
                    }

                    // SlideRange is 1-based; SlideIndex gives each slide's deck position in range
                    // order. An empty range leaves the list empty, and both exports below then
                    // fall back to the whole deck.
                    for (int i = 1; i <= sr.Count; i++)
                        selectedIndices.Add(sr[i].SlideIndex);
                }

                string tmp = Path.GetTempPath();
                string pdfPath = Path.Combine(tmp, attachName + ".pdf");
                string pptxPath = Path.Combine(tmp, attachName + ".pptx");

                if (exportPdf)
                {
                    if (selectedOnly && selectedIndices.Count > 0)
                    {
                        // Replaces the presentation's print ranges with one single-slide range per
                        // selected index; the ppPrintSlideRange export reads them, and clearing
                        // first keeps earlier ranges from adding slides.
                        PrintRanges ranges = active.PrintOptions.Ranges;
                        ranges.ClearAll();
                        foreach (int idx in selectedIndices)
                            ranges.Add(idx, idx);
                        active.ExportAsFixedFormat(pdfPath,
                            PpFixedFormatType.ppFixedFormatTypePDF,
                            PpFixedFormatIntent.ppFixedFormatIntentScreen,
                            MsoTriState.msoFalse, PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                            PpPrintOutputType.ppPrintOutputSlides, MsoTriState.msoFalse, null,
                            PpPrintRangeType.ppPrintSlideRange,
                            "", false, true, true, true, false);
                    }
                    else
                    {
                        // The whole-deck export uses ppPrintAll, so the print ranges do not apply.
                        active.ExportAsFixedFormat(pdfPath,
                            PpFixedFormatType.ppFixedFormatTypePDF,
                            PpFixedFormatIntent.ppFixedFormatIntentScreen,
                            MsoTriState.msoFalse, PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                            PpPrintOutputType.ppPrintOutputSlides, MsoTriState.msoFalse, null,
                            PpPrintRangeType.ppPrintAll,
                            "", false, true, true, true, false);
                    }
                }
                if (exportPptx)
                {
                    if (selectedOnly && selectedIndices.Count > 0)
                    {
                        // Adding with msoFalse creates the presentation without a window; it gets
                        // the source slide size before pasting so copied slides keep their
                        // geometry.
                        Presentation subset = App.Presentations.Add(MsoTriState.msoFalse);
                        try
                        {
                            subset.PageSetup.SlideWidth = active.PageSetup.SlideWidth;
                            subset.PageSetup.SlideHeight = active.PageSetup.SlideHeight;
                            foreach (int idx in selectedIndices)
                            {
                                // Each slide goes through the clipboard, replacing whatever the
                                // clipboard held before.
                                active.Slides[idx].Copy();
                                subset.Slides.Paste(-1);
                            }
                            subset.SaveAs(pptxPath,
                                PpSaveAsFileType.ppSaveAsOpenXMLPresentation,
                                MsoTriState.msoTriStateMixed);
                        }
                        finally { subset.Close(); }
                    }
                    else
                    {
                        // SaveCopyAs writes the file without changing the active presentation's
                        // own path.
                        active.SaveCopyAs(pptxPath,
                            PpSaveAsFileType.ppSaveAsOpenXMLPresentation,
                            MsoTriState.msoTriStateMixed);
                    }
                    // Runs after both branches, so subset and full-deck copies are processed
                    // alike.
                    StripPanelParts(pptxPath); // attachment must be editable
                }

                // Outlook is reached through its ProgID and dynamic calls, so no Outlook types are
                // needed at compile time; when the ProgID is not registered the null type becomes
                // an exception that the catch below reports.
                dynamic outlook = Activator.CreateInstance(
                    Type.GetTypeFromProgID("Outlook.Application")
                    ?? throw new InvalidOperationException("Outlook is not installed."));
                // Item type 0 is a mail item; Display opens the draft for the user, and nothing is
                // sent here.
                dynamic mail = outlook.CreateItem(0);
                mail.Subject = attachName;
                // Only files for the chosen formats are attached; they stay in the temp folder
                // after the mail opens.
                if (exportPdf) mail.Attachments.Add(pdfPath);
                if (exportPptx) mail.Attachments.Add(pptxPath);
                mail.Display();
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from exporting, copying, saving or Outlook automation all end here
                // and become a false result.
                Log.Error("SendPresentation", ex);
                Ui.Warn("Error creating email: " + ex.Message, "Send As");
                return false;
            }
        }

        /// <summary>Best-effort panel-parts removal; a failure is logged and
        /// the file is left unmodified.</summary>
        private static void StripPanelParts(string path)
        {
            try
            {
                // Logs whatever PanelParts.Strip returns; catching here lets SendPresentation go
                // on to build the mail even when stripping throws.
                Log.Info("send as: " + PanelParts.Strip(path));
            }
            catch (Exception ex) { Log.Error("send as: panel parts", ex); }
        }
    }
}
