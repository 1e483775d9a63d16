using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using ObdeTor.Addin.Commands;

namespace ObdeTor.Addin.Commands
{
    // Re-link a deck's theme fonts, through the THEME reference.
    internal static class ThemeFonts
    {
        // Scan state: the fonts in force and what was found.
        private sealed class Scan
        {
            public int RunCount;              // runs changed, or that would be
            public string MajorFace = "";     // the title's resolved font
            public string MinorFace = "";     // the body's resolved font
            public string DeckMajor = "";     // deck theme: the + token's heading
            public string DeckMinor = "";     // deck theme: the + token's body
            public bool Mixed;                // some layouts hold other themes' fonts
            public bool Rewrite;              // second pass: carry the changes out
            public readonly List<string> Faces = new List<string>();  // distinct fonts changed
            public readonly List<int> FaceRuns = new List<int>();     // runs per font, parallel
        }

        // Most fonts named in the prompt.
        private const int ListMax = 8;

        // Symbol fonts: runs in these are never replaced.
        private const string GlyphFaces =
            "|symbol|webdings|marlett|mt extra|segoe ui symbol|segoe ui emoji|segoe mdl2 assets|segoe fluent icons|";

        // Reentrancy guard.
        private static bool _busy = false;

        private static PowerPoint.Application App { get { return Selection.App; } }

        // ---- command entry ------------------------------------------

        public static void FixThemeFonts()
        {
            // A second call while one is running returns at once; finally clears the flag on every
            // exit.
            if (_busy) return;
            _busy = true;
            try
            {
                var st = new Scan();

                // Deck theme: the first slide's master.
                PowerPoint.Presentation pres = App.ActivePresentation;
                PowerPoint.Master mstDeck = pres.SlideMaster;
                // The deck theme comes from slide 1's master, or the presentation's slide master
                // when there are no slides or slide 1 cannot be read.
                if (pres.Slides.Count > 0) { try { mstDeck = pres.Slides[1].Master; } catch { } }
                // Without both Latin theme fonts, nothing is counted or changed.
                if (!ReadFaces(mstDeck, out st.DeckMajor, out st.DeckMinor)) return;

                // dry pass: count what the rewrite WOULD change
                ScanDeck(st);
                // Nothing to change: an info message only and no undo entry.
                if (st.RunCount == 0)
                {
                    Ui.Info("All text already uses the theme fonts (Heading: "
                            + st.DeckMajor + ", Body: " + st.DeckMinor + ").", "ObdeTor");
                    return;
                }

                string msg = "Replace " + st.RunCount.ToString()
                    + (st.RunCount == 1 ? " run" : " runs") + " in "
                    + st.Faces.Count.ToString()
                    + (st.Faces.Count == 1 ? " font" : " fonts")
                    + " (" + ListText(st) + ") with the theme fonts?\r\n\r\n"
                    + (st.Mixed
                        ? "Titles -> each slide master's heading font, everything else -> its body font."
                        : "Titles -> " + st.DeckMajor + ", everything else -> " + st.DeckMinor + ".");
                if (!Ui.YesNo(msg, "ObdeTor", true, MessageBoxIcon.Question)) return;

                // The undo entry opens only after confirmation, so one undo reverts the whole
                // rewrite.
                App.StartNewUndoEntry();
                // The same Scan is reused; Tally runs only when Rewrite is false, so the counts
                // shown in the prompt are not added to.
                st.Rewrite = true;
                ScanDeck(st);
                return;
            }
            catch (Exception ex)
            {
                Log.Error("FixThemeFonts", ex);
                return;
            }
            finally
            {
                _busy = false;
            }
        }

        // Each slide is scanned against its own master's theme fonts.
        private static void ScanDeck(Scan st)
        {
            foreach (PowerPoint.Slide sld in App.ActivePresentation.Slides)
            {
                PowerPoint.Master mstSlide = null;
                try { mstSlide = sld.Master; } catch { }
                if (mstSlide == null) continue;

                // MajorFace and MinorFace are overwritten for every slide; a slide whose master
                // fonts cannot be read is skipped in both passes.
                if (!ReadFaces(mstSlide, out st.MajorFace, out st.MinorFace)) continue;

                // Mixed only changes the prompt wording; each slide is still relinked to its own
                // master's fonts.
                if (!string.Equals(st.MajorFace, st.DeckMajor, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(st.MinorFace, st.DeckMinor, StringComparison.OrdinalIgnoreCase))
                    st.Mixed = true;

                ScanSlide(sld, st);
            }
        }

        private static void ScanSlide(PowerPoint.Slide sld, Scan st)
        {
            int slCount = 0;
            try { slCount = sld.Shapes.Count; } catch { }
            if (slCount == 0) return;

            // Text shapes, groups included, through TextFrame2.
            List<PowerPoint.Shape> leaves = null;
            // Tables are handled by the loop below.
            try { leaves = Selection.TextLeaves(sld.Shapes.Range()); } catch { }

            if (leaves != null)
            {
                foreach (PowerPoint.Shape shpLeaf in leaves)
                {
                    bool lbTitle = IsTitle(shpLeaf);

                    Office.TextRange2 trBody = null;
                    try { trBody = shpLeaf.TextFrame2.TextRange; } catch { }
                    if (trBody != null) ScanText(trBody, lbTitle, st);
                }
            }

            // table cells count as body text
            for (int i = 1; i <= slCount; i++)
            {
                try
                {
                    PowerPoint.Shape shpTab = sld.Shapes[i];
                    if (shpTab.HasTable != Office.MsoTriState.msoTrue) continue;
                    int iRows = shpTab.Table.Rows.Count;
                    int iCols = shpTab.Table.Columns.Count;
                    for (int r = 1; r <= iRows; r++)
                        for (int c = 1; c <= iCols; c++)
                        {
                            Office.TextRange2 trCell = null;
                            // A cell that cannot be read is skipped without ending the table.
                            try { trCell = shpTab.Table.Cell(r, c).Shape.TextFrame2.TextRange; } catch { }
                            if (trCell != null) ScanText(trCell, false, st);
                        }
                }
                catch { }
            }
        }

        // Counts, or on the rewrite pass re-links, one text's offending runs, last first.
        private static void ScanText(Office.TextRange2 tr, bool asTitle, Scan st)
        {
            int runCount = 0;
            // Runs[-1, -1] asks for all runs; only their count is used.
            try { runCount = tr.Runs[-1, -1].Count; } catch { }
            // Walking backwards means a font change that merges or splits runs only renumbers runs
            // already visited.
            for (int ri = runCount; ri >= 1; ri--)
            {
                Office.TextRange2 rn = null; int rnLen = 0; string nm = "";
                try { rn = tr.Runs[ri, 1]; rnLen = rn.Length; nm = rn.Font.Name; } catch { }
                if (rn == null || rnLen <= 0) continue;

                if (!IsOffending(nm, st.MajorFace, st.MinorFace)) continue;
                if (!st.Rewrite) { Tally(nm, st); continue; }
                // Title placeholders get the heading reference; everything else, table cells
                // included, the body one.
                if (asTitle) Relink(rn, "+mj-lt", st.MajorFace);
                else Relink(rn, "+mn-lt", st.MinorFace);
            }
        }

        // Each master's OWN font scheme: its Latin heading and body fonts.
        private static bool ReadFaces(PowerPoint.Master mst, out string major, out string minor)
        {
            major = ""; minor = "";
            try
            {
                Office.ThemeFontScheme fsc = mst.Theme.ThemeFontScheme;
                major = fsc.MajorFont.Item(Office.MsoFontLanguageIndex.msoThemeLatin).Name;
                minor = fsc.MinorFont.Item(Office.MsoFontLanguageIndex.msoThemeLatin).Name;
            }
            catch { }
            return major.Length > 0 && minor.Length > 0;
        }

        // Any TITLE placeholder type.
        private static bool IsTitle(PowerPoint.Shape shp)
        {
            try
            {
                // Only placeholders count as titles; a text box styled like a title gets the body
                // font.
                if (shp.Type != Office.MsoShapeType.msoPlaceholder) return false;
                PowerPoint.PpPlaceholderType phType = shp.PlaceholderFormat.Type;
                return phType == PowerPoint.PpPlaceholderType.ppPlaceholderTitle
                    || phType == PowerPoint.PpPlaceholderType.ppPlaceholderCenterTitle
                    || phType == PowerPoint.PpPlaceholderType.ppPlaceholderVerticalTitle;
            }
            catch { return false; }
        }

        // The one test every caller shares, so the dry pass can never
        // count what the rewrite then stops counting.
        internal static bool IsOffending(string nm, string major, string minor)
        {
            // A run whose name is empty or could not be read is never counted or changed.
            if (string.IsNullOrEmpty(nm)) return false;

            // ALREADY a theme-font reference
            if (nm[0] == '+') return false;

            // an explicit run of the theme font itself
            if (string.Equals(nm, major, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(nm, minor, StringComparison.OrdinalIgnoreCase)) return false;

            // Symbol fonts.
            string nmLow = nm.ToLowerInvariant();

            // The pipes force a whole-entry match: "symbol" is excluded, "segoe ui" is not.
            if (GlyphFaces.Contains("|" + nmLow + "|")) return false;
            // Covers every Wingdings variant, e.g. "Wingdings 3".
            if (nmLow.StartsWith("wingdings") || nmLow.Contains("dingbat")) return false;

            return true;
        }

        // Sets the theme reference; if it does not take, the literal font.
        private static void Relink(Office.TextRange2 rn, string themeRef, string literalFace)
        {
            bool linked = false;
            try
            {
                rn.Font.Name = themeRef;
                // Read back: the run counts as linked if it reports either the reference or the
                // resolved theme face.
                string applied = rn.Font.Name;
                linked = string.Equals(applied, themeRef, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(applied, literalFace, StringComparison.OrdinalIgnoreCase);
            }
            catch { linked = false; }

            // Falls back to the literal theme face, so the run still changes font.
            if (!linked) { try { rn.Font.Name = literalFace; } catch { } }
        }

        // Count by font, so a mixed deck says WHAT it will replace.
        private static void Tally(string nm, Scan st)
        {
            // Names are grouped case-insensitively; the first spelling seen is the one listed.
            st.RunCount++;
            for (int i = 0; i < st.Faces.Count; i++)
            {
                if (string.Equals(st.Faces[i], nm, StringComparison.OrdinalIgnoreCase))
                { st.FaceRuns[i]++; return; }
            }
            st.Faces.Add(nm);
            st.FaceRuns.Add(1);
        }

        // "Segoe UI x14, Webdings x4" -- the fonts carrying the most
        // runs first, the tail capped and counted. Ties break by name,
        // so the order is stable across runs of the command.
        private static string ListText(Scan st)
        {
            int n = st.Faces.Count;
            var order = new List<int>();
            for (int i = 0; i < n; i++) order.Add(i);
            order.Sort(delegate (int a, int b)
            {
                // b before a gives the most runs first.
                int cmp = st.FaceRuns[b].CompareTo(st.FaceRuns[a]);
                if (cmp == 0)
                    return string.Compare(st.Faces[a], st.Faces[b], StringComparison.OrdinalIgnoreCase);
                return cmp;
            });

            int shown = Math.Min(n, ListMax);
            var parts = new List<string>();
            for (int i = 0; i < shown; i++)
                parts.Add(st.Faces[order[i]] + " x" + st.FaceRuns[order[i]]);

            string list = string.Join(", ", parts.ToArray());
            // With 10 fonts and ListMax 8, eight are listed and ", +2 more" is appended.
            if (n > shown) list += ", +" + (n - shown) + " more";
            return list;
        }
    }
}
