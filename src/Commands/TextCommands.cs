/*
 * Implements text and shape formatting commands for the current PowerPoint selection: word wrap
 * and autosize, fill toggles, default fonts, accent colour cycling, font size, a two-step style
 * pickup and apply, dot placeholders and case cycling. Most commands open an undo entry, fetch
 * shapes through Selection.Shapes(), and stop when that returns null. Each shape's edit is wrapped
 * in its own try, so one failing shape does not stop the rest. PickupStyle fills static fields
 * that ApplyStyle reads later, so pickup must run first. _accentIdx also persists between calls,
 * so repeated CycleAccentColors steps through the theme accents.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using ObdeTor.Addin.Commands;
using ObdeTor.Addin.Keyboard;

namespace ObdeTor.Addin.Commands
{
    // The text and formatting helpers: word wrap, resize, accent colours, fonts.
    internal static class TextCommands
    {
        /// <summary>
        /// Starts at 0 and is advanced before use, so the first call uses 1. After that it stays
        /// within 1..6 for the rest of the session.
        /// </summary>
        private static int _accentIdx;                 // cycling position

        // format painter (pickup/apply)
        private static string _fontName;
        /// <summary>
        /// PickupStyle marks fields it could not read with sentinels: an empty name, size 0, Mixed
        /// bold or italic, and colour -1. ApplyStyle skips each of those.
        /// </summary>
        private static float _fontSize;
        private static Office.MsoTriState _fontBold, _fontItalic, _fillVisible, _lineVisible;
        private static int _fontColor, _fillColor, _lineColor;
        private static float _lineWeight;
        /// <summary>
        /// Stays false until PickupStyle has run once, and ApplyStyle does nothing before then.
        /// </summary>
        private static bool _styleStored;

        private static PowerPoint.Application App
        {
            get { return Selection.App; }
        }

        // PowerPoint COLORREF is BGR: 0x00BBGGRR.
        public static int Rgb(int r, int g, int b) { return r | (g << 8) | (b << 16); }

        /// <summary>
        /// Both wrap commands share SetWordWrap, which only touches the shapes returned by
        /// Selection.TextLeaves.
        /// </summary>
        public static void WordWrap() { SetWordWrap(Office.MsoTriState.msoTrue); }
        public static void NoWordWrap() { SetWordWrap(Office.MsoTriState.msoFalse); }

        private static void SetWordWrap(Office.MsoTriState value)
        {
            // The undo entry is opened before the null check, so it is created even when nothing
            // is selected. A shape that rejects the setting is skipped by the empty catch.
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;
            foreach (var shp in Selection.TextLeaves(shapes))
            {
                try { shp.TextFrame.WordWrap = value; } catch { }
            }
        }

        /// <summary>
        /// ppAutoSizeShapeToFitText makes each text shape fit its text, while ppAutoSizeNone keeps
        /// the shape at its current size.
        /// </summary>
        public static void Resize() { SetAutoSize(PowerPoint.PpAutoSize.ppAutoSizeShapeToFitText); }
        public static void DoNotResize() { SetAutoSize(PowerPoint.PpAutoSize.ppAutoSizeNone); }

        private static void SetAutoSize(PowerPoint.PpAutoSize value)
        {
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;
            foreach (var shp in Selection.TextLeaves(shapes))
            {
                try { shp.TextFrame.AutoSize = value; } catch { }
            }
        }

        public static void ToggleShapeState()
        {
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;
            // Fill visibility is flipped per shape rather than set from the first shape, so in a
            // mixed selection each shape reverses its own state. A Mixed or False value becomes
            // True.
            for (int i = 1; i <= shapes.Count; i++)
            {
                try
                {
                    var shp = shapes[i];
                    shp.Fill.Visible = shp.Fill.Visible == Office.MsoTriState.msoTrue
                        ? Office.MsoTriState.msoFalse
                        : Office.MsoTriState.msoTrue;
                }
                catch { }
            }
        }

        public static void ShapeToTextBox()
        {
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;
            for (int i = 1; i <= shapes.Count; i++)
            {
                try
                {
                    var shp = shapes[i];
                    // Only shapes with a text frame lose their fill and outline; every other shape
                    // in the selection is left as it is.
                    if (shp.HasTextFrame == Office.MsoTriState.msoTrue)
                    {
                        shp.Fill.Visible = Office.MsoTriState.msoFalse;
                        shp.Line.Visible = Office.MsoTriState.msoFalse;
                    }
                }
                catch { }
            }
        }

        public static void ApplyDefaultTextFormat()
        {
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;

            string font = "";
            try
            {
                // The font comes from the master's body style, level 1. When that read throws or
                // returns an empty name, Calibri is used instead.
                font = App.ActivePresentation.SlideMaster.TextStyles[PowerPoint.PpTextStyleType.ppBodyStyle]
                    .Levels[1].Font.Name;
            }
            catch { }
            if (string.IsNullOrEmpty(font)) font = "Calibri";

            foreach (var shp in Selection.TextLeaves(shapes))
            {
                try
                {
                    // The whole text range gets the same values: 12 pt, not bold, not italic,
                    // black (Rgb(0,0,0) is 0) and no underline.
                    var f = shp.TextFrame.TextRange.Font;
                    f.Name = font;
                    f.Size = 12;
                    f.Bold = Office.MsoTriState.msoFalse;
                    f.Italic = Office.MsoTriState.msoFalse;
                    f.Color.RGB = Rgb(0, 0, 0);
                    f.Underline = Office.MsoTriState.msoFalse;
                }
                catch { }
            }
        }

        public static void CycleAccentColors()
        {
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;

            // Successive calls give 1, 2, ..., 6, then 1 again. The step happens before the colour
            // is read, so a failed read still advances the index.
            _accentIdx++;
            if (_accentIdx > 6) _accentIdx = 1;

            int color;
            try
            {
                // Steps from Accent1 by _accentIdx - 1, so an index of 3 asks for the entry two
                // after Accent1. If the read throws, the fallback Rgb(0, 0x33, 0x8D) packs to
                // 0x8D3300.
                color = App.ActivePresentation.SlideMaster.Theme.ThemeColorScheme
                    .Colors(Office.MsoThemeColorSchemeIndex.msoThemeAccent1 + (_accentIdx - 1)).RGB;
            }
            catch { color = Rgb(0, 0x33, 0x8D); }

            for (int i = 1; i <= shapes.Count; i++)
            {
                try
                {
                    var shp = shapes[i];
                    // Text colour and fill colour are set independently. A shape with a hidden
                    // fill keeps its fill colour, and a shape without text only gets the fill.
                    if (shp.HasTextFrame == Office.MsoTriState.msoTrue)
                        shp.TextFrame.TextRange.Font.Color.RGB = color;
                    if (shp.Fill.Visible == Office.MsoTriState.msoTrue)
                        shp.Fill.ForeColor.RGB = color;
                }
                catch { }
            }
            // This flag is set only after the loop; the early return for an empty selection never
            // reaches it.
            KeyboardHook.SkipNextDismiss = true;
        }

        public static void ChangeFontSize()
        {
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;

            // An empty string means the dialog was cancelled, so the command stops there.
            string text = Ui.InputBox("Enter font size:", "Change Font Size", "12");
            if (text.Length == 0) return;
            float size;
            // The current culture is tried first, then the invariant culture. Under a
            // comma-decimal culture, "10.5" fails the first parse because NumberStyles.Float
            // allows no group separator, then reads as 10.5 in the second. Text that neither
            // culture can parse stops the command.
            if (!float.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.CurrentCulture, out size))
            {
                // accept either decimal separator
                if (!float.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out size)) return;
            }
            // Clamped to 1..999 points, so 0.5 becomes 1 and 1500 becomes 999.
            if (size < 1) size = 1;
            if (size > 999) size = 999;

            foreach (var shp in Selection.TextLeaves(shapes))
            {
                try { shp.TextFrame.TextRange.Font.Size = size; } catch { }
            }
        }

        public static void PickupStyle()
        {
            // No undo entry is opened because nothing in the document changes. Only the first
            // selected shape is read.
            var shapes = Selection.Shapes();
            if (shapes == null) return;
            var first = shapes[1];

            _fontName = ""; _fontSize = 0;
            _fontBold = _fontItalic = Office.MsoTriState.msoTriStateMixed; _fontColor = -1;   // nothing picked up: left as they are
            // Fill and line default to hidden. If their reads throw, ApplyStyle will therefore
            // hide the fill and outline on every target.
            _fillVisible = Office.MsoTriState.msoFalse; _lineVisible = Office.MsoTriState.msoFalse;

            try
            {
                if (first.HasTextFrame == Office.MsoTriState.msoTrue)
                {
                    var f = first.TextFrame.TextRange.Font;
                    // Values come from the whole text range, and bold or italic that reads as
                    // Mixed across it is treated as not picked up.
                    _fontName = f.Name;
                    _fontSize = f.Size;
                    _fontBold = f.Bold;
                    _fontItalic = f.Italic;
                    _fontColor = f.Color.RGB;
                }
            }
            catch { }

            try
            {
                _fillVisible = first.Fill.Visible;
                // Colours and weight are only refreshed when visible. Otherwise the previous
                // pickup's values stay, but the same visibility check in ApplyStyle keeps them
                // from being applied.
                if (_fillVisible == Office.MsoTriState.msoTrue) _fillColor = first.Fill.ForeColor.RGB;
            }
            catch { }
            try
            {
                _lineVisible = first.Line.Visible;
                if (_lineVisible == Office.MsoTriState.msoTrue)
                {
                    _lineColor = first.Line.ForeColor.RGB;
                    _lineWeight = first.Line.Weight;
                }
            }
            catch { }

            // This is set even if every read failed, so a later ApplyStyle still applies the
            // hidden fill and line defaults.
            _styleStored = true;
        }

        public static void ApplyStyle()
        {
            // Checked before the undo entry, so applying before any pickup leaves no undo step.
            if (!_styleStored) return;
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;
            for (int i = 1; i <= shapes.Count; i++)
            {
                var shp = shapes[i];
                try
                {
                    if (shp.HasTextFrame == Office.MsoTriState.msoTrue)
                    {
                        var f = shp.TextFrame.TextRange.Font;
                        if (_fontName.Length > 0) f.Name = _fontName;
                        if (_fontSize > 0) f.Size = _fontSize;
                        if (_fontBold != Office.MsoTriState.msoTriStateMixed) f.Bold = _fontBold;
                        if (_fontItalic != Office.MsoTriState.msoTriStateMixed) f.Italic = _fontItalic;
                        if (_fontColor >= 0) f.Color.RGB = _fontColor;
                    }
                }
                catch { }
                try
                {
                    // Unlike the font fields, visibility is always written. Picking up a shape
                    // with no fill therefore removes the fill from each target.
                    shp.Fill.Visible = _fillVisible;
                    if (_fillVisible == Office.MsoTriState.msoTrue) shp.Fill.ForeColor.RGB = _fillColor;
                }
                catch { }
                try
                {
                    shp.Line.Visible = _lineVisible;
                    if (_lineVisible == Office.MsoTriState.msoTrue)
                    {
                        shp.Line.ForeColor.RGB = _lineColor;
                        shp.Line.Weight = _lineWeight;
                    }
                }
                catch { }
            }
        }

        public static void ConvertToDots()
        {
            App.StartNewUndoEntry();
            var shapes = Selection.Shapes();
            if (shapes == null) return;

            // Selection.Capture runs before any text changes, and its result is passed to
            // Selection.Restore after the loop.
            var ids = Selection.Capture();
            for (int i = 1; i <= shapes.Count; i++)
            {
                try
                {
                    var shp = shapes[i];
                    // The whole text of every shape with a text frame is replaced, so empty frames
                    // gain the dots too.
                    if (shp.HasTextFrame == Office.MsoTriState.msoTrue) shp.TextFrame.TextRange.Text = "...";
                }
                catch { }
            }
            Selection.Restore(ids);
        }

        /// <summary>
        /// A failure to open the dialog is ignored, and no undo entry is opened since nothing
        /// changes here.
        /// </summary>
        public static void ListLineSpacing()
        {
            // Opens the paragraph dialog.
            try { App.CommandBars.ExecuteMso("ParagraphDialog"); }
            catch { }
        }

        public static void CycleCase()
        {
            App.StartNewUndoEntry();
            var ranges = CaseTargets();
            if (ranges.Count == 0) return;

            // One case choice is made for all targets from their joined text. The same string
            // later shows whether a pass changed anything.
            string txt = JoinedText(ranges);
            PowerPoint.PpChangeCase caseId = NextCaseFor(txt);
            // Trace: "Hello" looks title-cased, so sentence case is tried first. That leaves
            // "Hello" unchanged, CaseAfter moves to upper case, and "HELLO" ends the loop. Text
            // with no letters never changes, so the cap of four attempts stops it.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                ApplyCase(ranges, caseId);
                if (JoinedText(ranges) != txt) break;
                caseId = CaseAfter(caseId);
            }
        }

        private static List<PowerPoint.TextRange> CaseTargets()
        {
            var ranges = new List<PowerPoint.TextRange>();
            PowerPoint.ShapeRange sr = null;
            try
            {
                // A text selection that contains characters becomes the only target. An empty text
                // cursor falls back to the shapes of that selection, and any other selection uses
                // Selection.Shapes().
                if (App.ActiveWindow.Selection.Type == PowerPoint.PpSelectionType.ppSelectionText)
                {
                    var tr = App.ActiveWindow.Selection.TextRange;
                    if (tr != null && tr.Text.Length > 0)
                    {
                        ranges.Add(tr);
                        return ranges;
                    }
                    sr = App.ActiveWindow.Selection.ShapeRange;
                }
                else
                {
                    sr = Selection.Shapes();
                }
            }
            catch { }

            // If reading the selection threw, sr is still null, and the empty list makes CycleCase
            // return.
            if (sr == null) return ranges;
            foreach (var shp in Selection.TextLeaves(sr))
            {
                try
                {
                    // Frames without text are skipped so they add no empty strings to the joined
                    // text.
                    if (shp.TextFrame.HasText == Office.MsoTriState.msoTrue)
                        ranges.Add(shp.TextFrame.TextRange);
                }
                catch { }
            }
            return ranges;
        }

        private static string JoinedText(List<PowerPoint.TextRange> ranges)
        {
            var b = new StringBuilder();
            foreach (var r in ranges)
            {
                // A space follows every range, so "AB" and "CD" join as "AB CD ". The extra spaces
                // do not affect the case tests.
                try { b.Append(r.Text).Append(' '); } catch { }
            }
            return b.ToString();
        }

        private static void ApplyCase(List<PowerPoint.TextRange> ranges, PowerPoint.PpChangeCase caseId)
        {
            foreach (var r in ranges)
            {
                try { r.ChangeCase(caseId); } catch { }
            }
        }

        private static PowerPoint.PpChangeCase NextCaseFor(string txt)
        {
            // Order matters here: text with no letters equals both its upper and lower forms, so
            // the first test sends it to lower case.
            if (txt == txt.ToUpperInvariant()) return PowerPoint.PpChangeCase.ppCaseLower;
            if (txt == txt.ToLowerInvariant()) return PowerPoint.PpChangeCase.ppCaseTitle;
            if (LooksTitleCased(txt)) return PowerPoint.PpChangeCase.ppCaseSentence;
            return PowerPoint.PpChangeCase.ppCaseUpper;
        }

        /// <summary>
        /// The cycle runs upper, lower, title, sentence, then back to upper; any other value also
        /// maps to upper.
        /// </summary>
        private static PowerPoint.PpChangeCase CaseAfter(PowerPoint.PpChangeCase caseId)
        {
            switch (caseId)
            {
                case PowerPoint.PpChangeCase.ppCaseUpper: return PowerPoint.PpChangeCase.ppCaseLower;
                case PowerPoint.PpChangeCase.ppCaseLower: return PowerPoint.PpChangeCase.ppCaseTitle;
                case PowerPoint.PpChangeCase.ppCaseTitle: return PowerPoint.PpChangeCase.ppCaseSentence;
                default: return PowerPoint.PpChangeCase.ppCaseUpper;
            }
        }

        // Does txt look like it is already in title case?
        internal static bool LooksTitleCased(string txt)
        {
            // Characters 13 and 11 become spaces before either comparison, so the start of each
            // paragraph or line counts as a word start.
            txt = txt.Replace((char)13, ' ').Replace((char)11, ' ');
            string proper = ProperCase(txt);
            if (txt == proper) return true;

            // apostrophes end a word too: "Africa's"
            char[] cmp = proper.ToCharArray();
            // Capitalises the letter after each straight or typographic (0x2019) apostrophe, so
            // "O'neil" becomes "O'Neil" and "O'Neil" also counts as title case. This applies after
            // every apostrophe, so text containing both "O'Neil" and "Africa's" passes neither
            // comparison.
            for (int i = 1; i < cmp.Length; i++)
            {
                char prev = cmp[i - 1];
                if (prev == '\'' || prev == (char)0x2019) cmp[i] = char.ToUpperInvariant(cmp[i]);
            }
            return txt == new string(cmp);
        }

        private static string ProperCase(string txt)
        {
            // Lower-cases everything, then upper-cases the first character at the start or after
            // whitespace. For example, "hELLO wORLD" gives "Hello World". Hyphens do not start a
            // word, so "well-known" gives "Well-known".
            char[] c = txt.ToLowerInvariant().ToCharArray();
            bool newWord = true;
            for (int i = 0; i < c.Length; i++)
            {
                if (char.IsWhiteSpace(c[i])) { newWord = true; }
                else if (newWord) { c[i] = char.ToUpperInvariant(c[i]); newWord = false; }
            }
            return new string(c);
        }
    }
}
