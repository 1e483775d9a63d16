/*
 * Builds symbol glyphs and Harvey balls on a PowerPoint slide from basic shapes, then finds and
 * rebuilds them later by parsing their shape names. Each ball is named
 * "HarveyBall_<percent>_<RRGGBB>", and its layers add the suffix "_trim" or "_ring".
 * RenderHarveyBallAt is the one drawing routine: inserting a ball, cycling selected balls to the
 * next percent and placing balls in selected table cells all go through it. Cycling reads percent
 * and colour back out of the name and deletes the old layers before drawing. Table placement works
 * out each cell's box from column widths and row heights, adjusting for right-to-left tables and
 * merged cells.
 */
namespace ObdeTor.Addin.Commands;

using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

/// <summary>
/// Harvey balls and symbol glyphs: standalone glyphs, dark/light circled glyphs,
/// 0/25/50/75/100 Harvey balls, cycling of selected balls and balls in table cells.
/// </summary>
internal static class HarveyBalls
{
    private const float DefaultLeftPt = 300f;
    private const float DefaultTopPt = 200f;
    private const float SymbolSizePt = 24f;
    private const float SymbolFontPt = 12f;
    private const float HarveySizePt = 30f;
    /// <summary>
    /// Fraction of a cell's shorter side used as the diameter of a ball placed in that cell.
    /// </summary>
    private const float HarveyCellRatio = 0.6f;
    /// <summary>
    /// Slack in points for the edge comparisons in merged-cell resolution and companion-pie
    /// deletion.
    /// </summary>
    private const float CellBoxTolPt = 0.5f;
    private const float StrokeW = 1.25f;

    private static PowerPoint.Application App { get { return Selection.App; } }

    public static int DefaultColor { get { return TextCommands.Rgb(34, 34, 34); } }

    public static void InsertSymbolStandalone(Slide slide, string character, int rgb)
    {
        var box = slide.Shapes.AddTextbox(
            MsoTextOrientation.msoTextOrientationHorizontal, DefaultLeftPt, DefaultTopPt,
            SymbolSizePt, SymbolSizePt);
        var tr = box.TextFrame.TextRange;
        tr.Text = character;
        tr.Font.Name = "DM Sans";
        tr.Font.Size = 13f * 1.2f;
        tr.Font.Bold = MsoTriState.msoTrue;
        tr.Font.Color.RGB = rgb;
        box.Name = "SymbolStandalone";
    }

    /// <summary>
    /// Draws a filled circle 1.4 times the glyph box, so 33.6 pt, and centres the 24 pt text box on
    /// it with a 4.8 pt offset on each axis, giving a white glyph on a coloured disc.
    /// </summary>
    public static void InsertSymbolDark(Slide slide, string character, int rgb)
    {
        float circleSize = SymbolSizePt * 1.4f;
        var circle = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, DefaultLeftPt, DefaultTopPt, circleSize, circleSize);
        circle.Fill.ForeColor.RGB = rgb;
        circle.Line.ForeColor.RGB = rgb;

        float offset = (circleSize - SymbolSizePt) / 2f;
        var box = slide.Shapes.AddTextbox(
            MsoTextOrientation.msoTextOrientationHorizontal,
            DefaultLeftPt + offset, DefaultTopPt + offset, SymbolSizePt, SymbolSizePt);
        var tr = box.TextFrame.TextRange;
        tr.Text = character;
        tr.Font.Name = "DM Sans";
        tr.Font.Size = SymbolFontPt;
        tr.Font.Bold = MsoTriState.msoTrue;
        tr.Font.Color.RGB = TextCommands.Rgb(255, 255, 255);
        box.Name = "SymbolDarkGlyph";
        circle.Name = "SymbolDarkBg";
    }

    /// <summary>
    /// Same geometry as InsertSymbolDark, but the disc is white with a coloured 1.5 pt outline and
    /// the glyph takes the colour.
    /// </summary>
    public static void InsertSymbolLight(Slide slide, string character, int rgb)
    {
        float circleSize = SymbolSizePt * 1.4f;
        var circle = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, DefaultLeftPt, DefaultTopPt, circleSize, circleSize);
        circle.Fill.ForeColor.RGB = TextCommands.Rgb(255, 255, 255);
        circle.Line.ForeColor.RGB = rgb;
        circle.Line.Weight = 1.5f;

        float offset = (circleSize - SymbolSizePt) / 2f;
        var box = slide.Shapes.AddTextbox(
            MsoTextOrientation.msoTextOrientationHorizontal,
            DefaultLeftPt + offset, DefaultTopPt + offset, SymbolSizePt, SymbolSizePt);
        var tr = box.TextFrame.TextRange;
        tr.Text = character;
        tr.Font.Name = "DM Sans";
        tr.Font.Size = SymbolFontPt;
        tr.Font.Bold = MsoTriState.msoTrue;
        tr.Font.Color.RGB = rgb;
        box.Name = "SymbolLightGlyph";
        circle.Name = "SymbolLightBg";
    }

    public static void InsertHarveyBall(Slide slide, int percent, int rgb)
    {
        RenderHarveyBallAt(slide, percent, rgb, DefaultLeftPt, DefaultTopPt, HarveySizePt, HarveySizePt);
    }

    /// <summary>
    /// Percent and colour are encoded into the shape names so that CycleSelectedHarveyBall can
    /// rebuild the ball from any of its selected layers. Any value at or below 0 gives an empty
    /// outlined oval, and any value at or above 100 gives a filled one. Otherwise three stacked
    /// shapes are drawn: a background disc, a trim that masks or adds a segment, and an unfilled
    /// ring on top. The ring is returned so that callers can select the finished ball.
    /// </summary>
    internal static Shape? RenderHarveyBallAt(Slide slide, int percent, int rgb, float left, float top, float width, float height)
    {
        string baseName = "HarveyBall_" + percent + "_" + RgbToHex(rgb);
        int white = TextCommands.Rgb(255, 255, 255);

        if (percent <= 0 || percent >= 100)
        {
            var oval = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, left, top, width, height);
            oval.Fill.ForeColor.RGB = percent >= 100 ? rgb : white;
            oval.Line.ForeColor.RGB = rgb;
            oval.Line.Weight = StrokeW;
            oval.Name = baseName;
            return oval;
        }

        var bg = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, left, top, width, height);
        // Only 75 starts from a white disc and paints the coloured segment on top; 25 and 50 start
        // coloured and mask part of it with white.
        bg.Fill.ForeColor.RGB = percent == 75 ? white : rgb;
        bg.Line.Visible = MsoTriState.msoFalse;
        bg.Name = baseName;

        PowerPoint.Shape trim;
        if (percent == 25)
        {
            trim = slide.Shapes.AddShape(MsoAutoShapeType.msoShapePie, left, top, width, height);
            trim.Fill.ForeColor.RGB = white;
            trim.Line.Visible = MsoTriState.msoFalse;
        }
        else if (percent == 75)
        {
            trim = slide.Shapes.AddShape(MsoAutoShapeType.msoShapePie, left, top, width, height);
            trim.Fill.ForeColor.RGB = rgb;
            trim.Line.Visible = MsoTriState.msoFalse;
            // A failed rotation is ignored and the pie is left at its default angle.
            try { trim.Rotation = 270f; } catch { }
        }
        else
        {
            trim = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, width / 2f, height);
            trim.Fill.ForeColor.RGB = white;
            trim.Line.Visible = MsoTriState.msoFalse;
        }
        trim.Name = baseName + "_trim";

        // Added last so the outline sits above the trim and covers its edges.
        var ring = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, left, top, width, height);
        ring.Fill.Visible = MsoTriState.msoFalse;
        ring.Line.ForeColor.RGB = rgb;
        ring.Line.Weight = StrokeW;
        ring.Name = baseName + "_ring";
        return ring;
    }

    /// <summary>Cycles the selected Harvey balls 0→25→50→75→100→0, capturing each ball's
    /// geometry before rebuilding it in place.</summary>
    public static void CycleSelectedHarveyBall()
    {
        try
        {
            var slide = Selection.CurrentSlide();
            if (slide == null) return;
            var windowSel = App.ActiveWindow.Selection;
            if (windowSel.Type != PpSelectionType.ppSelectionShapes) return;

            var ballDefs = new List<BallRef>();
            var seenKeys = new HashSet<string>();
            var selRange = windowSel.ShapeRange;
            for (int i = 1; i <= selRange.Count; i++)
            {
                // Background, trim and ring all share the ball's left and top, so the key built
                // from the base name and the rounded position merges the layers of one ball into a
                // single entry.
                Shape sh = selRange[i];
                string nm = sh.Name;
                if (!nm.StartsWith("HarveyBall_", StringComparison.OrdinalIgnoreCase)) continue;
                var parts = nm.Split('_');
                if (parts.Length < 3) continue;
                string baseName = parts[0] + "_" + parts[1] + "_" + parts[2];
                try
                {
                    string key = baseName + "|" + (int)Math.Round(sh.Left) + "," + (int)Math.Round(sh.Top);
                    // A 50% ball's trim rectangle is half the ball's width.
                    float w = parts[1] == "50" && nm.EndsWith("_trim", StringComparison.Ordinal) ? sh.Width * 2f : sh.Width;
                    if (seenKeys.Add(key))
                        ballDefs.Add(new BallRef { BaseName = baseName, L = sh.Left, T = sh.Top, W = w, H = sh.Height });
                }
                catch { }
            }

            if (ballDefs.Count == 0) return;

            App.StartNewUndoEntry();

            var created = new List<PowerPoint.Shape>();
            foreach (var def in ballDefs)
            {
                try
                {
                    string[] baseParts = def.BaseName.Split('_');
                    // If the percent cannot be parsed, curPct stays 0 and the ball becomes 25.
                    int.TryParse(baseParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int curPct);
                    int nextPct = NextHarveyPct(curPct);
                    int chosenColor = HexToRgb(baseParts[2], DefaultColor);

                    // Walks backwards because deleting a shape renumbers the ones after it. Only
                    // shapes whose name matches and whose bounds touch the recorded box, give or
                    // take 1 pt, are removed, so a same-named ball elsewhere on the slide is kept.
                    for (int j = slide.Shapes.Count; j >= 1; j--)
                    {
                        Shape existing = slide.Shapes[j];
                        string existingName = existing.Name;
                        bool nameMatch = existingName == def.BaseName || existingName.StartsWith(def.BaseName + "_", StringComparison.Ordinal);
                        bool overlaps = existing.Left < def.L + def.W + 1f && existing.Left + existing.Width > def.L - 1f
                                     && existing.Top < def.T + def.H + 1f && existing.Top + existing.Height > def.T - 1f;
                        if (nameMatch && overlaps) existing.Delete();
                    }
                    // Also clears pie shapes lying inside the box whether or not their names
                    // match.
                    DeleteCompanionPie(slide, def.L, def.T, def.W, def.H);

                    var newShape = RenderHarveyBallAt(slide, nextPct, chosenColor, def.L, def.T, def.W, def.H);
                    if (newShape != null) created.Add(newShape);
                }
                catch (Exception ex)
                {
                    Log.Error("CycleSelectedHarveyBall " + def.BaseName, ex);
                }
            }

            if (created.Count > 0)
            {
                try
                {
                    // The first Select replaces the current selection and the later ones add to
                    // it, so every rebuilt ball ends up selected.
                    created[0].Select(MsoTriState.msoTrue);
                    for (int i = 1; i < created.Count; i++) created[i].Select(MsoTriState.msoFalse);
                }
                catch { }
                Keyboard.KeyboardHook.SkipNextDismiss = true;
            }
        }
        catch (Exception ex) { Log.Error("CycleSelectedHarveyBall", ex); }
    }

    /// <summary>
    /// 100 and any value outside the cycle wrap to 0.
    /// </summary>
    internal static int NextHarveyPct(int cur)
    {
        switch (cur)
        {
            case 0: return 25;
            case 25: return 50;
            case 50: return 75;
            case 75: return 100;
            default: return 0;
        }
    }

    private sealed class BallRef
    {
        public string BaseName = "";
        public float L, T, W, H;
    }

    /// <summary>
    /// Removes pies that fit inside the ball's box within the tolerance and are at least 70% of its
    /// width, so narrower pies in the same area are left alone.
    /// </summary>
    private static void DeleteCompanionPie(Slide sld, float bL, float bT, float bW, float bH)
    {
        for (int i = sld.Shapes.Count; i >= 1; i--)
        {
            try
            {
                Shape sh = sld.Shapes[i];
                if (sh.Type != MsoShapeType.msoAutoShape || sh.AutoShapeType != MsoAutoShapeType.msoShapePie) continue;
                if (sh.Left >= bL - CellBoxTolPt && sh.Top >= bT - CellBoxTolPt
                    && sh.Left + sh.Width <= bL + bW + CellBoxTolPt && sh.Top + sh.Height <= bT + bH + CellBoxTolPt
                    && sh.Width >= bW * 0.7f)
                    sh.Delete();
            }
            catch { }
        }
    }

    /// <summary>Places a small empty Harvey ball centred in each selected table cell.</summary>
    public static void HarveyInCells()
    {
        try
        {
            var slide = Selection.CurrentSlide();
            if (slide == null) return;

            var selType = PpSelectionType.ppSelectionNone;
            Shape? tableShape = null;
            bool hasTable = false;
            try
            {
                var windowSel = App.ActiveWindow.Selection;
                selType = windowSel.Type;
                if (windowSel.ShapeRange.Count == 1) tableShape = windowSel.ShapeRange[1];
                if (tableShape != null) hasTable = tableShape.HasTable == MsoTriState.msoTrue;
            }
            catch { }

            // Works only when exactly one shape is selected and that shape is a table; the caret
            // may be in a cell or the shape may be selected.
            if (!hasTable) return;
            if (selType != PpSelectionType.ppSelectionText && selType != PpSelectionType.ppSelectionShapes) return;

            var tbl = tableShape!.Table;
            int numRows = tbl.Rows.Count;
            int numCols = tbl.Columns.Count;
            bool rtl = false;
            try { rtl = tbl.TableDirection == PpDirection.ppDirectionRightToLeft; } catch { }

            // Arrays are indexed from 1 to match the table API.
            float[] colL = new float[numCols + 2];
            float[] colW = new float[numCols + 2];
            float[] rowT = new float[numRows + 2];
            float[] rowH = new float[numRows + 2];
            float gridW = 0f, gridH = 0f, acc;
            for (int c = 1; c <= numCols; c++) { colW[c] = tbl.Columns[c].Width; gridW += colW[c]; }
            acc = 0f;
            // In a right-to-left table, column 1 sits at the right edge. With widths 100 and 50
            // and the table at left 10, column 1 starts at 10 in left-to-right order but at 60 in
            // right-to-left order, and column 2 starts at 10.
            for (int c = 1; c <= numCols; c++) { colL[c] = rtl ? tableShape.Left + gridW - acc - colW[c] : tableShape.Left + acc; acc += colW[c]; }
            for (int r = 1; r <= numRows; r++) { rowH[r] = tbl.Rows[r].Height; rowT[r] = tableShape.Top + gridH; gridH += rowH[r]; }

            var targetBoxes = new List<float[]>();
            int selectedCount = 0;
            for (int r = 1; r <= numRows; r++)
            {
                for (int c = 1; c <= numCols; c++)
                {
                    bool sel = false;
                    try { sel = tbl.Cell(r, c).Selected; } catch { }
                    if (!sel) continue;
                    selectedCount++;
                    float bL = colL[c], bT = rowT[r], bW = colW[c], bH = rowH[r];
                    if (!ResolveMergedCell(tbl, r, c, rtl, gridW, gridH, ref bL, ref bT, ref bW, ref bH)) continue;
                    targetBoxes.Add(new[] { bL, bT, bW, bH });
                }
            }
            if (selectedCount == 0) return;

            // When the table itself is selected, every cell reports as selected; this case is
            // treated as no cell choice and nothing is drawn.
            if (selType == PpSelectionType.ppSelectionShapes && selectedCount == numRows * numCols)
            {
                return;
            }

            App.StartNewUndoEntry();

            var created = new List<PowerPoint.Shape>();
            foreach (var box in targetBoxes)
            {
                // A 120×40 cell gives 40 × 0.6 = 24 pt, placed at offsets (120−24)/2 = 48 and
                // (40−24)/2 = 8; a 200×100 cell would give 60, which is capped at 30.
                float dia = Math.Min(box[2], box[3]) * HarveyCellRatio;
                if (dia > HarveySizePt) dia = HarveySizePt;
                float bL = box[0] + (box[2] - dia) / 2f;
                float bT = box[1] + (box[3] - dia) / 2f;
                try
                {
                    var newShape = RenderHarveyBallAt(slide, 0, DefaultColor, bL, bT, dia, dia);
                    if (newShape != null) created.Add(newShape);
                }
                catch { }
            }

            if (created.Count == 0) return;
            try
            {
                created[0].Select(MsoTriState.msoTrue);
                for (int i = 1; i < created.Count; i++) created[i].Select(MsoTriState.msoFalse);
            }
            catch { }
        }
        catch (Exception ex) { Log.Error("HarveyInCells", ex); }
    }

    /// <summary>
    /// Returns true when the ball should be drawn, widening the grid box to the merged area when
    /// the cell is that area's origin. Returns false for the other grid cells of a merged area, so
    /// the area gets one ball. For example, if two 100 pt columns are merged from left 10, cell 1
    /// becomes 200 wide and cell 2 (grid left 110) is skipped. If the cell's bounds cannot be read,
    /// the grid box is kept.
    /// </summary>
    private static bool ResolveMergedCell(Table tbl, int r, int c, bool rtl, float gridW, float gridH,
        ref float bL, ref float bT, ref float bW, ref float bH)
    {
        float cL, cT, cW, cH;
        try
        {
            var mergedCell = tbl.Cell(r, c).Shape;
            cL = mergedCell.Left;
            cT = mergedCell.Top;
            cW = mergedCell.Width;
            cH = mergedCell.Height;
        }
        catch { return true; }

        // For right-to-left tables the reported left is treated as the right edge, so the width is
        // subtracted.
        if (rtl) cL = cL - cW;
        if (cL > bL + CellBoxTolPt || cT > bT + CellBoxTolPt) return true;
        if (cL + cW < bL + bW - CellBoxTolPt) return true;
        if (cT + cH < bT + bH - CellBoxTolPt) return true;
        if (cW <= bW + CellBoxTolPt && cH <= bH + CellBoxTolPt) return true; // not actually merged
        if (cW >= gridW - CellBoxTolPt && cH >= gridH - CellBoxTolPt) return true; // full-table box
        if (Math.Abs(cL - bL) > CellBoxTolPt || Math.Abs(cT - bT) > CellBoxTolPt) return false; // ambiguous

        bL = cL; bT = cT; bW = cW; bH = cH;
        return true;
    }

    /// <summary>
    /// Accepts "RRGGBB" with or without a leading '#'. For example, "FF8000" gives red 255, green
    /// 128, blue 0. Any other length or any non-hex digit returns defaultColor.
    /// </summary>
    internal static int HexToRgb(string hex, int defaultColor)
    {
        try
        {
            string h = (hex ?? "").Trim();
            if (h.StartsWith("#")) h = h.Substring(1);
            if (h.Length != 6) return defaultColor;
            int r = int.Parse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int g = int.Parse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int b = int.Parse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return TextCommands.Rgb(r, g, b);
        }
        catch { return defaultColor; }
    }

    /// <summary>
    /// Reads red from the low byte, following the Office RGB layout, so a red of 255 with no green
    /// or blue gives "FF0000", the inverse of HexToRgb.
    /// </summary>
    internal static string RgbToHex(int rgb)
    {
        int r = rgb & 0xFF;
        int g = (rgb >> 8) & 0xFF;
        int b = (rgb >> 16) & 0xFF;
        return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
    }
}
