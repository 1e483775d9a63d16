/*
 * Aligns the selected shapes with one of six edge or center commands. It uses PowerPoint's own
 * ShapeRange.Align, or, when the align-to-first setting is on and several shapes are selected,
 * moves each shape after the first to the first shape's edge or center. Each press opens a new
 * undo entry, captures the selection, aligns, then restores the selection. The anchor setting is
 * read lazily from DeckKeys and cached in static fields, and ToggleAnchor flips and persists it.
 */
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using ObdeTor.Addin.Settings;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Alignment of the selected shapes plus the persisted align-anchor
    /// ("Align to first" vs selection bounds) toggle.
    /// </summary>
    internal static class Align
    {
        /// <summary>
        /// Settings key under which the anchor choice is stored as "1" or "0".
        /// </summary>
        private const string AlignToFirstValue = "AlignToFirst";

        private static bool _alignToFirst;
        /// <summary>
        /// Set once the cache holds either the stored setting or a value written by
        /// SetAlignToFirst, so the settings store is read at most once.
        /// </summary>
        private static bool _alignToFirstLoaded;
        private static bool _toggleBusy;

        // ---- Alignment ---------------------------------------------------------------

        public static void Left() { Run(MsoAlignCmd.msoAlignLefts); }
        public static void Right() { Run(MsoAlignCmd.msoAlignRights); }
        public static void Top() { Run(MsoAlignCmd.msoAlignTops); }
        public static void Bottom() { Run(MsoAlignCmd.msoAlignBottoms); }
        public static void Middle() { Run(MsoAlignCmd.msoAlignMiddles); }
        public static void Center() { Run(MsoAlignCmd.msoAlignCenters); }

        private static void Run(MsoAlignCmd cmd)
        {
            // A fresh undo step per press.
            Selection.App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            // With no shape selection the method returns here, after the undo entry has already
            // been opened.
            if (sr == null) return;
            // Restore the selection after aligning.
            List<int> sel = Selection.Capture();
            AlignShapes(sr, cmd);
            Selection.Restore(sel);
        }

        // One Align call for the whole range, or, when align-to-first is on and 2+
        // shapes are selected, move every OTHER shape to the first shape's edge/center.
        private static void AlignShapes(ShapeRange sr, MsoAlignCmd cmd)
        {
            if (sr.Count > 1 && AlignToFirstEnabled())
            {
                AlignToFirstShape(sr, cmd);
                return;
            }
            // A lone shape has no selection bounds to align within, so it is aligned relative to
            // the slide (msoTrue); two or more shapes align within their combined bounds.
            sr.Align(cmd, sr.Count == 1 ? MsoTriState.msoTrue : MsoTriState.msoFalse);
        }

        // shapeRange[1] is the reference shape.
        private static void AlignToFirstShape(ShapeRange sr, MsoAlignCmd cmd)
        {
            // The reference geometry is read before anything moves, so a failure here leaves every
            // shape untouched.
            float refL, refT, refW, refH;
            try
            {
                refL = sr[1].Left;
                refT = sr[1].Top;
                refW = sr[1].Width;
                refH = sr[1].Height;
            }
            catch { return; }

            // Starts at 2 because ShapeRange is 1-based and index 1 is the anchor. Each shape has
            // its own try, so one that rejects the move is skipped and the rest still align.
            for (int i = 2; i <= sr.Count; i++)
            {
                try
                {
                    Shape s = sr[i];
                    switch (cmd)
                    {
                        case MsoAlignCmd.msoAlignLefts: s.Left = refL; break;
                        // With anchor Left 100 and Width 200 and a shape 50 wide, Left becomes 100
                        // + (200 - 50) / 2 = 175.
                        case MsoAlignCmd.msoAlignCenters: s.Left = refL + (refW - s.Width) / 2f; break;
                        case MsoAlignCmd.msoAlignRights: s.Left = refL + refW - s.Width; break;
                        case MsoAlignCmd.msoAlignTops: s.Top = refT; break;
                        case MsoAlignCmd.msoAlignMiddles: s.Top = refT + (refH - s.Height) / 2f; break;
                        // With anchor Top 40 and Height 60 and a shape 20 high, Top becomes 40 +
                        // 60 - 20 = 80, so both bottom edges sit at 100.
                        case MsoAlignCmd.msoAlignBottoms: s.Top = refT + refH - s.Height; break;
                    }
                }
                catch { }
            }
        }

        // ---- Align-to-first toggle ---------------------------------------------------

        // Loaded once from the settings, then cached.
        public static bool AlignToFirstEnabled()
        {
            if (!_alignToFirstLoaded)
            {
                // Any stored value other than "1", including an absent one, counts as off.
                _alignToFirst = DeckKeys.Read(AlignToFirstValue) == "1";
                _alignToFirstLoaded = true;
            }
            return _alignToFirst;
        }

        private static void SetAlignToFirst(bool on)
        {
            // Marking the cache as loaded keeps a later AlignToFirstEnabled call from replacing
            // the new value with the stored one.
            _alignToFirst = on;
            _alignToFirstLoaded = true;
            DeckKeys.Write(AlignToFirstValue, on ? "1" : "0");
        }

        // Inverts and shows the new state. Re-entrancy guarded.
        public static void ToggleAnchor()
        {
            // A call that arrives while another is still inside the try, including while Ui.Info
            // is showing, returns without flipping the setting again.
            if (_toggleBusy) return;
            _toggleBusy = true;
            try
            {
                // Reading through AlignToFirstEnabled makes the first toggle invert the stored
                // value rather than the field's default false.
                SetAlignToFirst(!AlignToFirstEnabled());
                Ui.Info(_alignToFirst
                    ? "ObdeTor: Align anchor = first selected shape"
                    : "ObdeTor: Align anchor = selection bounds", "ObdeTor");
            }
            finally
            {
                _toggleBusy = false;
            }
        }
    }
}
