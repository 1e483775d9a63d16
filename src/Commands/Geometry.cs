using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using ObdeTor.Addin.Keyboard;

namespace ObdeTor.Addin.Commands
{
    /// <summary>Arrangement and geometry commands.</summary>
    internal static class Geometry
    {
        private static Application App { get { return Selection.App; } }

        // ---- Distribute ----------------------------------------------------

        public static void DistributeVertically()
        {
            Distribute(MsoDistributeCmd.msoDistributeVertically);
        }

        public static void DistributeHorizontally()
        {
            Distribute(MsoDistributeCmd.msoDistributeHorizontally);
        }

        private static void Distribute(MsoDistributeCmd cmd)
        {
            App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            // With two shapes the outer ones define the span, and nothing lies between them. The
            // undo entry above is opened even when this returns.
            if (sr == null || sr.Count < 3) return;   // need at least 3 shapes to distribute
            List<int> ids = Selection.Capture();
            // msoFalse spaces the shapes within their own outer span, not across the slide.
            sr.Distribute(cmd, MsoTriState.msoFalse);  // Distribute evenly (not relative to slide)
            Selection.Restore(ids);
        }

        // ---- Textbox / autoshape -------------------------------------------

        public static void InsertTextbox()
        {
            App.StartNewUndoEntry();
            Slide slide = Selection.CurrentSlide();
            if (slide == null) return;

            float left = 14.4f;     // default x, 0.2 inch from left edge
            float top = 100f;       // default y
            float prevBottom = -1f; // bottom edge of lowest matching textbox, if any

            int count = slide.Shapes.Count;
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    Shape s = slide.Shapes[i];
                    if (s.Type != MsoShapeType.msoTextBox) continue;
                    // The tolerance is 1 pt. 319.68 is the width given to boxes created below, so
                    // repeated use stacks new boxes under earlier ones.
                    if (Math.Abs(s.Width - 319.68f) >= 1f) continue;     // Standard "Text" textbox width
                    // Ties keep the earliest box found, since an equal bottom is skipped.
                    if (s.Top + s.Height <= prevBottom) continue;        // keep only the lowest one found so far
                    prevBottom = s.Top + s.Height;
                    left = s.Left;
                }
                catch { }
            }

            // -1 means none was found. A box whose bottom is at or above the slide top is treated
            // the same way.
            if (prevBottom > 0) top = prevBottom + GapDefaultPts;

            Shape tb = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, left, top, 319.68f, 19.44f);
            tb.TextFrame.WordWrap = MsoTriState.msoTrue;
            tb.TextFrame.AutoSize = PpAutoSize.ppAutoSizeShapeToFitText;
            tb.TextFrame.TextRange.Text = "Text";
            tb.TextFrame.TextRange.Font.Size = 16;
            tb.TextFrame.TextRange.Font.Color.RGB = TextCommands.Rgb(0, 0, 0);

            tb.Select(MsoTriState.msoTrue);
            // Selecting the text range after the shape leaves its text selected for typing.
            tb.TextFrame.TextRange.Select();

            // This command intentionally focuses the new text box, so the next
            // keystroke must not dismiss.
            KeyboardHook.SkipNextDismiss = true;
        }

        public static void TextToAutoshape()
        {
            App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null) return;

            for (int i = 1; i <= sr.Count; i++)
            {
                try
                {
                    Shape s = sr[i];
                    if (s.HasTextFrame != MsoTriState.msoTrue) continue;
                    s.AutoShapeType = MsoAutoShapeType.msoShapeRoundedRectangle;
                }
                catch { }
            }

            // Let the next keystroke through without dismissing.
            KeyboardHook.SkipNextDismiss = true;
        }

        public static void AlignAndGroup()
        {
            App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null || sr.Count < 2) return;
            // Centers, then middles: afterwards every shape shares one centre point.
            sr.Align(MsoAlignCmd.msoAlignCenters, MsoTriState.msoFalse);
            sr.Align(MsoAlignCmd.msoAlignMiddles, MsoTriState.msoFalse);
            // If grouping throws, the aligned shapes are selected instead.
            try { sr.Group().Select(MsoTriState.msoTrue); }
            catch { try { sr.Select(MsoTriState.msoTrue); } catch { } }

            // This command ends with the newly grouped shape selected; let the
            // next keystroke through without dismissing.
            KeyboardHook.SkipNextDismiss = true;
        }

        // ---- Close gaps / set gap -----------------------------------------

        /// <summary>
        /// Returns the 1-based indices of the shapes in <paramref name="sr"/>,
        /// sorted by position along the dominant axis. <paramref name="horiz"/>
        /// is true when the whole group spans at least as much horizontally as
        /// vertically (left-to-right ordering); false means top-to-bottom.
        /// </summary>
        private static int[] OrderAlongDominantAxis(ShapeRange sr, out bool horiz)
        {
            int n = sr.Count;
            // Index 0 is unused so the arrays line up with 1-based ShapeRange indices. Each
            // position is read once rather than on every comparison.
            float[] left = new float[n + 1], top = new float[n + 1];
            float[] width = new float[n + 1], height = new float[n + 1];
            for (int i = 1; i <= n; i++)
            {
                Shape s = sr[i];
                left[i] = s.Left; top[i] = s.Top;
                width[i] = s.Width; height[i] = s.Height;
            }

            float x1 = left[1], x2 = left[1] + width[1];
            float y1 = top[1], y2 = top[1] + height[1];
            for (int i = 2; i <= n; i++)
            {
                if (left[i] < x1) x1 = left[i];
                if (left[i] + width[i] > x2) x2 = left[i] + width[i];
                if (top[i] < y1) y1 = top[i];
                if (top[i] + height[i] > y2) y2 = top[i] + height[i];
            }

            // A square overall extent counts as horizontal.
            horiz = (x2 - x1) >= (y2 - y1);

            int[] idx = new int[n + 1];
            for (int i = 1; i <= n; i++) idx[i] = i;
            for (int i = 2; i <= n; i++)
            {
                int key = idx[i];
                int j = i - 1;
                // The comparison is strict, so shapes at equal positions keep their selection
                // order.
                while (j >= 1 && (horiz ? left[idx[j]] : top[idx[j]]) > (horiz ? left[key] : top[key]))
                {
                    idx[j + 1] = idx[j];
                    j--;
                }
                idx[j + 1] = key;
            }
            return idx;
        }

        /// <summary>
        /// Places each consecutive shape (along the dominant axis) at
        /// previous edge + <paramref name="gap"/>. This call neither starts an
        /// undo entry nor restores selection; callers do so themselves.
        /// </summary>
        private static void PlaceAlongAxis(ShapeRange sr, float gap)
        {
            if (sr.Count < 2) return;
            bool horiz;
            int[] idx = OrderAlongDominantAxis(sr, out horiz);
            for (int k = 2; k <= sr.Count; k++)
            {
                try
                {
                    // If a shape fails to move, the next one is placed against its unchanged
                    // position.
                    Shape prev = sr[idx[k - 1]];
                    Shape cur = sr[idx[k]];
                    // prev has already been moved on the previous pass, so each shape follows the
                    // new position of its predecessor. The first shape never moves, and the other
                    // axis is left untouched.
                    if (horiz) cur.Left = prev.Left + prev.Width + gap;
                    else cur.Top = prev.Top + prev.Height + gap;
                }
                catch { }
            }
        }

        public static void CloseGaps()
        {
            App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null || sr.Count < 2) return;
            PlaceAlongAxis(sr, 0f);
        }

        // ---- Set Gap -------------------------------------------------------

        private const float GapDefaultPts = 7.2f;   // 0.1 inch default
        private const float PtsPerInch = 72f;
        /// <summary>
        /// 72 / 2.54. For example, "0.5cm" gives about 14.17 pt.
        /// </summary>
        private const float PtsPerCm = 28.3465f;
        /// <summary>
        /// The separate flag lets 0 be a remembered gap rather than meaning "unset".
        /// </summary>
        private static float _gapPts;        // remembered between uses within one session
        private static bool _gapPtsSet;

        /// <summary>Prevents a second invocation opening a second dialog on top of one that is already open.</summary>
        private static bool _setGapBusy;

        /// <summary>
        /// Parses a Set Gap entry. Accepted suffixes are "in" or a double quote
        /// (inches), "cm" and "pt"; no suffix means points. The number is parsed
        /// with the current culture first, then with the invariant culture as a
        /// fallback.
        /// </summary>
        internal static bool ParseGapEntry(string txt, out float pts)
        {
            pts = 0f;
            float factor = 1f;   // Points: no suffix and "pt" both mean 1 pt each.
            string lower = txt.ToLowerInvariant();
            // The suffix is matched on the lowercased copy, so "IN" and "Cm" are accepted. It is
            // stripped from the original text, and spaces before the suffix are removed by the
            // Trim below.
            if (lower.EndsWith("in")) { factor = PtsPerInch; txt = txt.Substring(0, txt.Length - 2); }
            else if (lower.EndsWith("\"")) { factor = PtsPerInch; txt = txt.Substring(0, txt.Length - 1); }
            else if (lower.EndsWith("cm")) { factor = PtsPerCm; txt = txt.Substring(0, txt.Length - 2); }
            else if (lower.EndsWith("pt")) { txt = txt.Substring(0, txt.Length - 2); }
            txt = txt.Trim();
            if (txt.Length == 0) return false;

            double raw;
            // The dialog default is written in the current culture, so it parses back first.
            // Invariant parsing then accepts a "." decimal in cultures that use ",".
            if (!double.TryParse(txt, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.CurrentCulture, out raw) &&
                !double.TryParse(txt, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out raw))
                return false;

            double result = raw * factor;
            // Casting a larger double to float would give infinity. Negative values pass, which
            // makes shapes overlap.
            if (double.IsInfinity(result) || double.IsNaN(result) || Math.Abs(result) > float.MaxValue)
                return false;
            pts = (float)result;
            return true;
        }

        public static void SetGap()
        {
            // The dialog takes focus; the next keystroke must not dismiss.
            KeyboardHook.SkipNextDismiss = true;

            // The flag is set before this check, so a repeated keystroke while the dialog is open
            // is still not dismissed.
            if (_setGapBusy) return;

            ShapeRange sr = Selection.Shapes();
            if (sr == null || sr.Count < 2) return;

            if (!_gapPtsSet) { _gapPts = GapDefaultPts; _gapPtsSet = true; }
            // Captured before the dialog opens and restored by id after the move.
            List<int> ids = Selection.Capture();
            _setGapBusy = true;
            string input;
            try
            {
                input = Ui.InputBox("Gap between shapes (points; e.g. 7.2 = 0.1 inch)",
                                    "Set Gap", _gapPts.ToString(System.Globalization.CultureInfo.CurrentCulture)).Trim();
            }
            finally
            {
                // Cleared in finally, so an exception from the dialog cannot leave the command
                // blocked.
                _setGapBusy = false;
            }

            try
            {
                if (input.Length == 0) return;
                float gap;
                if (!ParseGapEntry(input, out gap)) return;
                // Negative gaps are allowed but bounded by the slide width, like positive ones.
                if (Math.Abs(gap) > App.ActivePresentation.PageSetup.SlideWidth) return;   // reject an absurd entry
                // Only an accepted entry becomes the next default.
                _gapPts = gap;
                // The undo entry starts only once the entry is accepted and shapes are about to
                // move.
                App.StartNewUndoEntry();
                PlaceAlongAxis(sr, gap);
                Selection.Restore(ids);
            }
            finally
            {
                // Set again after the dialog has closed.
                KeyboardHook.SkipNextDismiss = true;
            }
        }

        // ---- Stretch to Fill ----------------------------------------------

        /// <summary>
        /// Each shape stretches along the dominant axis until it touches the
        /// next one, keeping its near edge fixed. Groups are never stretched
        /// (resizing a group's ShapeRange.Width/Height scales every member).
        /// </summary>
        public static void StretchToFill()
        {
            App.StartNewUndoEntry();

            // The finally block sets the flag even on the early returns.
            try
            {
            ShapeRange sr = Selection.Shapes();
            if (sr == null || sr.Count < 2) return;

            bool horiz;
            int[] idx = OrderAlongDominantAxis(sr, out horiz);

            // The last shape along the axis has nothing to stretch toward, so
            // it is left alone.
            for (int k = 1; k <= sr.Count - 1; k++)
            {
                try
                {
                    Shape cur = sr[idx[k]];
                    if (cur.Type == MsoShapeType.msoGroup) continue;
                    Shape nxt = sr[idx[k + 1]];
                    float extent = horiz ? cur.Width : cur.Height;
                    // Near-edge to near-edge distance, which becomes the new extent. For example,
                    // Left 10, width 50 and next Left 80 give width 70. Shapes only grow, never
                    // shrink.
                    float gap = horiz ? (nxt.Left - cur.Left) : (nxt.Top - cur.Top);
                    if (gap <= extent || extent <= 0) continue;   // already touching/overlapping, or zero-size
                    // Unlock the aspect ratio so only the one dimension changes.
                    MsoTriState prevLock = cur.LockAspectRatio;
                    cur.LockAspectRatio = MsoTriState.msoFalse;
                    if (horiz) cur.Width = gap;
                    else cur.Height = gap;
                    cur.LockAspectRatio = prevLock;
                }
                catch { }
            }
            }
            finally
            {
                // Let the next keystroke through without dismissing.
                KeyboardHook.SkipNextDismiss = true;
            }
        }

        // ---- Straighten Lines ----------------------------------------------

        private const double StraightenTolDeg = 10.0;

        public static void StraightenLines()
        {
            App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null) return;

            for (int i = 1; i <= sr.Count; i++)
            {
                try
                {
                    Shape s = sr[i];
                    if (!IsStraightLine(s)) continue;
                    StraightenLine(s);
                }
                catch { }
            }

            // Let the next keystroke through without dismissing.
            KeyboardHook.SkipNextDismiss = true;
        }

        /// <summary>
        /// True for plain line shapes (msoLine) and unconnected straight connectors.
        /// Elbow/curved connectors are skipped, as are straight connectors that
        /// are glued to anything.
        /// </summary>
        private static bool IsStraightLine(Shape s)
        {
            // If Type cannot be read, the shape is not treated as msoLine.
            MsoShapeType type = default(MsoShapeType);
            try { type = s.Type; } catch { }
            bool connector = false;
            try { connector = (s.Connector == MsoTriState.msoTrue); } catch { }

            bool isLine = (type == MsoShapeType.msoLine);
            if (connector)
            {
                try
                {
                    // For connectors the connector type decides, overriding the msoLine test. Any
                    // error counts as not a line.
                    isLine = (s.ConnectorFormat.Type == MsoConnectorType.msoConnectorStraight);
                    if (isLine && (s.ConnectorFormat.BeginConnected == MsoTriState.msoTrue ||
                                   s.ConnectorFormat.EndConnected == MsoTriState.msoTrue))
                    {
                        isLine = false;
                    }
                }
                catch { isLine = false; }
            }
            return isLine;
        }

        private static void StraightenLine(Shape s)
        {
            float w = s.Width;
            float h = s.Height;
            // A zero-size shape has no direction to straighten.
            if (w <= 0 && h <= 0) return;

            // Slope angle of the box diagonal in degrees, from 0 (flat) to 90 (upright); zero
            // width counts as vertical. For example, w=100 and h=5 give about 2.9 degrees.
            double actual = (w <= 0) ? 90.0 : Math.Atan(h / w) * 180.0 / Math.PI;
            float rot = 0f;
            try { rot = s.Rotation; } catch { }
            // Nearest multiple of 90 degrees. For example, rot=93 gives floor(1.53)=1, so 90;
            // rot=355 gives floor(4.44)=4, so 360, which is then folded to 0.
            float snap = 90f * (float)Math.Floor(rot / 90f + 0.5f);
            if (Math.Abs(rot - snap) > StraightenTolDeg) return;

            // 360 and 0 are the same orientation.
            if (snap >= 360f) snap = 0f;

            bool flipped = false;
            try { flipped = ((s.HorizontalFlip == MsoTriState.msoTrue) != (s.VerticalFlip == MsoTriState.msoTrue)); }
            catch { }
            // A single flip mirrors the slope, so the drawn direction is the rotation minus the
            // angle; two flips cancel out.
            double direction = rot + (flipped ? -actual : actual);
            // The line is changed only when its visible direction is within the tolerance of an
            // axis. Rotation alone is not enough for this test.
            if (Math.Abs(direction - 90.0 * Math.Floor(direction / 90.0 + 0.5)) > StraightenTolDeg) return;

            bool fixH = (actual <= StraightenTolDeg);
            // 80 is the vertical counterpart of the 10-degree horizontal tolerance.
            bool fixV = (actual >= 80.0);
            if (!(fixH || fixV)) return;

            // Nothing to change.
            if (!(fixH && h > 0) && !(fixV && w > 0) && rot == snap) return;

            // Without this, assigning Width/Height proportionally resizes the
            // other dimension too.
            MsoTriState prevLock = MsoTriState.msoFalse;
            try { prevLock = s.LockAspectRatio; } catch { }
            try { s.LockAspectRatio = MsoTriState.msoFalse; } catch { }

            if (fixH && h > 0)
            {
                // The midpoint is kept, so the flattened line sits where the slanted one crossed
                // its centre. For example, Top 100 and h 6 give Top 103.
                float centerY = s.Top + h / 2f;
                bool flattened = true;
                try { s.Height = 0f; }
                catch { flattened = false; }
                if (flattened)
                {
                    try { s.Top = centerY; } catch { }
                }
            }
            else if (fixV && w > 0)
            {
                float centerX = s.Left + w / 2f;
                bool vertical = true;
                try { s.Width = 0f; }
                catch { vertical = false; }
                if (vertical)
                {
                    try { s.Left = centerX; } catch { }
                }
            }

            // Snap the rotation to the nearest multiple of 90 degrees.
            try { if (rot != snap) s.Rotation = snap; } catch { }
            // Restored only after the resize and rotation, which need the lock off.
            try { s.LockAspectRatio = prevLock; } catch { }
        }

        // ---- Z-order -------------------------------------------------------

        public static void BringToFront() { ZOrder(MsoZOrderCmd.msoBringToFront); }
        public static void BringForward() { ZOrder(MsoZOrderCmd.msoBringForward); }
        public static void SendToBack() { ZOrder(MsoZOrderCmd.msoSendToBack); }
        public static void SendBackward() { ZOrder(MsoZOrderCmd.msoSendBackward); }

        private static void ZOrder(MsoZOrderCmd cmd)
        {
            App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null) return;
            // The whole range moves as one, so neighbouring selected shapes keep their order.
            try { sr.ZOrder(cmd); } catch { }

            // Let the next keystroke through without dismissing.
            KeyboardHook.SkipNextDismiss = true;
        }

        // ---- New window -------------------------------------------------------

        public static void NewWindow()
        {
            try { App.ActiveWindow.NewWindow(); } catch { }
        }

        // ---- New slide --------------------------------------------------------

        public static void InsertNewSlide()
        {
            App.StartNewUndoEntry();
            Slide cur = Selection.CurrentSlide();
            if (cur == null) return;

            // The new blank slide goes right after the current one, and the view moves to it.
            int newIndex = cur.SlideIndex + 1;
            App.ActivePresentation.Slides.Add(newIndex, PpSlideLayout.ppLayoutBlank);
            App.ActiveWindow.View.GotoSlide(newIndex);
        }
    }
}
