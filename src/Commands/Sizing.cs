using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin.Commands
{
    internal static class Sizing
    {
        // Force all selected shapes to the first shape's width AND height.
        public static void MakeSameSize()
        {
            // The undo entry is opened before the early return, so every resize below falls into
            // one undo step.
            Selection.App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null || sr.Count < 2) return;
            // The selection is captured before any size change and restored after the loop.
            List<int> ids = Selection.Capture();
            // The first shape in the range is the reference; the collection is 1-based, so the
            // loop starts at 2.
            float w = sr[1].Width, h = sr[1].Height;
            for (int i = 2; i <= sr.Count; i++)
            {
                // Unlocked while sized: with a locked aspect ratio the height would rescale the width.
                MsoTriState locked = sr[i].LockAspectRatio;
                sr[i].LockAspectRatio = MsoTriState.msoFalse;
                sr[i].Width = w;
                sr[i].Height = h;
                sr[i].LockAspectRatio = locked;
            }
            Selection.Restore(ids);
        }

        // Equalize HEIGHT only, to the first shape. (Width left alone.)
        public static void MakeSameHeight()
        {
            Selection.App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null || sr.Count < 2) return;
            List<int> ids = Selection.Capture();
            float h = sr[1].Height;
            // The aspect lock is left as it is here, so a locked shape also rescales its width.
            for (int i = 2; i <= sr.Count; i++) sr[i].Height = h;
            Selection.Restore(ids);
        }

        // Equalize WIDTH only, to the first shape. (Height left alone.)
        public static void MakeSameWidth()
        {
            Selection.App.StartNewUndoEntry();
            ShapeRange sr = Selection.Shapes();
            if (sr == null || sr.Count < 2) return;
            List<int> ids = Selection.Capture();
            float w = sr[1].Width;
            for (int i = 2; i <= sr.Count; i++) sr[i].Width = w;
            Selection.Restore(ids);
        }
    }
}
