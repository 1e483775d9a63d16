using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Shapes = Microsoft.Office.Interop.PowerPoint.Shapes;

namespace ObdeTor.Addin.Commands
{
    // Pre-send QA check, triggered only by its hotkey. Scans the whole deck for
    // send-blockers: placeholder text, empty placeholders, objects off the slide,
    // hidden slides, speaker notes, comments, draft stamps, off-theme fonts.
    // The deck is not modified; after the report the first flagged slide (and
    // its first flagged shape) is selected. Findings are GROUPED: each family
    // reports its own slide list, one entry per slide.
    internal static class Preflight
    {
        // Placeholder-text tokens: whole words, and case-insensitive phrases.
        private static readonly string[] WordTokens = { "XX", "TBD", "TBC", "TK", "TODO", "FIXME", "???" };
        /// <summary>
        /// Phrases match anywhere in the text, ignoring case, so "[Client" also hits "[client
        /// name]".
        /// </summary>
        private static readonly string[] PhraseTokens = { "lorem ipsum", "[Client", "[Company", "[Insert", "[Name", "[Date", "[X]" };

        // Issue families, in report order.
        private const int ChkTokens = 1;  // placeholder text (XX/TODO/lorem...)
        private const int ChkEmpty = 2;  // empty placeholders
        private const int ChkOffSlide = 3;  // shape off the slide canvas
        private const int ChkHidden = 4;  // hidden slides
        private const int ChkNotes = 5;  // notes present
        private const int ChkComments = 6;  // comments present
        private const int ChkStamps = 7;  // draft-stamp tags
        private const int ChkFonts = 8;  // off-theme fonts
        /// <summary>
        /// The per-family arrays hold Checks + 1 entries and use indexes 1..Checks; slot 0 is
        /// unused.
        /// </summary>
        private const int Checks = 8;

        // Symbol/display fonts never flagged as off-theme (delimited match, so
        // only whole font names count).
        private const string SymbolFonts = "|symbol|wingdings|wingdings 2|wingdings 3|webdings|marlett|segoe ui symbol|segoe ui emoji|";

        // Bounded lists: at most 8 slides per line, at most 3 names, at most 32 chars each.
        private const int MaxSlides = 8;
        private const int MaxNames = 3;
        private const int MaxNameChars = 32;

        /// <summary>
        /// A second hotkey press while a scan or its message box is still running returns at once.
        /// </summary>
        private static bool _busy;

        private static Microsoft.Office.Interop.PowerPoint.Application App
        {
            get { return Selection.App; }
        }

        public static void PreflightCheck()
        {
            if (_busy) return;
            _busy = true;
            try { Run(); }
            catch (Exception ex) { Log.Error("PreflightCheck", ex); }
            finally { _busy = false; }
        }

        private static void Run()
        {
            Presentation pres = App.ActivePresentation;
            float sW = pres.PageSetup.SlideWidth;
            float sH = pres.PageSetup.SlideHeight;

            string houseFonts = "";
            Master lastMaster = null;

            // This is deck-wide: word tokens come first, then phrase tokens offset by
            // WordTokens.Length, matching FindTokens.
            bool[] wordHit = new bool[WordTokens.Length + PhraseTokens.Length];
            string[] slideList = new string[Checks + 1];
            string[] nameList = new string[Checks + 1];
            int[] firstSlide = new int[Checks + 1];
            Shape[] firstShape = new Shape[Checks + 1];
            for (int k = 1; k <= Checks; k++) { slideList[k] = ""; nameList[k] = ""; }

            int issueSlides = 0;
            int commentCount = 0;
            int slideNo = 0;

            foreach (Slide sld in pres.Slides)
            {
                slideNo++;
                // These arrays are per slide, so each family lists a slide at most once, whatever
                // the number of hits on it.
                bool[] hit = new bool[Checks + 1];
                Shape[] shp = new Shape[Checks + 1];

                // Off-theme fonts are judged against the design theme of THIS
                // slide's master (falling back to the deck's slide master);
                // consecutive slides on the same master reuse the cached fonts.
                Master mst = null;
                try { mst = sld.Master; } catch { }
                if (mst == null)
                {
                    try { mst = pres.SlideMaster; } catch { }
                }
                // When the references don't match, the fonts are rebuilt; this only costs time.
                if (mst != null && (object)mst != (object)lastMaster)
                {
                    houseFonts = HouseFonts(mst);
                    lastMaster = mst;
                }

                int shapeCount = 0;
                // If the count can't be read, the slide's shape checks are skipped, but its
                // slide-level checks still run.
                try { shapeCount = sld.Shapes.Count; } catch { }

                for (int i = 1; i <= shapeCount; i++)
                {
                    Shape s;
                    try { s = sld.Shapes[i]; } catch { continue; }

                    // Draft stamps are recognised by their alternative text.
                    string alt = "";
                    try { alt = s.AlternativeText; } catch { }
                    // Only an exact match of the whole alternative text marks a stamp.
                    if (alt == DeckTools.DraftStampTag)
                    {
                        Flag(hit, shp, ChkStamps, s);
                        AddName(ref nameList[ChkStamps], StampLabel(s));
                        continue; // stamp text is ours; never scan it for tokens
                    }

                    var leaves = new List<TextRange>();
                    AddTextRanges(s, leaves);
                    foreach (var tr in leaves)
                    {
                        string txt = "";
                        try { txt = tr.Text; } catch { }

                        // The same text range feeds both the token check and the font check; Flag
                        // keeps only the first shape per family.
                        if (FindTokens(txt, wordHit)) Flag(hit, shp, ChkTokens, s);
                        if (OffHouseFonts(tr, houseFonts, ref nameList[ChkFonts]))
                            Flag(hit, shp, ChkFonts, s);
                    }

                    if (IsEmptyPlaceholder(s)) Flag(hit, shp, ChkEmpty, s);
                    if (IsOffSlide(s, sW, sH)) Flag(hit, shp, ChkOffSlide, s);
                }

                try { if (sld.SlideShowTransition.Hidden == MsoTriState.msoTrue) hit[ChkHidden] = true; }
                catch { }
                if (HasNotes(sld)) hit[ChkNotes] = true;

                int c = 0;
                try { c = sld.Comments.Count; } catch { }
                // Comments are totalled across the deck for the report, while the slide list
                // records only which slides have any.
                commentCount += c;
                if (c > 0) hit[ChkComments] = true;

                for (int k = 1; k <= Checks; k++)
                {
                    if (!hit[k]) continue;
                    // This counts slide-and-family pairs rather than distinct slides: one slide
                    // with both notes and comments adds 2.
                    issueSlides++;
                    if (slideList[k].Length > 0) slideList[k] += ",";
                    slideList[k] += slideNo.ToString();
                    // A value of 0 means not yet set, which is safe because slide numbers start at
                    // 1.
                    if (firstSlide[k] == 0) { firstSlide[k] = slideNo; firstShape[k] = shp[k]; }
                }
            }

            // Names are listed in token-array order, not in the order they were found.
            for (int k = 0; k < WordTokens.Length; k++)
                if (wordHit[k]) AddName(ref nameList[ChkTokens], WordTokens[k]);
            for (int k = 0; k < PhraseTokens.Length; k++)
                if (wordHit[WordTokens.Length + k])
                    AddName(ref nameList[ChkTokens], PhraseTokens[k]);

            string report;
            if (issueSlides == 0)
            {
                report = "No issues found -- ready to send.";
            }
            else
            {
                StringBuilder rb = new StringBuilder();
                rb.Append(issueSlides).Append(issueSlides == 1 ? " issue" : " issues").Append(" found\r\n");
                rb.Append(Line("Placeholder text", NameList(nameList[ChkTokens]), slideList[ChkTokens]));
                rb.Append(Line("Empty placeholders", "", slideList[ChkEmpty]));
                rb.Append(Line("Off-slide objects", "", slideList[ChkOffSlide]));
                rb.Append(Line("Hidden", "", slideList[ChkHidden]));
                rb.Append(Line("Speaker notes", "", slideList[ChkNotes]));
                rb.Append(Line("Comments", commentCount.ToString() + " total", slideList[ChkComments]));
                rb.Append(Line("Stamps", NameList(nameList[ChkStamps]), slideList[ChkStamps]));
                rb.Append(Line("Off-theme fonts", NameList(nameList[ChkFonts]), slideList[ChkFonts]));

                report = rb.ToString();
                // A long report is cut to 897 characters plus "...", 900 in total.
                if (report.Length > MaxMsg)
                    report = report.Substring(0, MaxMsg - 3) + "...";
            }

            // The box is modal, so the navigation below happens only after it is dismissed.
            MessageBox.Show(Ui.PowerPointWindow, report, "ObdeTor Pre-flight",
                MessageBoxButtons.OK,
                issueSlides == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            // Navigate-after-dismiss: go to the first flagged slide and select
            // its first flagged shape so the eye lands exactly on the problem.
            for (int k = 1; k <= Checks; k++)
            {
                if (firstSlide[k] == 0) continue;
                try
                {
                    App.ActiveWindow.View.GotoSlide(firstSlide[k]);
                    if (firstShape[k] != null)
                    {
                        if (App.ActiveWindow.ViewType == PpViewType.ppViewNormal)
                            App.ActiveWindow.Panes[2].Activate();   // shape selection needs the slide pane
                        firstShape[k].Select(MsoTriState.msoTrue);
                    }
                }
                catch { }
                // Only one family is tried, even if going to its slide failed.
                break;
            }
        }

        private static void Flag(bool[] hitNow, Shape[] hitShp, int k, Shape shp)
        {
            hitNow[k] = true;
            if (hitShp[k] == null) hitShp[k] = shp;
        }

        // -------- text collection --------
        // Text of a shape, of a group's members (recursively) or of a table's cells.
        private static void AddTextRanges(Shape s, List<TextRange> col)
        {
            try
            {
                // Groups are walked recursively, so text nested in groups inside groups is still
                // scanned.
                if (s.Type == MsoShapeType.msoGroup)
                {
                    int n = s.GroupItems.Count;
                    for (int i = 1; i <= n; i++)
                        AddTextRanges(s.GroupItems[i], col);
                }
                else if (s.HasTable == MsoTriState.msoTrue)
                {
                    int rows = s.Table.Rows.Count;
                    int cols = s.Table.Columns.Count;
                    for (int r = 1; r <= rows; r++)
                        for (int c = 1; c <= cols; c++)
                            AddFrameText(s.Table.Cell(r, c).Shape, col);
                }
                else
                {
                    AddFrameText(s, col);
                }
            }
            catch { }
        }

        private static void AddFrameText(Shape s, List<TextRange> col)
        {
            try
            {
                // Empty frames add nothing, so their fonts are never checked.
                if (s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue)
                    col.Add(s.TextFrame.TextRange);
            }
            catch { }
        }

        // -------- token scan --------
        internal static bool FindTokens(string txt, bool[] hits)
        {
            bool any = false;
            for (int k = 0; k < WordTokens.Length; k++)
            {
                if (HasWord(txt, WordTokens[k]))
                {
                    hits[k] = true;
                    any = true;
                }
            }
            for (int k = 0; k < PhraseTokens.Length; k++)
            {
                if (txt.IndexOf(PhraseTokens[k], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hits[WordTokens.Length + k] = true;
                    any = true;
                }
            }
            return any;
        }

        // Whole-word, case-sensitive match bounded by non-letter/digit characters.
        // A token made of one repeated letter also absorbs further repeats of that
        // letter ("XXX" matches XX) and may be followed by a lowercase letter.
        internal static bool HasWord(string txt, string tok)
        {
            // tok must be non-empty.
            char c0 = tok[0];
            // True only for a token made of one repeated cased letter: "XX" qualifies, while "TBD"
            // and "???" do not.
            bool caseless = tok == new string(c0, tok.Length)
                         && char.ToLowerInvariant(c0) != char.ToUpperInvariant(c0);
            int p = txt.IndexOf(tok, StringComparison.Ordinal);
            while (p >= 0)
            {
                int e = p + tok.Length - 1;
                if (caseless)
                {
                    while (e + 1 < txt.Length && txt[e + 1] == c0) e++;
                }

                char pre = p > 0 ? txt[p - 1] : '\0';
                char post = (e + 1 < txt.Length) ? txt[e + 1] : '\0';
                // For "XX", the text "XXs" matches because the next character is lowercase; "XXL"
                // and "XX5" do not match.
                if (!IsWordChar(pre) && (!IsWordChar(post) || (caseless && post != char.ToUpperInvariant(post))))
                    return true;

                // Searching again from p + 1 lets overlapping occurrences be tried.
                p = txt.IndexOf(tok, p + 1, StringComparison.Ordinal);
            }
            return false;
        }

        private static bool IsWordChar(char ch)
        {
            // '\0' stands for the start or end of the text and counts as a boundary.
            if (ch == '\0') return false;
            if (ch >= '0' && ch <= '9') return true;
            // Letters are characters that have case, so caseless scripts and '_' act as word
            // boundaries.
            return char.ToLowerInvariant(ch) != char.ToUpperInvariant(ch);
        }

        // The house fonts of one master: the theme's latin major/minor fonts
        // plus the title and body text styles' level-1 fonts, as a delimited
        // lowercase list. Run matching against this is EXACT.
        private static string HouseFonts(Master mst)
        {
            // A failed read leaves a null entry, which is skipped below.
            string[] names = new string[4];
            try { names[0] = mst.Theme.ThemeFontScheme.MajorFont.Item(MsoFontLanguageIndex.msoThemeLatin).Name; }
            catch { }
            try { names[1] = mst.Theme.ThemeFontScheme.MinorFont.Item(MsoFontLanguageIndex.msoThemeLatin).Name; }
            catch { }
            try { names[2] = mst.TextStyles[PpTextStyleType.ppTitleStyle].Levels[1].Font.Name; }
            catch { }
            try { names[3] = mst.TextStyles[PpTextStyleType.ppBodyStyle].Levels[1].Font.Name; }
            catch { }

            // The list starts and ends with '|', so a "|name|" lookup matches only whole names. If
            // every read fails, the list is just "|" and every non-symbol font is flagged.
            StringBuilder sb = new StringBuilder("|");
            foreach (string nm in names)
                if (!string.IsNullOrEmpty(nm))
                    sb.Append(nm.ToLowerInvariant()).Append('|');
            return sb.ToString();
        }

        // Off-theme run font check. Any run whose EXACT font is neither a house
        // font nor a symbol font is flagged (case-insensitive), and its name is
        // collected. Theme reference fonts (+mj-lt / +mn-lt / etc.) are skipped.
        private static bool OffHouseFonts(TextRange tr, string houseFonts, ref string found)
        {
            bool anyBad = false;
            int runCount = 0;
            try { runCount = tr.Runs(-1, -1).Count; } catch { }
            for (int ri = 1; ri <= runCount; ri++)
            {
                string nm = "";
                try { nm = tr.Runs(ri, 1).Font.Name; } catch { }
                if (string.IsNullOrEmpty(nm)) continue;
                if (nm[0] == '+') continue; // theme REFERENCE font, not an arbitrary name
                string key = "|" + nm.ToLowerInvariant() + "|";
                if (houseFonts.Contains(key)) continue;
                if (SymbolFonts.Contains(key)) continue;

                anyBad = true;
                AddName(ref found, nm);
            }
            return anyBad;
        }

        // -------- shape checks --------
        // Title / body / object placeholders that are unfilled. Non-text
        // placeholders (pictures, charts, media) are not counted.
        private static bool IsEmptyPlaceholder(Shape s)
        {
            try
            {
                if (s.Type != MsoShapeType.msoPlaceholder) return false;
                switch (s.PlaceholderFormat.Type)
                {
                    case PpPlaceholderType.ppPlaceholderTitle:
                    case PpPlaceholderType.ppPlaceholderBody:
                    case PpPlaceholderType.ppPlaceholderCenterTitle:
                    case PpPlaceholderType.ppPlaceholderSubtitle:
                    case PpPlaceholderType.ppPlaceholderVerticalTitle:
                    case PpPlaceholderType.ppPlaceholderVerticalBody:
                    case PpPlaceholderType.ppPlaceholderObject:
                    case PpPlaceholderType.ppPlaceholderVerticalObject:
                        {
                            if (s.HasTextFrame != MsoTriState.msoTrue) return false;
                            // The "x" default makes a failed text read count as filled, not empty.
                            string txt = "x";
                            try { txt = s.TextFrame.TextRange.Text; }
                            catch { }
                            return IsBlank(txt);
                        }
                }
            }
            catch { }
            return false;
        }

        // Object clearly off the slide canvas: rotated bounding box
        // (cx,cy +/- half-extents) fully past an edge.
        private static bool IsOffSlide(Shape s, float sW, float sH)
        {
            float left, top, w, h, rot;
            try { left = s.Left; top = s.Top; w = s.Width; h = s.Height; rot = s.Rotation; }
            catch { return false; }

            double rad = rot * Math.PI / 180.0;
            // With w 100, h 20 and a rotation of 90, hw is 10 and hh is 50; with no rotation they
            // are 50 and 10.
            double hw = (Math.Abs(w * Math.Cos(rad)) + Math.Abs(h * Math.Sin(rad))) / 2.0;
            double hh = (Math.Abs(w * Math.Sin(rad)) + Math.Abs(h * Math.Cos(rad))) / 2.0;
            double cx = left + w / 2.0;
            double cy = top + h / 2.0;
            // Without this minimum, a zero-width line lying exactly on the left edge (cx 0) would
            // be flagged off-slide.
            if (hw < 0.01) hw = 0.01;   // degenerate line: LT = RB
            if (hh < 0.01) hh = 0.01;
            // A shape that only touches an edge from outside counts as off; a shape only partly
            // off does not.
            return cx + hw <= 0 || cx - hw >= sW || cy + hh <= 0 || cy - hh >= sH;
        }

        // True if the slide's notes page body carries real speaker notes; only
        // non-blank text counts.
        private static bool HasNotes(Slide sld)
        {
            try
            {
                if (sld.HasNotesPage != MsoTriState.msoTrue) return false;
                Shapes ns = sld.NotesPage.Shapes;
                int n = ns.Count;
                for (int i = 1; i <= n; i++)
                {
                    try
                    {
                        // Only the notes body placeholder counts; the slide image and header or
                        // footer placeholders are ignored.
                        if (ns[i].Type != MsoShapeType.msoPlaceholder) continue;
                        if (ns[i].PlaceholderFormat.Type != PpPlaceholderType.ppPlaceholderBody) continue;
                        if (!IsBlank(ns[i].TextFrame.TextRange.Text)) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        // Blank: only spaces, tabs, newlines, other control characters and NBSP.
        internal static bool IsBlank(string txt)
        {
            for (int i = 0; i < txt.Length; i++)
            {
                char c = txt[i];
                // Every character at or below ' ' counts as blank, as does char 160; an empty
                // string is blank.
                if (c > ' ' && c != (char)160) return false;
            }
            return true;
        }

        private static string StampLabel(Shape s)
        {
            string t = "";
            try { t = s.TextFrame.TextRange.Text; }
            catch { }
            // Char 11 is PowerPoint's line break within a paragraph, so it is flattened like CR
            // and LF.
            return t.Replace('\r', ' ').Replace('\n', ' ').Replace((char)11, ' ')
                    .Trim().ToUpperInvariant();
        }

        // -------- bounded name lists --------
        private static void AddName(ref string nameList, string nm)
        {
            // '|' is the list delimiter, so it cannot appear inside a name.
            nm = nm.Replace('|', '/').Trim();
            if (nm.Length == 0) return;
            // Long names become 29 characters plus "...", 32 in total.
            if (nm.Length > MaxNameChars) nm = nm.Substring(0, MaxNameChars - 3) + "...";
            if (nameList.Length == 0) nameList = "|";
            // Duplicates are compared ignoring case, after truncation; the first spelling seen is
            // kept.
            if (nameList.IndexOf("|" + nm + "|", StringComparison.OrdinalIgnoreCase) < 0)
                nameList += nm + "|";
        }

        private static string NameList(string nameList)
        {
            // Both "" and "|" hold no names.
            if (nameList.Length < 3) return "";
            return JoinCapped(nameList.Substring(1, nameList.Length - 2).Split('|'), MaxNames);
        }

        private static string Line(string label, string detail, string csv)
        {
            // A family with no flagged slides adds no line.
            if (csv.Length == 0) return "";
            string[] parts = csv.Split(',');
            string l = "\r\n" + label;
            if (detail.Length > 0) l += " (" + detail + ")";
            l += (parts.Length == 1 ? ": slide " : ": slides ") + JoinCapped(parts, MaxSlides);
            return l;
        }

        // Hard ceiling for the report text.
        private const int MaxMsg = 900;

        private static string JoinCapped(string[] parts, int cap)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i == cap)
                {
                    // With 11 slides and a cap of 8, the output is "1, 2, ..., 8 +3 more".
                    sb.Append(" +").Append(parts.Length - cap).Append(" more");
                    break;
                }
                if (i > 0) sb.Append(", ");
                sb.Append(parts[i]);
            }
            return sb.ToString();
        }
    }
}
