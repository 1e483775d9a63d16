using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using ObdeTor.Addin.Commands;
using ObdeTor.Addin.Settings;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Presentation-level commands:
    ///   GreenPrint / GreenPrint2PP / GreenPrint4PP — print slides, 2-up or
    ///       4-up handouts in black and white, restoring the print options.
    ///   InsertFootnote   — Source: footnote (select an existing one instead).
    ///   ToggleDraftStamp — cycle the draft stamp across slides.
    ///   RemoveAllComments/RemoveAllNotes/ScrubDeck/DeepScrub — cleanup.
    /// </summary>
    internal static class DeckTools
    {
        // ── Draft stamp cycle ───────────────────────────────────────────────
        /// <summary>AlternativeText tag marking a stamp textbox.</summary>
        public const string DraftStampTag = "obdetor:draft-stamp";
        private const string StampText1 = "DRAFT";
        private const string StampText2 = "CONFIDENTIAL";
        private const string StampText3 = "WORK IN PROGRESS";
        // Estimated per-character advance as a fraction of the em.
        private const float StampGlyphEm = 0.62f;
        // Fraction of the stamp's width the text may occupy.
        private const float StampFill = 0.85f;
        private const float StampMaxPt = 120f;
        private const float StampMinPt = 12f;

        private const string StampLabelsValue = "StampLabels";
        private const int StampMaxLabels = 5;
        private const int StampMaxLabelLen = 40;

        private static List<string> _stampLabels;    // null = not loaded/parsed yet
        private static bool _stampLabelsBusy;        // one label editor at a time
        private static bool _deepScrubBusy;          // guards against a re-entrant scrub

        /// <summary>The Deep Scrub confirmation lists up to this many hidden
        /// slides, then ends in "..." — past that the rest are only counted.</summary>
        private const int DeepScrubListMax = 10;


        private static Application App
        {
            // Shared app + Esc-safe shape selection live in Selection.cs.
            get { return Selection.App; }
        }

        // ── Print branches ──────────────────────────────────────────────────
        /// <summary>Print the deck in black and white.</summary>
        public static void GreenPrint()
        {
            GreenPrintAs(PpPrintOutputType.ppPrintOutputSlides);
        }
        /// <summary>Same, as 2-up Handouts.</summary>
        public static void GreenPrint2PP()
        {
            GreenPrintAs(PpPrintOutputType.ppPrintOutputTwoSlideHandouts);
        }
        /// <summary>Same, as 4-up Handouts.</summary>
        public static void GreenPrint4PP()
        {
            GreenPrintAs(PpPrintOutputType.ppPrintOutputFourSlideHandouts);
        }

        private static void GreenPrintAs(PpPrintOutputType outType)
        {
            PrintOptions po;
            PpPrintOutputType prevType;
            PpPrintColorType prevColor;
            try
            {
                po = App.ActivePresentation.PrintOptions;
                prevType = po.OutputType;
                prevColor = po.PrintColorType;
            }
            catch { return; }
            try
            {
                po.OutputType = outType;
                po.PrintColorType = PpPrintColorType.ppPrintBlackAndWhite;
                App.ActivePresentation.PrintOut();
            }
            catch (Exception ex) { Log.Error("GreenPrint", ex); }
            finally
            {
                // Restored in finally so the user's own output type and colour setting come back
                // even when PrintOut throws. The inner catch is there because the presentation may
                // no longer be reachable by then.
                try { po.OutputType = prevType; po.PrintColorType = prevColor; } catch { }
            }
        }

        // ── Footnote ────────────────────────────────────────────────────────
        /// <summary>Insert a "Source: " footnote at the bottom of the slide;
        /// selects an existing one instead of duplicating it.</summary>
        public static void InsertFootnote()
        {
            // The undo entry starts before the slide check, so adding the textbox and setting its
            // text undo as one step.
            App.StartNewUndoEntry();
            Slide sld = Selection.CurrentSlide();
            if (sld == null) return;
            float pgW = App.ActivePresentation.PageSetup.SlideWidth;
            float pgH = App.ActivePresentation.PageSetup.SlideHeight;
            int n = sld.Shapes.Count;
            for (int i = 1; i <= n; i++)
            {
                try
                {
                    Shape s = sld.Shapes[i];
                    // An existing footnote is recognised by its text alone. The first shape whose
                    // text starts with "Source:" is selected and nothing is added.
                    if (s.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                        s.TextFrame.TextRange.Text.StartsWith("Source:"))
                    {
                        s.Select(Microsoft.Office.Core.MsoTriState.msoTrue);
                        return;
                    }
                }
                catch { }
            }
            Shape fn = sld.Shapes.AddTextbox(Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                36, pgH - 36, pgW - 72, 20);
            TextRange tr = fn.TextFrame.TextRange;
            tr.Text = "Source: ";
            tr.Font.Size = 8;
            tr.Font.Color.RGB = TextCommands.Rgb(128, 128, 128);
            tr.Font.Italic = Microsoft.Office.Core.MsoTriState.msoTrue;
            fn.TextFrame.WordWrap = Microsoft.Office.Core.MsoTriState.msoTrue;
            fn.Select(Microsoft.Office.Core.MsoTriState.msoTrue);
        }

        // ── Draft stamp cycle ───────────────────────────────────────────────
        /// <summary>
        /// Cycle the draft stamp across all slides, one press at a time through
        /// the session's label list (StampLabels, default DRAFT → CONFIDENTIAL →
        /// WORK IN PROGRESS → none). Each press advances every stamp — only the
        /// textbox(es) tagged <see cref="DraftStampTag"/>, user shapes untouched
        /// — to the next label, inserting on slides that lack one and finally
        /// deleting every stamp. A stamp carrying an unrecognised label also
        /// leads to removal. Every textbox gets the same label, and its font is
        /// re-fit to the stamp's current width.
        /// </summary>
        public static void ToggleDraftStamp()
        {
            App.StartNewUndoEntry();
            Presentation pres = App.ActivePresentation;
            bool exists = false;
            // Stays empty when the stamp has no text frame. An empty value matches no label, so
            // the press removes every stamp.
            string current = "";
            foreach (Slide sld in pres.Slides)
            {
                int n = 0; try { n = sld.Shapes.Count; } catch { }
                // The scan stops at the first tagged shape found. That one stamp's text alone
                // decides the next label, even if other slides carry different text.
                for (int i = 1; i <= n && !exists; i++)
                {
                    try
                    {
                        Shape s = sld.Shapes[i];
                        if (s.AlternativeText == DraftStampTag)
                        {
                            exists = true;
                            if (s.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                                current = StripBreaks(s.TextFrame.TextRange.Text).Trim().ToUpperInvariant();
                        }
                    }
                    catch { }
                }
                if (exists) break;
            }
            List<string> labels = StampLabels();
            string next = "";
            // labels is never empty: ParseStampLabels falls back to the built-in three.
            if (!exists) next = labels[0];
            else
            {
                // When current matches no label (an unrecognised or hand-edited stamp), next stays
                // empty and the removal branch runs.
                for (int i = 0; i < labels.Count; i++)
                {
                    if (labels[i].ToUpperInvariant() == current)
                    {
                        if (i >= labels.Count - 1) break;     // last label: removal branch
                        next = labels[i + 1];
                        break;
                    }
                }
            }
            if (next.Length == 0)
            {
                foreach (Slide sld in pres.Slides)
                {
                    int n = 0; try { n = sld.Shapes.Count; } catch { }
                    // Walks from the top index down so a deletion doesn't shift the shapes still
                    // to visit.
                    for (int i = n; i >= 1; i--)
                    {
                        try { if (sld.Shapes[i].AlternativeText == DraftStampTag) sld.Shapes[i].Delete(); }
                        catch { }
                    }
                }
                return;
            }
            foreach (Slide sld in pres.Slides)
            {
                bool had = false;
                int n = 0; try { n = sld.Shapes.Count; } catch { }
                for (int i = 1; i <= n; i++)
                {
                    try
                    {
                        Shape s = sld.Shapes[i];
                        if (s.AlternativeText == DraftStampTag) { SetStampText(s, next); had = true; }
                    }
                    catch { }
                }
                // Slides with no tagged shape get a fresh stamp, so after any press that isn't
                // removal every slide carries one.
                if (!had) AddStampToSlide(sld, next);
            }
        }

        /// <summary>Text with CR/LF *and* vertical tabs (PowerPoint's in-shape
        /// line break) removed for compares.</summary>
        private static string StripBreaks(string s)
        {
            // Vertical tab (U+000B) is PowerPoint's in-paragraph line break. Leaving it in would
            // stop a multi-line stamp from matching its label.
            return s.Replace("\r", "").Replace("\n", "").Replace("\u000B", "");
        }

        /// <summary>The ordered stamp labels ("Edit > Stamp Labels...", stored
        /// StampLabels, parsed once per session).</summary>
        private static List<string> StampLabels()
        {
            // Read and parsed only on first use. SetStampLabels replaces this cache directly, so a
            // later edit takes effect without a restart.
            if (_stampLabels == null)
                _stampLabels = ParseStampLabels(DeckKeys.Read(StampLabelsValue));
            return _stampLabels;
        }

        /// <summary>Turns the raw StampLabels value into the cycle list: split
        /// on '|', strip line breaks and whitespace, clamp each label to 40
        /// chars and the list to 5; empty entries drop out; an empty result
        /// falls back to the three built-in labels.</summary>
        internal static List<string> ParseStampLabels(string raw)
        {
            List<string> source = new List<string>();
            foreach (string piece in (raw ?? "").Split('|'))
            {
                string t = piece.Replace("\r", "").Replace("\n", "").Trim();
                // Over-long labels are cut rather than dropped, so a 50-char label keeps its first
                // 40.
                if (t.Length > StampMaxLabelLen) t = t.Substring(0, StampMaxLabelLen);
                // Empty pieces are skipped and anything past the fifth label is dropped. For
                // example, "A||B" gives [A, B].
                if (t.Length > 0 && source.Count < StampMaxLabels) source.Add(t);
            }
            if (source.Count == 0) { source.Add(StampText1); source.Add(StampText2); source.Add(StampText3); }
            return source;
        }

        /// <summary>Edit > Stamp Labels...: shows the current labels (|-joined)
        /// for editing and stores the result for the session and all future
        /// launches; "reset" restores the three built-in labels; blank keeps
        /// what's set. Applies to the next cycle press — existing stamps keep
        /// their text until then.</summary>
        public static void SetStampLabels()
        {
            // A second Stamp Labels command while the box is open returns at once.
            if (_stampLabelsBusy) return;                 // one editor at a time
            _stampLabelsBusy = true;
            try
            {
                string current = string.Join("|", StampLabels());
                string reply = Ui.InputBox("Stamp labels, in cycle order, separated by |  (up to " + StampMaxLabels +
                    "; \"reset\" = default):", "ObdeTor stamp labels", current).Trim();
                if (reply.Length == 0) return;            // Cancel / blank: keep what's set
                // "reset" becomes empty. The parse then yields the defaults and an empty value is
                // stored, so future launches also read the defaults.
                if (reply.ToLowerInvariant() == "reset") reply = "";
                _stampLabels = ParseStampLabels(reply);
                // The cleaned list is stored, not the raw reply, so the stored value always parses
                // back to the same labels.
                DeckKeys.Write(StampLabelsValue, reply.Length == 0
                    ? "" : string.Join("|", _stampLabels));
            }
            catch (Exception ex) { Log.Error("SetStampLabels", ex); }
            finally { _stampLabelsBusy = false; }
        }

        /// <summary>
        /// Floor(stamp width × StampFill ÷ (length × StampGlyphEm)) clamped to
        /// [StampMinPt, StampMaxPt]: "DRAFT" (5 chars) on an 8 in wide stamp
        /// comes out at 120 pt, "WORK IN PROGRESS" (16 chars) at 49 pt.
        /// </summary>
        internal static float FitStampFontSize(string txt, float boxW)
        {
            int len = txt.Length;
            // Treats empty text as one character, which avoids dividing by zero.
            if (len < 1) len = 1;
            // On an 8 in (576 pt) box the available width is 489.6 pt. "DRAFT" needs 5 × 0.62 =
            // 3.1 em, giving about 158, which is capped to 120. Sixteen characters need 9.92 em,
            // giving 49.35.
            float size = boxW * StampFill / (len * StampGlyphEm);
            if (size > StampMaxPt) size = StampMaxPt;
            if (size < StampMinPt) size = StampMinPt;
            // Floor runs after clamping. Both bounds are whole numbers, so the result stays inside
            // them.
            return (float)Math.Floor(size);
        }

        private static void AddStampToSlide(Slide sld, string txt)
        {
            try
            {
                float pgW = App.ActivePresentation.PageSetup.SlideWidth;
                float pgH = App.ActivePresentation.PageSetup.SlideHeight;
                // The stamp box is 80% of the slide width and 30% of its height, centred.
                float w = pgW * 0.8f, h = pgH * 0.3f;
                Shape s = sld.Shapes.AddTextbox(Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                    (pgW - w) / 2, (pgH - h) / 2, w, h);
                if (s == null) return;
                s.Name = "SS Draft Stamp";
                // Later presses find the stamp by this tag only. The Name is never used for
                // lookup.
                s.AlternativeText = DraftStampTag;
                s.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                s.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                TextFrame tf = s.TextFrame;
                // No autosize and no wrap, so the box keeps its size and the label is fitted by
                // font size alone.
                tf.AutoSize = PpAutoSize.ppAutoSizeNone;
                tf.WordWrap = Microsoft.Office.Core.MsoTriState.msoFalse;
                tf.VerticalAnchor = Microsoft.Office.Core.MsoVerticalAnchor.msoAnchorMiddle;
                // Position and size are set again after the text-frame settings, so the box ends
                // at the centred rectangle whatever those settings did to it.
                s.Left = (pgW - w) / 2; s.Top = (pgH - h) / 2; s.Width = w; s.Height = h;
                SetStampText(s, txt);
                TextRange tr = s.TextFrame.TextRange;
                tr.Font.Name = "Arial";
                tr.Font.Bold = Microsoft.Office.Core.MsoTriState.msoTrue;
                tr.Font.Color.RGB = TextCommands.Rgb(217, 217, 217);
                tr.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
                // 315° turns the stamp to a diagonal rising from lower left to upper right.
                s.Rotation = 315;
                // Sent behind the slide's other shapes so the grey text doesn't cover content.
                s.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoSendToBack);
            }
            catch (Exception ex) { Log.Error("AddStampToSlide", ex); }
        }

        private static void SetStampText(Shape shp, string txt)
        {
            try
            {
                if (shp.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue) return;
                float boxW = shp.Width;
                float pgW = App.ActivePresentation.PageSetup.SlideWidth;
                // A box narrower than a quarter of the slide is fitted as if it were 80% wide. On
                // a 960 pt slide, that applies to anything under 240 pt, which gets sized for 768
                // pt.
                if (boxW < pgW * 0.25f) boxW = pgW * 0.8f;
                TextRange tr = shp.TextFrame.TextRange;
                tr.Text = txt;
                tr.Font.Size = FitStampFontSize(txt, boxW);
            }
            catch { }
        }

        // ── Cleanup ─────────────────────────────────────────────────────────
        private static void RemoveCommentsCore()
        {
            foreach (Slide sld in App.ActivePresentation.Slides)
            {
                try
                {
                    int cc = sld.Comments.Count;
                    // Always deletes index 1. cc bounds the loop by the starting count, so it ends
                    // even if a Delete leaves the count unchanged.
                    while (sld.Comments.Count > 0 && cc > 0) { sld.Comments[1].Delete(); cc--; }
                }
                catch { }
            }
        }

        private static void RemoveNotesCore()
        {
            foreach (Slide sld in App.ActivePresentation.Slides)
            {
                try
                {
                    if (sld.HasNotesPage != Microsoft.Office.Core.MsoTriState.msoTrue) continue;
                    foreach (Shape s in sld.NotesPage.Shapes)
                    {
                        try
                        {
                            if (s.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder &&
                                s.PlaceholderFormat.Type == PpPlaceholderType.ppPlaceholderBody &&
                                s.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                                s.TextFrame.TextRange.Text = "";
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>Remove every comment, one undoable step.</summary>
        public static void RemoveAllComments()
        {
            App.StartNewUndoEntry();
            RemoveCommentsCore();
        }

        /// <summary>Remove every speaker note, one undoable step.</summary>
        public static void RemoveAllNotes()
        {
            App.StartNewUndoEntry();
            RemoveNotesCore();
        }

        /// <summary>The notes/comments-only scrub (no slide deletion): one undoable step.</summary>
        public static void ScrubDeck()
        {
            // Refuses to run while DeepScrub is in progress, so the two can't interleave.
            if (_deepScrubBusy) return;
            App.StartNewUndoEntry();
            RemoveCommentsCore();
            RemoveNotesCore();
        }

        /// <summary>
        /// Delete hidden slides + all notes + all comments with one confirmation,
        /// showing exactly what will go before anything is removed. Notes/comments
        /// on hidden slides are removed too. The whole scrub is one undoable step.
        /// </summary>
        public static void DeepScrub()
        {
            if (_deepScrubBusy) return;
            _deepScrubBusy = true;
            try
            {
                Presentation pres = App.ActivePresentation;
                int hidCount, notesCount, cmtCount;
                string hidList;
                CountDeepScrubTargets(pres, out hidCount, out hidList, out notesCount, out cmtCount);
                // When nothing would go, no undo entry is started and nothing changes.
                if (hidCount + notesCount + cmtCount == 0)
                {
                    Ui.Info("Nothing to scrub: no hidden slides, notes or comments.", "ObdeTor");
                    return;
                }
                if (!Ui.YesNo(DeepScrubPrompt(hidCount, hidList, notesCount, cmtCount,
                        hidCount == pres.Slides.Count), "ObdeTor", true,
                    MessageBoxIcon.Warning)) return;
                // The undo entry starts only after the user confirms, so a No leaves the undo
                // stack as it was.
                App.StartNewUndoEntry();
                // Hidden slides go first, so the notes and comment passes only visit slides that
                // remain.
                DeleteHiddenSlides(pres);
                RemoveNotesCore();
                RemoveCommentsCore();
            }
            catch (Exception ex) { Log.Error("DeepScrub", ex); }
            finally { _deepScrubBusy = false; }
        }

        /// <summary>Counts what will go for the confirmation dialog; the hidden-
        /// slide list is truncated past DeepScrubListMax entries (see that
        /// constant) so a large deck can't blow the message off-screen — the
        /// count still says how many there really are.</summary>
        private static void CountDeepScrubTargets(Presentation pres,
            out int hidCount, out string hidList, out int notesCount, out int cmtCount)
        {
            hidCount = 0; hidList = ""; notesCount = 0; cmtCount = 0;
            foreach (Slide sld in pres.Slides)
            {
                bool isHidden = false;
                try { isHidden = sld.SlideShowTransition.Hidden == Microsoft.Office.Core.MsoTriState.msoTrue; }
                catch { }
                if (isHidden)
                {
                    hidCount++;
                    if (hidCount <= DeepScrubListMax)
                    {
                        if (hidCount > 1) hidList += ", ";
                        // SlideIndex is the slide's 1-based position, as shown in the slide pane.
                        hidList += sld.SlideIndex;
                    }
                    else if (hidCount == DeepScrubListMax + 1) hidList += ", ...";
                }
                else
                {
                    if (SlideNotesHaveText(sld)) notesCount++;
                    try { cmtCount += sld.Comments.Count; } catch { }
                }
            }
        }

        /// <summary>A slide counts as having notes only when its notes body has
        /// real text — an empty placeholder doesn't count.</summary>
        internal static bool SlideNotesHaveText(Slide sld)
        {
            try
            {
                if (sld.HasNotesPage != Microsoft.Office.Core.MsoTriState.msoTrue) return false;
                foreach (Shape s in sld.NotesPage.Shapes)
                {
                    try
                    {
                        if (s.Type != Microsoft.Office.Core.MsoShapeType.msoPlaceholder) continue;
                        if (s.PlaceholderFormat.Type != PpPlaceholderType.ppPlaceholderBody) continue;
                        // Tabs are stripped too, so a body holding only whitespace or breaks
                        // counts as empty. RemoveNotesCore clears such bodies anyway; they are
                        // just not counted.
                        if (s.TextFrame.TextRange.Text.Replace("\r", "").Replace("\n", "")
                                .Replace("\t", "").Replace("\u000B", "").Trim().Length > 0) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>High-to-low index so a deletion doesn't shift the slides still to visit.</summary>
        private static void DeleteHiddenSlides(Presentation pres)
        {
            for (int i = pres.Slides.Count; i >= 1; i--)
            {
                try
                {
                    if (pres.Slides[i].SlideShowTransition.Hidden == Microsoft.Office.Core.MsoTriState.msoTrue)
                        pres.Slides[i].Delete();
                }
                catch { }
            }
        }

        /// <summary>"Delete N hidden slides (a, b, c) and notes..." with singular
        /// forms for counts of one.</summary>
        internal static string DeepScrubPrompt(int hidCount, string hidList,
            int notesCount, int cmtCount, bool allHidden)
        {
            List<string> parts = new List<string>();
            if (hidCount > 0)
                parts.Add(hidCount + (hidCount == 1 ? " hidden slide (" : " hidden slides (") + hidList + ")");
            if (notesCount > 0)
                parts.Add("speaker notes on " + notesCount + (notesCount == 1 ? " slide" : " slides"));
            if (cmtCount > 0)
                parts.Add(cmtCount + (cmtCount == 1 ? " comment" : " comments"));
            System.Text.StringBuilder msg =
                new System.Text.StringBuilder("Delete " + parts[0]);
            // Joins with commas and a final "and". Three parts read "Delete A, B and C?".
            for (int i = 1; i < parts.Count; i++) { msg.Append(i == parts.Count - 1 ? " and " : ", "); msg.Append(parts[i]); }
            msg.Append("?");
            if (allHidden) msg.Append("  Every slide is hidden: this leaves the deck empty.");
            msg.Append("  One Ctrl+Z undoes it.");
            return msg.ToString();
        }
    }
}
