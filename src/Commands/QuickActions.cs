/*
 * Three selection commands for the current slide: swap two shapes' positions, select shapes
 * matching the selection's shared attributes, and group the selection into clusters that overlap
 * along one axis. Each command starts a new undo entry, then reads the selection through
 * Selection.Shapes, which gives null unless slide shapes are selected. The grouping command first
 * renames selected shapes so each cluster can be addressed by name. Paths that change the
 * selection or move shapes end by setting KeyboardHook.SkipNextDismiss.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using ShapeRange = Microsoft.Office.Interop.PowerPoint.ShapeRange;

namespace ObdeTor.Addin.Commands
{
    internal static class QuickActions
    {
        private static Microsoft.Office.Interop.PowerPoint.Application App { get { return Selection.App; } }

        // Swap the positions of the two selected shapes.
        public static void SwapObjects()
        {
            // The undo entry opens before the selection is checked, so it is also opened when the
            // command returns early for a wrong selection.
            App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null) return;
            if (sr.Count != 2) { Ui.Warn("Select exactly 2 objects to swap.", "ObdeTor"); return; }
            // All four coordinates are read before either shape moves; otherwise the second shape
            // would receive the first shape's new position. Only top-left corners are exchanged,
            // e.g. A at (10,20) and B at (100,50) end at (100,50) and (10,20), whatever their
            // sizes.
            float la = sr[1].Left, ta = sr[1].Top, lb = sr[2].Left, tb = sr[2].Top;
            sr[1].Left = lb; sr[1].Top = tb;
            sr[2].Left = la; sr[2].Top = ta;
            ObdeTor.Addin.Keyboard.KeyboardHook.SkipNextDismiss = true;
        }

        // Select every object on the slide sharing the attributes the
        // selected shapes have in common (type, autoshape, fill, line, size).
        public static void SelectSimilar()
        {
            App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null) return;
            // sr[1] is the reference shape. Each attribute starts as a match criterion and is
            // dropped once any other selected shape differs from it.
            Shape primary = sr[1];
            MsoShapeType type = primary.Type;
            bool allSameType = true;
            // -99 means no autoshape type was read, either because the shape is a text box or
            // because the property threw.
            int ast = -99;
            bool sameAST = true;
            try { if (type != MsoShapeType.msoTextBox) ast = (int)primary.AutoShapeType; } catch { }
            MsoTriState filled = primary.Fill.Visible;
            bool sameFill = true;
            int fillCol = 0; bool colorsOk = true;
            try { if (filled == MsoTriState.msoTrue) fillCol = primary.Fill.ForeColor.RGB; } catch { }
            MsoTriState line = primary.Line.Visible;
            bool sameLine = true;
            int lineCol = 0; bool lineColorsOk = true;
            try { if (line == MsoTriState.msoTrue) lineCol = primary.Line.ForeColor.RGB; } catch { }
            float w = primary.Width, h = primary.Height;
            // Size only becomes a criterion when at least two shapes are selected, so a single
            // selection matches shapes of any size.
            bool sameSize = sr.Count >= 2;

            for (int i = 2; i <= sr.Count; i++)
            {
                Shape o = sr[i];
                if (allSameType && o.Type != type) allSameType = false;
                if (sameAST)
                {
                    int oast = -99;
                    try { if (o.Type != MsoShapeType.msoTextBox) oast = (int)o.AutoShapeType; } catch { }
                    if (oast != ast) sameAST = false;
                }
                // A difference in fill visibility drops both the fill-visibility and the
                // fill-colour criteria. Colour is only compared when the reference fill is
                // visible.
                if (sameFill && o.Fill.Visible != filled) { sameFill = false; colorsOk = false; }
                if (colorsOk && sameFill && filled == MsoTriState.msoTrue)
                {
                    int fc = 0;
                    try { fc = o.Fill.ForeColor.RGB; } catch { }
                    if (fc != fillCol) colorsOk = false;
                }
                if (sameLine && o.Line.Visible != line) { sameLine = false; lineColorsOk = false; }
                if (lineColorsOk && sameLine && line == MsoTriState.msoTrue)
                {
                    int lc = 0;
                    try { lc = o.Line.ForeColor.RGB; } catch { }
                    if (lc != lineCol) lineColorsOk = false;
                }
                // Sizes agree within 1.5 points per side. With a reference of 100x40, a shape of
                // 101x41 still agrees, but 102x40 drops the size criterion.
                if (sameSize && (Math.Abs(o.Width - w) > 1.5f || Math.Abs(o.Height - h) > 1.5f)) sameSize = false;
            }

            Slide slide = Selection.CurrentSlide();
            if (slide == null) return;
            List<object> idx = new List<object>();
            int n = slide.Shapes.Count;
            for (int i = 1; i <= n; i++)
            {
                // A shape whose properties throw during the comparison is left out of the result
                // instead of aborting the scan.
                try
                {
                    Shape o = slide.Shapes[i];
                    bool ok = true;
                    if (allSameType && o.Type != type) ok = false;
                    // When the reference had no autoshape type (-99), the autoshape criterion is
                    // skipped on the slide pass.
                    if (sameAST && ok && ast != -99)
                    {
                        int oast = -99;
                        if (o.Type != MsoShapeType.msoTextBox) oast = (int)o.AutoShapeType;
                        if (oast != ast) ok = false;
                    }
                    if (sameFill && ok && o.Fill.Visible != filled) ok = false;
                    if (sameFill && colorsOk && ok && filled == MsoTriState.msoTrue && o.Fill.ForeColor.RGB != fillCol) ok = false;
                    if (sameLine && ok && o.Line.Visible != line) ok = false;
                    if (sameLine && lineColorsOk && ok && line == MsoTriState.msoTrue && o.Line.ForeColor.RGB != lineCol) ok = false;
                    if (sameSize && ok && (Math.Abs(o.Width - w) > 1.5f || Math.Abs(o.Height - h) > 1.5f)) ok = false;
                    if (ok) idx.Add(i);   // index per match: Shapes[] with duplicate names
                }                         // would select the wrong shape
                catch { }
            }
            if (idx.Count == 0) return;
            // Selecting the range with msoTrue replaces the current selection. When nothing
            // matched, the selection is left unchanged.
            slide.Shapes.Range(idx.ToArray()).Select(MsoTriState.msoTrue);
            ObdeTor.Addin.Keyboard.KeyboardHook.SkipNextDismiss = true;
        }

        // Group selected objects into overlapping-segment groups along rows.
        public static void GroupHorizontal() { GroupByOverlap(true); }
        // Group selected objects into overlapping-segment groups along columns.
        public static void GroupVertical() { GroupByOverlap(false); }

        /// <summary>
        /// Partitions the selection into clusters by overlap along one axis
        /// (<paramref name="rows"/> true = rows: the Top/Height span; false = columns:
        /// the Left/Width span), then groups each cluster of size &gt;= 2 on the slide.
        /// Singletons stay ungrouped. The resulting groups are selected afterwards.
        /// </summary>
        private static void GroupByOverlap(bool rows)
        {
            App.StartNewUndoEntry();
            // When text inside a shape is selected, the first shape of that text selection is
            // selected instead, so Selection.Shapes returns a shape range.
            try { if (App.ActiveWindow.Selection.Type == PpSelectionType.ppSelectionText) App.ActiveWindow.Selection.ShapeRange[1].Select(MsoTriState.msoTrue); } catch { }
            ShapeRange sr = Selection.Shapes();
            if (sr == null || sr.Count < 2) return;
            Slide slide = Selection.CurrentSlide();
            if (slide == null) return;

            int n = sr.Count;

            // Unique names so the selected shapes can be addressed by name when grouping;
            // the names of the slide's unselected shapes count as taken.
            HashSet<int> selectedIds = new HashSet<int>();
            for (int i = 1; i <= n; i++) selectedIds.Add(sr[i].Id);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Shape o in slide.Shapes) if (!selectedIds.Contains(o.Id)) seen.Add(o.Name);
            // One counter is shared across the whole selection. For two selected shapes both named
            // "Box", with no unselected "Box", the first keeps its name and the second becomes
            // "Box_dup1". The renames remain on the slide.
            int dup = 1;
            for (int i = 1; i <= n; i++)
            {
                string nm = sr[i].Name;
                if (seen.Contains(nm)) { nm = nm + "_dup" + dup; sr[i].Name = nm; dup++; }
                seen.Add(nm);
            }
            // The arrays are 1-based to match ShapeRange indexing; index 0 is unused.
            float[] lo = new float[n + 1], hi = new float[n + 1], sz = new float[n + 1];
            for (int i = 1; i <= n; i++)
            {
                Shape o = sr[i];
                lo[i] = rows ? o.Top : o.Left;
                sz[i] = rows ? o.Height : o.Width;
                hi[i] = lo[i] + sz[i];
            }

            // Union-find: two shapes join if their spans overlap by >= 30% of
            // the SMALLER span.
            int[] parent = new int[n + 1];
            for (int i = 1; i <= n; i++) parent[i] = i;
            for (int a = 1; a <= n - 1; a++)
                for (int b = a + 1; b <= n; b++)
                {
                    float ov = 0f;
                    // Overlap is computed only when the spans strictly intersect, so spans that
                    // merely touch give 0.
                    if (hi[a] > lo[b] && hi[b] > lo[a]) ov = Math.Min(hi[a], hi[b]) - Math.Max(lo[a], lo[b]);
                    float smaller = Math.Min(sz[a], sz[b]), larger = Math.Max(sz[a], sz[b]);
                    // For spans 0-100 and 80-120, the overlap is 20 and the smaller span is 40,
                    // whose 30% is 12, so the two shapes join. A zero-size shape never joins by
                    // overlap.
                    bool near = smaller > 0f && ov >= smaller * 0.30f;
                    // Example: a 20-point shape at 95-115 overlaps 0-100 by only 5, which is below
                    // the 6 needed. Its centre at 105 lies within 0-110 (the widened span, with
                    // gap 10), so it still joins.
                    if (!near && smaller < 50f && larger > smaller * 2f)
                    {
                        // A small shape facing one more than twice its size also joins
                        // when its centre lies within the larger span widened by half
                        // the small size on each side.
                        float gap = smaller / 2f;
                        float sCtr; float bLo; float bHi;
                        if (sz[a] <= sz[b]) { sCtr = lo[a] + sz[a] / 2f; bLo = lo[b]; bHi = hi[b]; }
                        else { sCtr = lo[b] + sz[b] / 2f; bLo = lo[a]; bHi = hi[a]; }
                        if (sCtr >= bLo - gap && sCtr <= bHi + gap) near = true;
                    }
                    if (near)
                    {
                        // Every member of b's cluster is relabelled to a's root, so parent[i]
                        // always holds the root directly. The counting and collection below rely
                        // on this. When both shapes already share a root, nothing changes.
                        int rootB = parent[b], rootA = parent[a];
                        for (int i = 1; i <= n; i++) if (parent[i] == rootB) parent[i] = rootA;
                    }
                }

            int[] cnt = new int[n + 1];
            // cnt[root] is the size of that cluster. Entries for indices that are not roots stay
            // 0.
            for (int i = 1; i <= n; i++) cnt[parent[i]]++;

            List<object> grouped = new List<object>();
            bool[] done = new bool[n + 1];
            for (int i = 1; i <= n; i++)
            {
                int root = parent[i];
                // done makes each cluster be grouped once, even though the loop visits every
                // member. Clusters of one shape are skipped.
                if (done[root] || cnt[root] < 2) continue;
                done[root] = true;
                List<object> keep = new List<object>();
                // Shapes are addressed by name, which is why the names were made unique above. A
                // cluster whose Group call throws is skipped, and the remaining clusters are still
                // grouped.
                for (int j = 1; j <= n; j++) if (parent[j] == root) keep.Add(sr[j].Name);
                try
                {
                    Shape g = slide.Shapes.Range(keep.ToArray()).Group();
                    if (g != null) grouped.Add(g.Name);
                }
                catch { }
            }

            if (grouped.Count > 0)
            {
                // The new groups are selected together by name. SkipNextDismiss is set below even
                // when no group was formed.
                try { slide.Shapes.Range(grouped.ToArray()).Select(MsoTriState.msoTrue); } catch { }
            }
            ObdeTor.Addin.Keyboard.KeyboardHook.SkipNextDismiss = true;
        }
    }
}
