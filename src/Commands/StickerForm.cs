/*
 * A modeless PowerPoint dialog and a helper that together stamp short text labels along the bottom
 * edge of the current slide. ShowSticker keeps one dialog alive through the static _open field and
 * owns it by the PowerPoint window when one is found. Typed text, sent by the Insert button or
 * Enter, and the three fixed link labels all go to Sticker.InsertStickerOnSlide. That method adds
 * a 10 pt bold, underlined, black textbox with no line or fill, then selects it. Each inserted
 * shape is named with the "Sticker_" prefix, and later inserts scan for that prefix to place the
 * next one to the right.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Font = System.Drawing.Font;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// Modeless "Insert Sticker" dialog: type a label (Insert) or click a saved
    /// option's link (draft / preliminary / illustrative) to stamp a bottom-bold-
    /// underlined sticker on the current slide right of existing stickers.
    /// Owned by PowerPoint so it behaves like the other shortcut panels instead
    /// of trapping PowerPoint.
    /// </summary>
    internal sealed class StickerForm : Form
    {
        /// <summary>
        /// Holds the live dialog, if any. FormClosed clears it only while it still points at the
        /// closing form, so a newer instance is never dropped.
        /// </summary>
        private static StickerForm _open;
        private readonly TextBox _box;

        private StickerForm()
        {
            Text            = "Insert Sticker";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // Falls back to 96 DPI if CreateGraphics fails. For example, at 96 DPI k is 1.333, so
            // the 300 by 210 client area becomes 400 by 280 pixels.
            float dpi = 96f;
            try { using (var g = CreateGraphics()) dpi = g.DpiX; } catch { }
            float k = dpi / 72f;                     // points -> pixels
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size((int)(300f * k), (int)(210f * k));

            var title = new Label
            {
                Text = "Insert Sticker", Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Left = P(15f, k), Top = P(15f, k), Width = P(200f, k), Height = P(21f, k),
            };
            var sub = new Label
            {
                Text = "Insert Sticker", Left = P(15f, k), Top = P(41f, k), Width = P(150f, k), Height = P(15f, k),
            };

            _box = new TextBox { Left = P(15f, k), Top = P(59f, k), Width = P(180f, k), Height = P(20f, k) };
            var insertBtn = new Button
            {
                Text = "Insert", Left = P(201f, k), Top = P(59f, k), Width = P(75f, k), Height = P(20f, k),
            };
            var saved = new Label
            {
                Text = "Insert Saved Sticker", Left = P(15f, k), Top = P(86f, k), Width = P(200f, k), Height = P(15f, k),
            };

            string[] names = { "Draft", "Preliminary", "Illustrative" };
            var rows = new Control[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // A fresh local is declared on each pass, so each link's handler captures its own
                // name.
                string n = names[i];
                var link = new LinkLabel
                {
                    Text = n, Left = P(15f, k), Top = P(106 + i * 20, k),
                    Width = P(150f, k), Height = P(18f, k),
                    LinkBehavior = LinkBehavior.HoverUnderline,
                };
                // The bool result is ignored, so a failed insert gives no feedback here.
                link.LinkClicked += (s, e) => Sticker.InsertStickerOnSlide(n);
                rows[i] = link;
            }

            insertBtn.Click += (s, e) => InsertTyped();
            _box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true; e.SuppressKeyPress = true;   // no ding
                    InsertTyped();
                }
            };

            Controls.AddRange(new Control[] { title, sub, _box, insertBtn, saved });
            Controls.AddRange(rows);

            FormClosed += (s, e) => { if (ReferenceEquals(_open, this)) _open = null; };
        }

        /// <summary>
        /// Rounds to the nearest pixel. For example, 15 pt at k = 1.333 gives 20 px.
        /// </summary>
        private static int P(float pt, float k) { return (int)Math.Round(pt * k); }

        private void InsertTyped()
        {
            // Text that is empty or only whitespace does nothing and is left in the box. Otherwise
            // the box is cleared whether or not the insert succeeded.
            string t = _box.Text.Trim();
            if (t.Length == 0) return;
            Sticker.InsertStickerOnSlide(t);
            _box.Text = "";
        }

        public static void ShowSticker()
        {
            // Errors while creating or showing the dialog are logged and reported as a warning
            // inside the posted delegate, not thrown to the caller.
            MainThread.Post(delegate
            {
                try
                {
                    // Brings the existing dialog forward instead of opening a second one.
                    if (_open != null && !_open.IsDisposed) { _open.Activate(); return; }
                    _open = new StickerForm();
                    var owner = Ui.PowerPointWindow;
                    if (owner != null) _open.Show(owner); else _open.Show();
                }
                catch (Exception ex)
                {
                    Log.Error("StickerForm", ex);
                    Ui.Warn("Could not open Insert Sticker dialog.\r\n\r\n" + ex.Message, "ObdeTor");
                }
            });
        }
    }

    internal static class Sticker
    {
        /// <summary>Stamps a bottom-bold-underlined sticker on the current slide, to the
        /// right of existing stickers, selects it.</summary>
        public static bool InsertStickerOnSlide(string stickerText)
        {
            try
            {
                var slide = Selection.CurrentSlide();
                // With no current slide, nothing is inserted and the method returns false.
                if (slide == null) return false;
                float slideH = Connect.App.ActivePresentation.PageSetup.SlideHeight;
                // x starts at a 20 pt margin, and each "Sticker_" shape pushes x to its right edge
                // plus a 20 pt gap. For example, stickers spanning 20–80 and 100–150 give x = 170.
                // A shape whose Name throws counts as unnamed.
                float x = 20f;
                foreach (Shape existing in slide.Shapes)
                {
                    string n = ""; try { n = existing.Name ?? ""; } catch { }
                    if (n.StartsWith("Sticker_", StringComparison.Ordinal) && existing.Left + existing.Width + 20f > x)
                        x = existing.Left + existing.Width + 20f;
                }
                // Starts as a 10 by 10 box. Autosize, set below, then grows it to fit the text.
                Microsoft.Office.Interop.PowerPoint.Shape box = slide.Shapes.AddTextbox(
                    MsoTextOrientation.msoTextOrientationHorizontal, x, slideH - 40f, 10f, 10f);
                box.Name = "Sticker_" + stickerText + "_" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);

                TextFrame tf = box.TextFrame;
                tf.AutoSize = PpAutoSize.ppAutoSizeShapeToFitText;
                tf.WordWrap = MsoTriState.msoFalse;
                tf.MarginLeft = 0f; tf.MarginRight = 0f; tf.MarginTop = 0f; tf.MarginBottom = 0f;
                tf.TextRange.Text            = stickerText;
                tf.TextRange.Font.Size       = 10f;
                tf.TextRange.Font.Bold       = MsoTriState.msoTrue;
                tf.TextRange.Font.Underline  = MsoTriState.msoTrue;
                tf.TextRange.Font.Color.RGB  = 0;
                // The top can only be set after the text gives the box its height. This puts the
                // bottom edge 10 pt above the slide's bottom. For example, on a 540 pt slide a 14
                // pt tall box gets Top = 516.
                box.Top = slideH - box.Height - 10f;
                box.Line.Visible = MsoTriState.msoFalse;
                box.Fill.Visible = MsoTriState.msoFalse;
                box.Select(MsoTriState.msoTrue);
                return true;
            }
            catch (Exception ex)
            {
                // Any COM failure returns false. A textbox added before the failure stays on the
                // slide.
                Log.Error("InsertStickerOnSlide", ex);
                return false;
            }
        }
    }
}
