/*
 * Converts between PowerPoint tables and loose text shapes, and evens out table column widths.
 * TableTextToggle inspects the active selection and either breaks one selected table into
 * positioned text boxes (ExplodeTableToBoxes) or builds a table from two or more selected text
 * shapes (TabulateTextShapes). Shapes are tracked by Id rather than by index, because creating,
 * reordering and deleting shapes shifts slide indices. Both conversions create the new shapes
 * first and delete the old ones only once everything succeeded. EvenTableColumns works separately,
 * over selected tables or the column run selected inside a table being edited.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Commands
{
    internal static class TableTools
    {
        /// <summary>
        /// Table style identifier passed unchanged to ApplyStyle on each table that
        /// TabulateTextShapes creates.
        /// </summary>
        private const string TableStyleNoGrid = "{2D5ABB26-0587-4C30-8999-92F81FD0307C}";
        /// <summary>
        /// Minimum TabulateCover fraction at which a shape counts as lying inside a row or column
        /// band; 0.5 means it overlaps at least half of the band's seed size.
        /// </summary>
        private const float TabulateMinOverlap = 0.5f;

        private static Microsoft.Office.Interop.PowerPoint.Application App
        {
            get { return Selection.App; }
        }

        /// <summary>
        /// One selected table is exploded into boxes; two or more selected non-table shapes in
        /// shape mode are tabulated; any other mix (a table plus other shapes, a single text shape,
        /// text mode on a non-table) does nothing. The undo entry is opened first, so both branches
        /// land in one undo step.
        /// </summary>
        public static void TableTextToggle()
        {
            App.StartNewUndoEntry();
            Microsoft.Office.Interop.PowerPoint.Slide sld = Selection.CurrentSlide();
            if (sld == null) return;

            PpSelectionType mode = PpSelectionType.ppSelectionNone;
            ShapeRange sr = null;
            int nTbl = 0;
            try
            {
                mode = App.ActiveWindow.Selection.Type;
                if (mode == PpSelectionType.ppSelectionShapes || mode == PpSelectionType.ppSelectionText)
                    sr = App.ActiveWindow.Selection.ShapeRange;
            }
            catch { }
            if (sr == null) return;

            for (int i = 1; i <= sr.Count; i++)
            {
                // Shapes whose HasTable cannot be read are counted as non-tables.
                try { if (sr[i].HasTable == MsoTriState.msoTrue) nTbl++; } catch { }
            }

            if (sr.Count == 1 && nTbl == 1)
            {
                Microsoft.Office.Interop.PowerPoint.Shape tblShp = sr[1];
                // While text is being edited inside a cell, the whole table shape is selected
                // first so the command works on the shape rather than on the text cursor.
                if (mode == PpSelectionType.ppSelectionText)
                    try { tblShp.Select(MsoTriState.msoTrue); } catch { }
                ExplodeTableToBoxes(sld, tblShp);
                return;
            }

            if (sr.Count >= 2 && nTbl == 0 && mode == PpSelectionType.ppSelectionShapes)
                TabulateTextShapes(sld, sr);
        }

        /// <summary>
        /// Reads the grid and cell texts, detects merged cells, adds one text box per visible cell
        /// area, moves the boxes to the table's z position, then deletes the table. If any box
        /// fails, all boxes made so far are removed and the table stays.
        /// </summary>
        private static void ExplodeTableToBoxes(Microsoft.Office.Interop.PowerPoint.Slide sld, Microsoft.Office.Interop.PowerPoint.Shape tblShp)
        {
            Table tbl;
            int rows, cols;
            float tblLeft, tblTop;
            int baseId;
            float[] colOff = null, rowOff = null;
            string[,] txt = null;
            int[,] rMap = null, cMap = null;
            bool okMap = true;
            float x0 = 0f, y0 = 0f;
            try
            {
                tbl = tblShp.Table;
                rows = tbl.Rows.Count;
                cols = tbl.Columns.Count;
                tblLeft = tblShp.Left;
                tblTop = tblShp.Top;
                baseId = tblShp.Id;

                // colOff[c] is the left edge of column c relative to the table, with colOff[1] = 0
                // and colOff[cols + 1] = total width; e.g. widths 100 and 50 give colOff[1..3] =
                // 0, 100, 150. rowOff works the same way for rows.
                colOff = new float[cols + 2];
                rowOff = new float[rows + 2];
                for (int c = 1; c <= cols; c++)
                    colOff[c + 1] = colOff[c] + tbl.Columns[c].Width;
                for (int r = 1; r <= rows; r++)
                    rowOff[r + 1] = rowOff[r] + tbl.Rows[r].Height;

                txt = new string[rows + 1, cols + 1];
                for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                        txt[r, c] = tbl.Cell(r, c).Shape.TextFrame.TextRange.Text;
            }
            catch { return; }

            // rMap/cMap give, for each cell, the anchor cell whose box covers it. Cells inside a
            // merged area are expected to report the anchor's position, so snapping each cell's
            // offset to the nearest grid line finds the anchor.
            rMap = new int[rows + 1, cols + 1];
            cMap = new int[rows + 1, cols + 1];
            try
            {
                x0 = tbl.Cell(1, 1).Shape.Left;
                y0 = tbl.Cell(1, 1).Shape.Top;
            }
            catch { okMap = false; }

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    rMap[r, c] = r;
                    cMap[r, c] = c;
                    if (!okMap) continue;
                    try
                    {
                        float gx = tbl.Cell(r, c).Shape.Left - x0;
                        float gy = tbl.Cell(r, c).Shape.Top - y0;
                        cMap[r, c] = NearestGridLine(colOff, c, gx);
                        rMap[r, c] = NearestGridLine(rowOff, r, gy);
                    }
                    catch { okMap = false; }
                }
            }

            // The mapping is only trusted if every covered cell points to a cell that is itself an
            // anchor, and holds either no text or the same text as that anchor; otherwise every
            // cell is treated as unmerged.
            if (okMap)
            {
                for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                    {
                        int tr = rMap[r, c], tc = cMap[r, c];
                        if (tr == r && tc == c) continue;
                        if (rMap[tr, tc] != tr || cMap[tr, tc] != tc) { okMap = false; continue; }
                        if (txt[r, c].Length > 0 && txt[r, c] != txt[tr, tc]) okMap = false;
                    }
            }

            if (!okMap)
                for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                    {
                        rMap[r, c] = r; cMap[r, c] = c;
                    }

            int idxTbl = IndexOf(sld, baseId);
            // Number of shapes above the table, counted before any box is added; the boxes are
            // appended on top of these.
            int zChange = (idxTbl > 0) ? (sld.Shapes.Count - idxTbl) : 0;
            List<int> boxIds = new List<int>();

            bool okBoxes = true;
            for (int r = 1; r <= rows && okBoxes; r++)
            {
                for (int c = 1; c <= cols && okBoxes; c++)
                {
                    // Covered cells are skipped; each anchor's span extends right along its row
                    // and down its column while neighbouring cells still map to this anchor.
                    if (rMap[r, c] != r || cMap[r, c] != c) continue;
                    int cLast = c;
                    while (cLast < cols && rMap[r, cLast + 1] == r && cMap[r, cLast + 1] == c) cLast++;
                    int rLast = r;
                    while (rLast < rows && rMap[rLast + 1, c] == r && cMap[rLast + 1, c] == c) rLast++;

                    Microsoft.Office.Interop.PowerPoint.Shape box = null;
                    try
                    {
                        // The box spans from the anchor's edges to the far edges of its last
                        // covered row and column, placed at the table's slide position.
                        box = AddCellTextBox(sld, tbl.Cell(r, c), txt[r, c],
                            tblLeft + colOff[c], tblTop + rowOff[r], colOff[cLast + 1] - colOff[c], rowOff[rLast + 1] - rowOff[r]);
                    }
                    catch { box = null; }
                    if (box == null) { okBoxes = false; break; }
                    boxIds.Add(box.Id);
                    try { box.Name = "Cell " + r + "," + c; } catch { }
                }
            }

            if (okBoxes)
            {
                try
                {
                    // Pushing the shape just above the table to the front zChange times moves
                    // every shape that was above the table back over the new boxes, leaving the
                    // boxes where the table sat in the stacking order.
                    for (int k = 1; k <= zChange; k++)
                        sld.Shapes[idxTbl + 1].ZOrder(MsoZOrderCmd.msoBringToFront);
                    // The table is looked up again by Id because the reordering changed its index.
                    int ii = IndexOf(sld, baseId);
                    if (ii > 0) sld.Shapes[ii].Delete();
                    else okBoxes = false;
                }
                catch { okBoxes = false; }
            }

            // Rollback deletes boxes by Id; lookups that fail are ignored so the rest are still
            // attempted.
            if (!okBoxes)
            {
                foreach (int id in boxIds)
                    try { int k = IndexOf(sld, id); if (k > 0) sld.Shapes[k].Delete(); } catch { }
            }
            else if (boxIds.Count > 0)
            {
                List<object> items = new List<object>();
                // Shapes.Range takes 1-based indices as objects, so the box Ids are converted back
                // to current indices first.
                foreach (int id in boxIds) { int k = IndexOf(sld, id); if (k > 0) items.Add(k); }
                try { if (items.Count > 0) sld.Shapes.Range(items.ToArray()).Select(MsoTriState.msoTrue); } catch { }
            }
        }

        /// <summary>
        /// Returns null on any failure before the text is set, deleting the half-made box if the
        /// text assignment fails. Format and fill copying are best effort and do not make the
        /// result null.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape AddCellTextBox(Microsoft.Office.Interop.PowerPoint.Slide sld, Cell cel, string txt, float boxL, float boxT, float boxW, float boxH)
        {
            Microsoft.Office.Interop.PowerPoint.Shape nb;
            try
            {
                nb = sld.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, boxL, boxT, boxW, boxH);
                if (nb == null) return null;
                // Autosize is turned off and the geometry re-applied so the box keeps exactly the
                // cell's dimensions rather than shrinking or growing to its text.
                nb.TextFrame.AutoSize = PpAutoSize.ppAutoSizeNone;
                nb.TextFrame.WordWrap = MsoTriState.msoTrue;
                nb.Left = boxL; nb.Top = boxT; nb.Width = boxW; nb.Height = boxH;
            }
            catch { return null; }

            try { nb.TextFrame.TextRange.Text = txt; }
            catch
            {
                try { nb.Delete(); } catch { }
                return null;
            }

            try { CopyLeadTextFormat(cel.Shape.TextFrame, nb.TextFrame); } catch { }
            try
            {
                // Only a visible cell fill is copied, as a solid fill of the fill's fore colour;
                // cells without a visible fill leave the new box with its default fill.
                if (cel.Shape.Fill.Visible == MsoTriState.msoTrue)
                {
                    int fc = cel.Shape.Fill.ForeColor.RGB;
                    nb.Fill.Visible = MsoTriState.msoTrue;
                    nb.Fill.Solid();
                    nb.Fill.ForeColor.RGB = fc;
                }
            }
            catch { }

            return nb;
        }

        /// <summary>
        /// Returns the index in 1..maxIdx whose offset is closest to v; because only a strictly
        /// smaller distance replaces the pick, ties go to the lower index.
        /// </summary>
        private static int NearestGridLine(float[] offs, int maxIdx, float v)
        {
            int pick = 1;
            float best = Math.Abs(offs[1] - v);
            for (int i = 2; i <= maxIdx; i++)
            {
                float d = Math.Abs(offs[i] - v);
                if (d < best) { best = d; pick = i; }
            }
            return pick;
        }

        /// <summary>
        /// Returns the shape's current 1-based index on the slide, or 0 when no shape has that Id
        /// or the count cannot be read; shapes that throw while being read are skipped.
        /// </summary>
        private static int IndexOf(Microsoft.Office.Interop.PowerPoint.Slide sld, int shpId)
        {
            int cnt = 0;
            try { cnt = sld.Shapes.Count; } catch { }
            for (int i = 1; i <= cnt; i++)
            {
                try { if (sld.Shapes[i].Id == shpId) return i; }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// Groups count only when all their leaves are text shapes, and then every leaf joins the
        /// layout while the group's own Id is recorded for deletion. Shapes that qualify neither
        /// way are ignored and left on the slide.
        /// </summary>
        private static void TabulateTextShapes(Microsoft.Office.Interop.PowerPoint.Slide sld, ShapeRange sr)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> leaves = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            HashSet<int> origIds = new HashSet<int>();
            for (int i = 1; i <= sr.Count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape s = sr[i];
                MsoShapeType stype = (MsoShapeType)0;
                try { stype = s.Type; } catch { }
                if (stype == MsoShapeType.msoGroup)
                {
                    List<Microsoft.Office.Interop.PowerPoint.Shape> gl = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                    if (GatherTabulateLeaves(s, gl)) { leaves.AddRange(gl); try { origIds.Add(s.Id); } catch { } }
                }
                else if (IsTabulateText(s))
                {
                    leaves.Add(s);
                    try { origIds.Add(s.Id); } catch { }
                }
            }

            int n = leaves.Count;
            // Fewer than two usable text shapes do not form a table.
            if (n < 2) return;

            float[] lef = new float[n + 1], top = new float[n + 1], wid = new float[n + 1], hei = new float[n + 1];
            string[] txt = new string[n + 1];
            try
            {
                for (int j = 1; j <= n; j++)
                {
                    Microsoft.Office.Interop.PowerPoint.Shape s = leaves[j - 1];
                    lef[j] = s.Left; top[j] = s.Top; wid[j] = s.Width; hei[j] = s.Height;
                    txt[j] = s.TextFrame.TextRange.Text;
                }
            }
            catch { return; }

            // Bounding box of all leaves; the new table takes exactly this position and size.
            float Xlo = lef[1], Ylo = top[1], Xhi = lef[1] + wid[1], Yhi = top[1] + hei[1];
            for (int j = 2; j <= n; j++)
            {
                if (lef[j] < Xlo) Xlo = lef[j];
                if (top[j] < Ylo) Ylo = top[j];
                if (lef[j] + wid[j] > Xhi) Xhi = lef[j] + wid[j];
                if (top[j] + hei[j] > Yhi) Yhi = top[j] + hei[j];
            }

            // Rows come from clustering vertical extents and columns from horizontal ones; each
            // leaf receives one row band and one column band.
            int nR = TabulateBands(top, hei, n, out int[] rBand, out float[] rLo, out float[] rHi);
            int nC = TabulateBands(lef, wid, n, out int[] cBand, out float[] cLo, out float[] cHi);

            // Insertion sort of leaf numbers by Left, then Top, fixing the order in which texts
            // sharing a cell are joined.
            int[] order = new int[n + 1];
            for (int j = 1; j <= n; j++) order[j] = j;
            for (int j = 2; j <= n; j++)
            {
                int p = order[j], k = j - 1;
                while (k >= 1)
                {
                    if (lef[order[k]] < lef[p] || (lef[order[k]] == lef[p] && top[order[k]] <= top[p])) break;
                    order[k + 1] = order[k]; k--;
                }
                order[k + 1] = p;
            }

            string[,] cellText = new string[nR + 1, nC + 1];
            int[,] keeper = new int[nR + 1, nC + 1];
            for (int ri = 1; ri <= nR; ri++)
                for (int ci = 1; ci <= nC; ci++) { cellText[ri, ci] = ""; }
            for (int oi = 1; oi <= n; oi++)
            {
                int j = order[oi];
                int ri = rBand[j], ci = cBand[j];
                // The keeper is the cell's first leaf in that order, replaced once by the first
                // leaf with text if the earlier ones were empty. Texts are joined with a single
                // space and empty texts are skipped, so leaves "A", "" and "B" give "A B".
                if (keeper[ri, ci] == 0 || (cellText[ri, ci].Length == 0 && txt[j].Length > 0)) keeper[ri, ci] = j;
                if (cellText[ri, ci].Length == 0) cellText[ri, ci] = txt[j];
                else if (txt[j].Length > 0) cellText[ri, ci] = cellText[ri, ci] + " " + txt[j];
            }

            float[] colW = new float[nC + 1], rowH = new float[nR + 1];
            float span = 0f;
            for (int ci = 1; ci <= nC; ci++) span += cHi[ci] - cLo[ci];
            // Band widths are scaled to fill the bounding width; e.g. bands 100 and 50 wide with a
            // bounding width of 200 give 133.3 and 66.7. Each size is at least 1.
            for (int ci = 1; ci <= nC; ci++)
            {
                if (span > 0f) colW[ci] = (cHi[ci] - cLo[ci]) * (Xhi - Xlo) / span;
                if (colW[ci] < 1f) colW[ci] = 1f;
            }
            span = 0f;
            for (int ri = 1; ri <= nR; ri++) span += rHi[ri] - rLo[ri];
            for (int ri = 1; ri <= nR; ri++)
            {
                if (span > 0f) rowH[ri] = (rHi[ri] - rLo[ri]) * (Yhi - Ylo) / span;
                if (rowH[ri] < 1f) rowH[ri] = 1f;
            }

            Microsoft.Office.Interop.PowerPoint.Shape newTbl = null;
            Table dst = null;
            try
            {
                newTbl = sld.Shapes.AddTable(nR, nC, Xlo, Ylo, Xhi - Xlo, Yhi - Ylo);
                if (newTbl == null) return;
                dst = newTbl.Table;
            }
            catch { }

            if (dst == null)
            {
                try { if (newTbl != null) newTbl.Delete(); } catch { }
                return;
            }

            // Style and width failures are ignored; the table is still filled.
            try { dst.ApplyStyle(TableStyleNoGrid, false); } catch { }
            for (int ci = 1; ci <= nC; ci++)
            {
                try { dst.Columns[ci].Width = colW[ci]; } catch { }
            }

            bool filled = true;
            for (int ri = 1; ri <= nR; ri++)
            {
                int rowKeep = 0;
                // Cells with no leaf borrow formatting from the row's first kept leaf. Only size,
                // margins, anchor and alignment are copied into cells, never font name, weight or
                // colour.
                for (int ci = 1; ci <= nC; ci++) if (keeper[ri, ci] > 0) { rowKeep = keeper[ri, ci]; break; }
                for (int ci = 1; ci <= nC; ci++)
                {
                    int j = keeper[ri, ci];
                    if (j > 0)
                    {
                        try { dst.Cell(ri, ci).Shape.TextFrame.TextRange.Text = cellText[ri, ci]; }
                        catch { filled = false; }
                    }
                    else j = rowKeep;
                    if (j > 0)
                    {
                        try { CopyLeadTextFormat(leaves[j - 1].TextFrame, dst.Cell(ri, ci).Shape.TextFrame, false); } catch { }
                    }
                }
            }
            // Row heights are set after the text, so the requested heights are applied last.
            for (int ri = 1; ri <= nR; ri++)
            {
                try { dst.Rows[ri].Height = rowH[ri]; } catch { }
            }
            // If any cell text could not be set, the new table is removed and the original shapes
            // stay.
            if (!filled) { try { newTbl.Delete(); } catch { } return; }

            // Walking indices downward lets a deletion shift only shapes already visited. The
            // recorded Ids are top-level shapes, so a group is deleted whole.
            for (int z = sld.Shapes.Count; z >= 1; z--)
            {
                try
                {
                    int id = sld.Shapes[z].Id;
                    if (origIds.Contains(id)) sld.Shapes[z].Delete();
                }
                catch { }
            }
            try { newTbl.Select(MsoTriState.msoTrue); } catch { }
        }

        /// <summary>
        /// Adds every text leaf under s to col and returns true only if s is a text shape or a
        /// non-empty group whose leaves are all text shapes; one failing member makes the whole
        /// group false.
        /// </summary>
        private static bool GatherTabulateLeaves(Microsoft.Office.Interop.PowerPoint.Shape s, List<Microsoft.Office.Interop.PowerPoint.Shape> col)
        {
            MsoShapeType st = (MsoShapeType)0;
            try { st = s.Type; } catch { }
            if (st == MsoShapeType.msoGroup)
            {
                int sub = 0;
                try { sub = s.GroupItems.Count; } catch { }
                bool ok = sub > 0;
                for (int j = 1; j <= sub; j++)
                {
                    Microsoft.Office.Interop.PowerPoint.Shape si = null;
                    try { si = s.GroupItems[j]; } catch { }
                    if (si == null || !GatherTabulateLeaves(si, col)) ok = false;
                }
                return ok;
            }
            if (IsTabulateText(s)) { col.Add(s); return true; }
            return false;
        }

        /// <summary>
        /// Text boxes qualify even when empty; any other shape needs a text frame that already
        /// holds text. Groups and unreadable shapes do not qualify.
        /// </summary>
        private static bool IsTabulateText(Microsoft.Office.Interop.PowerPoint.Shape s)
        {
            try
            {
                MsoShapeType st = s.Type;
                if (st == MsoShapeType.msoGroup || s.HasTextFrame != MsoTriState.msoTrue) return false;
                if (st == MsoShapeType.msoTextBox) return true;
                return s.TextFrame.HasText == MsoTriState.msoTrue;
            }
            catch { return false; }
        }

        /// <summary>
        /// Clusters n intervals (pos, ext) into bands, returns the band count and gives each
        /// interval's band in band[], numbered by centre from low to high. Smaller intervals are
        /// handled first so they seed the bands and larger spanning ones join them.
        /// </summary>
        private static int TabulateBands(float[] pos, float[] ext, int n, out int[] band, out float[] lo, out float[] hi)
        {
            int[] ord = new int[n + 1];
            for (int i = 1; i <= n; i++) ord[i] = i;
            for (int j = 2; j <= n; j++)
            {
                int p = ord[j];
                int k = j - 1;
                while (k >= 1)
                {
                    if (ext[ord[k]] < ext[p] || (ext[ord[k]] == ext[p] && pos[ord[k]] <= pos[p])) break;
                    ord[k + 1] = ord[k]; k--;
                }
                ord[k + 1] = p;
            }
            float[] bLo = new float[n + 1], bSize = new float[n + 1];
            int[] homeOf = new int[n + 1];
            int nf = 0;
            for (int oi = 1; oi <= n; oi++)
            {
                int j = ord[oi];
                int home = 0;
                float homeCov = 0f;
                for (int f = 1; f <= nf; f++)
                {
                    // A band's seed interval never changes during clustering. An interval joins
                    // the band it covers most; a tie goes to the band starting lower. If none
                    // reaches the threshold, the interval seeds a new band.
                    float cov = TabulateCover(pos[j], ext[j], bLo[f], bSize[f]);
                    if (cov < TabulateMinOverlap) continue;
                    if (home == 0)
                    {
                        home = f; homeCov = cov;
                        continue;
                    }
                    if (cov > homeCov)
                    {
                        home = f; homeCov = cov;
                        continue;
                    }
                    if (cov == homeCov && bLo[f] < bLo[home])
                        home = f;
                }
                if (home == 0)
                {
                    nf++;
                    bLo[nf] = pos[j];
                    bSize[nf] = ext[j];
                    home = nf;
                }
                homeOf[j] = home;
            }

            int[] byCenter = new int[nf + 1];
            band = new int[n + 1];
            for (int f = 1; f <= nf; f++) byCenter[f] = f;
            for (int f = 2; f <= nf; f++)
            {
                int p = byCenter[f];
                int k = f - 1;
                while (k >= 1)
                {
                    // Bands are ranked by the centre of their seed interval; rankOf maps a seed
                    // number to its final band number.
                    if (bLo[byCenter[k]] + bSize[byCenter[k]] / 2f <= bLo[p] + bSize[p] / 2f) break;
                    byCenter[k + 1] = byCenter[k]; k--;
                }
                byCenter[k + 1] = p;
            }
            int[] rankOf = new int[nf + 1];
            for (int r = 1; r <= nf; r++) rankOf[byCenter[r]] = r;

            lo = new float[nf + 1];
            hi = new float[nf + 1];
            for (int f = 1; f <= nf; f++)
            {
                lo[rankOf[f]] = bLo[f];
                hi[rankOf[f]] = bLo[f] + bSize[f];
            }
            // Bands then widen to cover their members, except members that also cover another band
            // at the threshold. E.g. tops and heights A (0, 20), B (0, 20), C (30, 20), D (0, 50):
            // A seeds band 1 [0, 20], B joins it, C seeds band 2 [30, 50], and D covers both
            // fully, so the tie sends it to band 1 without widening it.
            for (int j = 1; j <= n; j++)
            {
                int home = homeOf[j];
                int pick = rankOf[home];
                band[j] = pick;
                bool merged = false;
                for (int f = 1; f <= nf; f++)
                {
                    if (f == home) continue;
                    if (TabulateCover(pos[j], ext[j], bLo[f], bSize[f]) >= TabulateMinOverlap) merged = true;
                }
                if (!merged)
                {
                    if (pos[j] < lo[pick]) lo[pick] = pos[j];
                    if (pos[j] + ext[j] > hi[pick]) hi[pick] = pos[j] + ext[j];
                }
            }
            return nf;
        }

        /// <summary>
        /// Fraction of the band (sp, se) overlapped by the interval (p, e), rounded to three
        /// decimals and capped at 1; 0 when they do not overlap or the band has no size. E.g. p 10,
        /// e 30 against band 0..20 overlaps 10..20, giving 0.5.
        /// </summary>
        private static float TabulateCover(float p, float e, float sp, float se)
        {
            float a = Math.Max(p, sp), b = Math.Min(p + e, sp + se);
            if (b <= a || se <= 0) return 0f;
            float v = (float)(Math.Floor((b - a) / se * 1000f + 0.5) / 1000.0);
            return v > 1f ? 1f : v;
        }

        private static void CopyLeadTextFormat(TextFrame src, TextFrame dst, bool fullFont = true)
        {
            try { float x = src.MarginLeft; dst.MarginLeft = x; } catch { }
            try { float x = src.MarginRight; dst.MarginRight = x; } catch { }
            try { float x = src.MarginTop; dst.MarginTop = x; } catch { }
            try { float x = src.MarginBottom; dst.MarginBottom = x; } catch { }
            // Vertical anchor and alignment are copied only when the read value is a positive enum
            // value, so mixed or unset values leave the target's default.
            try { MsoVerticalAnchor a = src.VerticalAnchor; if ((int)a > 0) dst.VerticalAnchor = a; } catch { }

            Microsoft.Office.Interop.PowerPoint.Font sf = null, tf = null;
            try
            {
                // Font values come from the first text run when one exists, otherwise from the
                // whole range.
                sf = (src.TextRange.Runs(-1, -1).Count > 0) ? src.TextRange.Runs(1, 1).Font : src.TextRange.Font;
                tf = dst.TextRange.Font;
            }
            catch { }
            if (sf != null && tf != null)
            {
                try { float x = sf.Size; if (x > 0) tf.Size = x; } catch { }
                if (fullFont)
                {
                    try { string x = sf.Name; if (!string.IsNullOrEmpty(x)) tf.Name = x; } catch { }
                    // Bold and italic are copied only when they are definitely on or off, skipping
                    // mixed states.
                    try { MsoTriState x = sf.Bold; if (x == MsoTriState.msoTrue || x == MsoTriState.msoFalse) tf.Bold = x; } catch { }
                    try { MsoTriState x = sf.Italic; if (x == MsoTriState.msoTrue || x == MsoTriState.msoFalse) tf.Italic = x; } catch { }
                    try { int x = sf.Color.RGB; tf.Color.RGB = x; } catch { }
                }
            }
            try
            {
                int a = 0;
                // Alignment comes from the first paragraph, falling back to the whole range when
                // that value is not positive.
                try { a = (int)src.TextRange.Paragraphs(1, 1).ParagraphFormat.Alignment; } catch { }
                if (a <= 0) a = (int)src.TextRange.ParagraphFormat.Alignment;
                if (a > 0) dst.TextRange.ParagraphFormat.Alignment = (PpParagraphAlignment)a;
            }
            catch { }
        }

        /// <summary>
        /// In text mode (editing inside a table), only the table holding the cursor is used,
        /// limited to its selected column run. In shape mode, every table in the selection,
        /// including inside groups, has all its columns evened. The undo entry is opened only once
        /// at least one table was found.
        /// </summary>
        public static void EvenTableColumns()
        {
            PpSelectionType mode = PpSelectionType.ppSelectionNone;
            try { mode = App.ActiveWindow.Selection.Type; } catch { }
            List<Microsoft.Office.Interop.PowerPoint.Shape> tables = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            bool inEditor = false;

            if (mode == PpSelectionType.ppSelectionText)
            {
                Microsoft.Office.Interop.PowerPoint.Shape sh = null;
                try { sh = App.ActiveWindow.Selection.ShapeRange[1]; } catch { }
                if (sh == null) return;
                EvenColsAddTables(sh, tables);
                inEditor = true;
            }
            else if (mode == PpSelectionType.ppSelectionShapes)
            {
                ShapeRange sr = Selection.Shapes();
                if (sr == null) return;
                for (int i = 1; i <= sr.Count; i++) EvenColsAddTables(sr[i], tables);
            }
            if (tables.Count == 0) return;

            App.StartNewUndoEntry();
            foreach (Microsoft.Office.Interop.PowerPoint.Shape sh in tables)
            {
                Table tbl = null;
                int cols = 0;
                try { tbl = sh.Table; cols = tbl.Columns.Count; } catch { }
                // Tables with fewer than two columns have nothing to even.
                if (tbl == null || cols < 2) continue;

                int fc = 1, lc = cols;
                if (inEditor) EvenColsSelectedRun(tbl, ref fc, ref lc);
                EvenColsSpread(tbl, fc, lc);
            }
        }

        private static void EvenColsAddTables(Microsoft.Office.Interop.PowerPoint.Shape s, List<Microsoft.Office.Interop.PowerPoint.Shape> col)
        {
            try
            {
                if (s.Type == MsoShapeType.msoGroup)
                {
                    int cnt = s.GroupItems.Count;
                    for (int j = 1; j <= cnt; j++) EvenColsAddTables(s.GroupItems[j], col);
                }
                else if (s.HasTable == MsoTriState.msoTrue)
                    col.Add(s);
            }
            catch { }
        }

        /// <summary>
        /// Narrows firstCol/lastCol to the leftmost and rightmost selected columns across all rows,
        /// but only when the selection spans at least two columns; otherwise the caller's full
        /// range stays.
        /// </summary>
        private static void EvenColsSelectedRun(Table tbl, ref int firstCol, ref int lastCol)
        {
            int sFirst = 0, sLast = 0;
            try
            {
                int rows = tbl.Rows.Count, cols = tbl.Columns.Count;
                for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                    {
                        bool sel = false;
                        try { sel = tbl.Cell(r, c).Selected; } catch { }
                        if (sel)
                        {
                            if (sFirst == 0 || c < sFirst) sFirst = c;
                            if (c > sLast) sLast = c;
                        }
                    }
            }
            catch { }
            if (sFirst > 0 && sLast > sFirst)
            {
                firstCol = sFirst;
                lastCol = sLast;
            }
        }

        /// <summary>
        /// Sets columns firstCol..lastCol to their average width while keeping their total. Any
        /// non-positive or unreadable width cancels the change, and widths already within 0.01 of
        /// the average are left alone.
        /// </summary>
        private static void EvenColsSpread(Table tbl, int firstCol, int lastCol)
        {
            if (lastCol <= firstCol) return;
            float[] w = new float[lastCol + 1];
            double total = 0;
            try
            {
                for (int c = firstCol; c <= lastCol; c++)
                {
                    w[c] = tbl.Columns[c].Width;
                    if (w[c] <= 0f) return;
                    total += w[c];
                }
            }
            catch { return; }

            float avg = (float)(total / (lastCol - firstCol + 1));
            bool unequal = false;
            for (int c = firstCol; c <= lastCol; c++)
                if (Math.Abs(w[c] - avg) > 0.01f) unequal = true;
            if (!unequal) return;

            double set = 0;
            // Each column but the last gets the average, and the width actually applied is read
            // back; the last column takes the remainder. E.g. widths 100, 50, 30 have total 180
            // and average 60: the first two become 60 and the last 180 − 120 = 60. If one of them
            // settles at 62, the last gets 58.
            for (int c = firstCol; c <= lastCol - 1; c++)
            {
                float applied = avg;
                try
                {
                    tbl.Columns[c].Width = avg;
                    applied = tbl.Columns[c].Width;
                }
                catch { }
                set += applied;
            }
            try { if (total - set > 0) tbl.Columns[lastCol].Width = (float)(total - set); }
            catch { }
        }
    }
}
