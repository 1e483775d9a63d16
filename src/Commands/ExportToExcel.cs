using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.Interop.PowerPoint;
using WF = global::System.Windows.Forms;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Shift+Alt+X — the selected text shapes as a grid: on the clipboard (tabs between
    /// cells, line breaks between rows, as Excel copies) and in a new Excel workbook.
    /// </summary>
    internal static class ExportToExcel
    {
        /// <summary>What the last Run did, for the automation seam.</summary>
        public static string LastOutcome { get; private set; }

        /// <summary>The selection's text shapes as rows of cells: shapes whose vertical spans
        /// overlap share a row; rows top to bottom, cells left to right.</summary>
        private static List<List<Shape>> Grid()
        {
            List<Shape> leaves = Selection.TextLeaves(Selection.Shapes());
            // Sorting by Top first means each shape only has to be compared with the current row's
            // running bottom.
            leaves.Sort((a, b) => a.Top.CompareTo(b.Top));
            var rows = new List<List<Shape>>();
            float bottom = float.MinValue;
            foreach (Shape s in leaves)
            {
                // A shape starts a new row when its top is at or below the row's lowest bottom so
                // far. With a row spanning 100–130, a shape at top 130 starts a new row, while one
                // at top 120 joins it and may extend the bottom.
                if (rows.Count == 0 || s.Top >= bottom)
                {
                    rows.Add(new List<Shape>());
                    bottom = s.Top + s.Height;
                }
                rows[rows.Count - 1].Add(s);
                bottom = Math.Max(bottom, s.Top + s.Height);
            }
            foreach (List<Shape> row in rows) row.Sort((a, b) => a.Left.CompareTo(b.Left));
            return rows;
        }

        /// <summary>The grid as text; "" when no text shape is selected.</summary>
        public static string Text()
        {
            var sb = new StringBuilder();
            foreach (List<Shape> row in Grid())
            {
                // CRLF only between rows, so there is no trailing line break.
                if (sb.Length > 0) sb.Append("\r\n");
                for (int i = 0; i < row.Count; i++)
                {
                    if (i > 0) sb.Append('\t');
                    string t = row[i].TextFrame.TextRange.Text ?? "";
                    // Tabs and line breaks inside a shape become spaces so they can't split a cell
                    // or a row when pasted.
                    sb.Append(t.Replace('\t', ' ').Replace("\r", " ").Replace("\n", " "));
                }
            }
            return sb.ToString();
        }

        public static void Run()
        {
            try
            {
                List<List<Shape>> grid = Grid();
                if (grid.Count == 0)
                {
                    LastOutcome = "nothing selected";
                    Ui.Info("Select the text shapes to export first.", "Export to Excel");
                    return;
                }
                int cols = 0;
                foreach (List<Shape> row in grid) cols = Math.Max(cols, row.Count);
                // Widest row as the column count, e.g. 3 rows with at most 4 cells gives "3x4".
                string size = grid.Count + "x" + cols;
                // The clipboard is set before Excel is tried, so the grid is still available when
                // Excel is missing or fails, and the Paste below reads it.
                WF.Clipboard.SetText(Text());

                Type excelType = null;
                // Returns null when the ProgID is not registered.
                try { excelType = Type.GetTypeFromProgID("Excel.Application"); }
                catch (Exception ex) { Log.Error("ExportToExcel: Excel.Application", ex); }   // no COM activation here
                if (excelType == null)
                {
                    LastOutcome = "copied " + size + "; Excel not installed";
                    Ui.Info("Excel is not installed on this PC. The " + size
                        + " grid is on the clipboard: paste it where you need it.", "Export to Excel");
                    return;
                }
                dynamic excel = Activator.CreateInstance(excelType);
                excel.Visible = true;   // shown first, so that a failure below leaves no hidden Excel running
                dynamic book = excel.Workbooks.Add();
                // Paste takes the clipboard filled above, so that step must come first.
                book.ActiveSheet.Paste(book.ActiveSheet.Range("A1"));
                LastOutcome = "copied " + size + "; opened in Excel";
            }
            catch (Exception ex)
            {
                LastOutcome = "failed: " + ex.Message;
                Log.Error("ExportToExcel", ex);
                Ui.Warn("Could not export to Excel: " + ex.Message, "Export to Excel");
            }
        }
    }
}
