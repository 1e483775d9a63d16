using System;
using Microsoft.Office.Interop.PowerPoint;
using ObdeTor.Addin.Commands;
using WF = global::System.Windows.Forms;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Plain-text and Excel paste handlers:
    ///   PasteUnformattedText — Ctrl+Alt+T.
    ///       In a text edit it inserts the clipboard as plain text at the caret.
    ///       Otherwise it adds a new textbox holding the text and auto-fits it.
    ///   PasteFromExcel — Ctrl+V when the clipboard has tab/newline content.
    ///       Drops each clipboard cell into a selected text object in reading
    ///       order (by position). Leaves image clipboards to the native paste.
    /// </summary>
    internal static class ClipboardCommands
    {
        private static Application App
        {
            // Shared app + Esc-safe shape selection live in Selection.cs.
            get { return Selection.App; }
        }

        /// <summary>Clipboard text, or "" when there is none or the clipboard is busy.</summary>
        private static string ClipboardText()
        {
            // Clipboard calls throw when another process holds the clipboard open, so a busy
            // clipboard is treated as empty.
            try { return WF.Clipboard.ContainsText() ? WF.Clipboard.GetText() : ""; }
            catch { return ""; }
        }

        /// <summary>True when the clipboard carries any flavour of this format name.</summary>
        private static bool ClipboardHasFormat(string name)
        {
            try { return WF.Clipboard.ContainsData(name); }
            catch { return false; }
        }

        /// <summary>
        /// Ctrl+Alt+T — paste as plain text, no formatting. In a text edit inserts
        /// at the caret (replacing any selection); otherwise creates a new textbox.
        /// </summary>
        public static void PasteUnformattedText()
        {
            // Opening the undo entry first makes the insert below a single Ctrl+Z step.
            App.StartNewUndoEntry();
            string t = ClipboardText();
            if (t.Length == 0) return;
            try
            {
                if (App.ActiveWindow.Selection.Type == PpSelectionType.ppSelectionText)
                {
                    // Assigning Text replaces the selected range, or inserts at the caret when
                    // nothing is selected, with the bare string, so no source formatting comes
                    // along.
                    App.ActiveWindow.Selection.TextRange.Text = t;
                    return;
                }
                Slide sld = Selection.CurrentSlide();
                if (sld == null) return;
                Shape s = sld.Shapes.AddTextbox(Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                    100, 100, 400, 50);
                s.TextFrame.TextRange.Text = t;
                // AutoSize is set after the text so the height follows the content; the 400pt
                // width stays.
                s.TextFrame.AutoSize = Microsoft.Office.Interop.PowerPoint.PpAutoSize.ppAutoSizeShapeToFitText;
                s.Select(Microsoft.Office.Core.MsoTriState.msoTrue);
            }
            catch (Exception ex) { Log.Error("PasteUnformattedText", ex); }
        }

        /// <summary>
        /// Ctrl+V with tabular clipboard content (Excel) — drop each cell into a text
        /// object in reading order (top→bottom, then left→right). Cells beyond the
        /// number of text-bearing shapes are ignored. Returns false, leaving the paste
        /// to PowerPoint, when nothing suitable is selected or the clipboard is not
        /// tabular. Image clipboards (GVML) are deliberately left to the native paste.
        /// </summary>
        public static bool PasteFromExcel()
        {
            App.StartNewUndoEntry();
            try
            {
                ShapeRange src = null;
                try { if (App.ActiveWindow.Selection.Type == PpSelectionType.ppSelectionShapes) src = App.ActiveWindow.Selection.ShapeRange; }
                catch { }
                if (src == null) return false;
                System.Collections.Generic.List<Shape> txts = Selection.TextLeaves(src);
                int n = txts.Count;
                if (n < 1) return false;
                string t = ClipboardText();
                // A busy clipboard reads as "", so it is read up to three more times, back to
                // back, before giving up.
                for (int tries = 1; tries <= 3 && t.Length == 0; tries++) t = ClipboardText();
                if (t.Length == 0) return false;
                // Returning false hands the paste to PowerPoint even though the clipboard also
                // holds text.
                if (ClipboardHasFormat("Art::GVML ClipFormat")) return false;       // image clipboard
                bool hasTab = t.IndexOf('\t') >= 0;
                bool hasNewline = t.IndexOf('\r') >= 0 || t.IndexOf('\n') >= 0;
                if (!hasTab && !hasNewline) return false;                            // plain text, not tabular
                // Newline-only text counts as tabular only when a spreadsheet format is present.
                if (!hasTab && !ClipboardHasFormat("XML Spreadsheet")
                            && !ClipboardHasFormat("Biff12") && !ClipboardHasFormat("Biff8")) return false;
                // Normalising CRLF and lone CR to LF lets one split handle every line-break style.
                string text = t.Replace("\r\n", "\n").Replace('\r', '\n');
                // A copied range ends with a line break. Dropping only that one keeps a trailing
                // empty cell from taking a shape, e.g. "a\tb\r\nc\td\r\n" gives rows "a\tb" and
                // "c\td".
                if (text.EndsWith("\n")) text = text.Substring(0, text.Length - 1);
                string[] rows = text.Split('\n');
                // Assign in reading order: top→bottom, then left→right.
                int[] order = new int[n];
                for (int i = 0; i < n; i++) order[i] = i;
                float[] tops = new float[n], lefts = new float[n];
                // A shape whose position can't be read stays at 0,0 and sorts first.
                for (int i = 0; i < n; i++) { try { tops[i] = txts[i].Top; lefts[i] = txts[i].Left; } catch { } }
                for (int i = 0; i < n - 1; i++)
                    for (int j = i + 1; j < n; j++)
                    {
                        bool swap = false;
                        // Tops within 5pt count as the same row and are ordered by Left. For tops
                        // 100 and 103 with lefts 200 and 50, the shape at 50 comes first.
                        if (tops[order[j]] < tops[order[i]] - 5f) swap = true;
                        else if (Math.Abs(tops[order[j]] - tops[order[i]]) <= 5f && lefts[order[j]] < lefts[order[i]]) swap = true;
                        if (swap) { int tmp = order[i]; order[i] = order[j]; order[j] = tmp; }
                    }
                int cell = 0;
                foreach (string row in rows)
                {
                    // Without tabs each line is a single cell.
                    string[] cells = hasTab ? row.Split('\t') : new[] { row };
                    foreach (string cv in cells)
                    {
                        cell++;
                        // Once the shapes run out, every further cell also hits this break, so
                        // nothing more is written.
                        if (cell > n) break;                                // more cells than shapes — ignore the rest
                        try { txts[order[cell - 1]].TextFrame.TextRange.Text = cv; }
                        catch { /* skip a shape that can't take the text */ }
                    }
                }
                // True even when some shapes refused the text, so PowerPoint does not paste a
                // second time.
                return true;
            }
            catch (Exception ex) { Log.Error("PasteFromExcel", ex); return false; }
        }
    }
}
