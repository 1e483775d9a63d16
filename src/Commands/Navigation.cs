/*
 * Moves the shape selection to the nearest visible shape in one of four directions. Each call
 * reads the selected shape, scores every other visible shape on the current slide, selects the
 * lowest score and remembers the chosen shape id with an anchor point. Anchor and axis persist
 * between calls in static fields, so repeated presses along one axis measure alignment against the
 * starting shape's center instead of drifting with each hop.
 */
using System;
using O = Microsoft.Office.Core;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Alt+Arrow: jump the selection to the visually-nearest shape in that
    /// direction. Once you've picked a row (or column) by eye, repeated
    /// presses in the same axis stay on that same line. Moving across to a
    /// different row/column re-anchors to the new shape's center.
    /// </summary>
    internal static class Navigation
    {
        /// <summary>
        /// Blocks re-entry while a navigation is running; finally clears it even after an error.
        /// </summary>
        private static bool _busy;
        private static float _anchorX, _anchorY;
        private static int _axis;      // 1=horizontal (Left/Right), 2=vertical (Up/Down)
        /// <summary>
        /// Id of the shape the last call selected, or stayed on when nothing was found; the stored
        /// anchor is reused only while the selection still has this id and the axis matches.
        /// </summary>
        private static int _shapeId;

        private static PPT.Application App => Selection.App;

        public static void SelectLeft() { NavToNearest(180); }
        public static void SelectRight() { NavToNearest(0); }
        public static void SelectUp() { NavToNearest(90); }
        public static void SelectDown() { NavToNearest(270); }

        // direction is degrees CCW with Y down-up: 0=right, 90=up, 180=left, 270=down.
        private static void NavToNearest(int direction)
        {
            if (_busy) { return; }
            _busy = true;
            try
            {
                PPT.ShapeRange sel = Selection.Shapes();
                // Selection.Shapes() prefers the inline-picture wrapper when one is present,
                // which has no .Left/.Top/.Width/.Height. Fall back to the text range's ShapeRange.
                if (sel == null)
                {
                    try
                    {
                        if (App.ActiveWindow.Selection.Type == PPT.PpSelectionType.ppSelectionText)
                        {
                            sel = App.ActiveWindow.Selection.ShapeRange;
                        }
                    }
                    catch { }
                }
                if (sel == null) { return; }
                // Only the first selected shape is used as the starting point.
                PPT.Shape src = sel[1];

                float curLeft = src.Left, curTop = src.Top;
                float curRight = src.Left + src.Width, curBottom = src.Top + src.Height;
                float cx = src.Left + src.Width / 2f, cy = src.Top + src.Height / 2f;
                int id = src.Id;

                int axis = (direction == 0 || direction == 180) ? 1 : 2;
                float anchorX, anchorY;
                // Example: pressing Right twice along a row keeps the first shape's center Y as
                // the anchor; switching to Down, or selecting another shape by hand, re-anchors at
                // the current center.
                if (_axis == axis && _shapeId == id)
                {
                    anchorX = _anchorX; anchorY = _anchorY;
                }
                else
                {
                    anchorX = cx; anchorY = cy;
                    _anchorX = anchorX; _anchorY = anchorY; _axis = axis;
                }

                PPT.Slide slide = Selection.CurrentSlide();
                if (slide == null) { return; }

                PPT.Shape best = null;
                float bestScore = 1e15f;
                int total = slide.Shapes.Count;
                for (int i = 1; i <= total; i++)
                {
                    PPT.Shape c;
                    try
                    {
                        c = slide.Shapes[i];
                        if (c.Id == id || c.Visible != O.MsoTriState.msoTrue) { continue; }
                    }
                    catch { continue; }

                    float oLeft = c.Left, oTop = c.Top;
                    float oRight = c.Left + c.Width, oBottom = c.Top + c.Height;
                    float ox = c.Left + c.Width / 2f, oy = c.Top + c.Height / 2f;

                    // Whether a candidate lies in the direction is decided from center offsets
                    // relative to the current center, not from the anchor.
                    float dx = ox - cx, dy = oy - cy;
                    bool inDirection = false;
                    float primary = 0f, secondary = 0f;
                    switch (direction)
                    {
                        case 0:   // right
                            // primary is the edge gap along the axis, zero when the shapes
                            // overlap; secondary is how far the anchor line falls outside the
                            // candidate's span across the axis, zero when the line crosses it.
                            if (dx > 0) { primary = Math.Max(0f, oLeft - curRight); secondary = anchorY < oTop ? oTop - anchorY : (anchorY > oBottom ? anchorY - oBottom : 0f); inDirection = true; }
                            break;
                        case 180: // left
                            if (dx < 0) { primary = Math.Max(0f, curLeft - oRight); secondary = anchorY < oTop ? oTop - anchorY : (anchorY > oBottom ? anchorY - oBottom : 0f); inDirection = true; }
                            break;
                        case 90:  // up
                            if (dy < 0) { primary = Math.Max(0f, curTop - oBottom); secondary = anchorX < oLeft ? oLeft - anchorX : (anchorX > oRight ? anchorX - oRight : 0f); inDirection = true; }
                            break;
                        case 270: // down
                            if (dy > 0) { primary = Math.Max(0f, oTop - curBottom); secondary = anchorX < oLeft ? oLeft - anchorX : (anchorX > oRight ? anchorX - oRight : 0f); inDirection = true; }
                            break;
                    }
                    if (!inDirection) { continue; }
                    // Misalignment weighs eight times the gap: moving right, a shape 20 points
                    // away that the anchor line crosses scores 20 and beats one 5 points away but
                    // 10 points off the line, which scores 5 + 80 = 85.
                    float score = primary + secondary * 8f;
                    if (score < bestScore) { bestScore = score; best = c; }
                }

                if (best != null)
                {
                    try
                    {
                        best.Select(O.MsoTriState.msoTrue);
                        _shapeId = best.Id;
                    }
                    catch { }
                }
                else
                {
                    // Keeping the current id when nothing lies in that direction lets the next
                    // press on the same axis keep the existing anchor.
                    _shapeId = id;
                }
                Keyboard.KeyboardHook.SkipNextDismiss = true;
            }
            catch (Exception ex)
            {
                Log.Error("NavToNearest", ex);
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
