using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Commands
{
    internal static class Selection
    {
        public static Microsoft.Office.Interop.PowerPoint.Application App { get { return Connect.App; } }

        /// <summary>The selected slide shapes when a shape (range) is selected;
        /// null when the selection is text or there is no selection.</summary>
        public static ShapeRange Shapes()
        {
            try
            {
                DocumentWindow win = App.ActiveWindow;
                // A text selection is rejected here even though it also exposes a ShapeRange.
                if (win != null && win.Selection.Type == PpSelectionType.ppSelectionShapes)
                    return win.Selection.ShapeRange;
            }
            catch { }
            return null;
        }

        public static Slide CurrentSlide()
        {
            // View.Slide can throw in views without a current slide, and the cast yields null for
            // a non-Slide object.
            try { return App.ActiveWindow.View.Slide as Slide; }
            catch { return null; }
        }

        /// <summary>
        /// Every text-bearing shape in the selection, with groups expanded to their
        /// text-bearing leaves (depth-first; groups OF groups included).
        /// </summary>
        public static List<Shape> TextLeaves(ShapeRange sr)
        {
            List<Shape> list = new List<Shape>();
            if (sr == null) return list;
            for (int i = 1; i <= sr.Count; i++)
                AddTextLeaves(sr[i], list);
            return list;
        }

        private static void AddTextLeaves(Shape s, List<Shape> list)
        {
            // A failure on one shape or group drops only that subtree; siblings are still visited.
            try
            {
                if (s.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    GroupShapes items = s.GroupItems;
                    for (int i = 1; i <= items.Count; i++)
                        AddTextLeaves(items[i], list);
                }
                else if (s.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                    list.Add(s);
            }
            catch { }
        }

        /// <summary>Capture the selected shape Ids (by ID, not index) before a change,
        /// so the selection can be re-applied to surviving shapes.</summary>
        public static List<int> Capture()
        {
            List<int> ids = new List<int>();
            try
            {
                // ShapeRange throws when the selection holds no shapes. The catch then returns
                // whatever ids were collected, possibly none.
                ShapeRange sr = App.ActiveWindow.Selection.ShapeRange;
                if (sr != null)
                    for (int i = 1; i <= sr.Count; i++) ids.Add(sr[i].Id);
            }
            catch { }
            return ids;
        }

        /// <summary>Re-select by id against the CURRENT slide's shapes (no-op if none survive).</summary>
        public static void Restore(List<int> ids)
        {
            if (ids == null || ids.Count == 0) return;
            try
            {
                Slide s = CurrentSlide();
                if (s == null) return;
                List<object> idx = new List<object>();
                int n = s.Shapes.Count;
                // Ids whose shape no longer exists on the slide are skipped. The range follows the
                // captured id order.
                foreach (int id in ids)
                    for (int i = 1; i <= n; i++)
                        if (s.Shapes[i].Id == id) { idx.Add(i); break; }
                if (idx.Count == 0) return;
                // Range expects a variant array of 1-based indices, so the indices are boxed into
                // a List<object> rather than kept as ints.
                s.Shapes.Range(idx.ToArray()).Select(Microsoft.Office.Core.MsoTriState.msoTrue);
                ObdeTor.Addin.Keyboard.KeyboardHook.SkipNextDismiss = true;
            }
            catch (Exception ex) { Log.Error("Selection.Restore", ex); }
        }
    }
}
