/*
 * Keeps one shape's position and size in static fields shared by the three methods, so a paste
 * does nothing until CopyPosition has stored a value. Each paste starts a new undo entry and then
 * works on the current selection, whose shapes are indexed from 1.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Copy the selection's position and size to paste onto another one.
    /// </summary>
    internal static class Position
    {
        static bool _stored;
        static float _left, _top, _width, _height;

        public static void CopyPosition()
        {
            var sel = Selection.Shapes();
            if (sel == null) return;
            // With several shapes selected, only the first one's box is stored.
            _left = sel[1].Left; _top = sel[1].Top;
            _width = sel[1].Width; _height = sel[1].Height;
            _stored = true;
        }

        public static void PastePosition()
        {
            if (!_stored) return;
            Selection.App.StartNewUndoEntry();
            var sel = Selection.Shapes();
            if (sel == null) return;
            if (sel.Count == 1)
            {
                sel[1].Left = _left;
                sel[1].Top = _top;
                return;
            }
            // Several shapes keep their own arrangement: they all move by the distance that
            // brings their common top-left corner to the stored spot.
            var minL = sel[1].Left;
            var minT = sel[1].Top;
            for (var i = 2; i <= sel.Count; i++)
            {
                if (sel[i].Left < minL) minL = sel[i].Left;
                if (sel[i].Top < minT) minT = sel[i].Top;
            }
            // Example: stored corner (100, 50), shapes at (30, 40) and (60, 20); the minima are
            // (30, 20), so dx = 70 and dy = 30, and the shapes land at (100, 70) and (130, 50).
            var dx = _left - minL;
            var dy = _top - minT;
            for (var i = 1; i <= sel.Count; i++)
            {
                sel[i].Left = sel[i].Left + dx;
                sel[i].Top = sel[i].Top + dy;
            }
        }

        public static void PasteSize()
        {
            if (!_stored) return;
            Selection.App.StartNewUndoEntry();
            var sel = Selection.Shapes();
            if (sel == null) return;
            for (var i = 1; i <= sel.Count; i++)
            {
                try
                {
                    var shape = sel[i];
                    // Groups keep their size.
                    if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup) continue;
                    var prevLock = shape.LockAspectRatio;
                    // The aspect lock is lifted so width and height both take the stored values,
                    // then put back as it was.
                    shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                    shape.Width = _width;
                    shape.Height = _height;
                    shape.LockAspectRatio = prevLock;
                }
                catch { }
            }
        }
    }
}
