using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ObdeTor.Addin.Commands
{
    /// <summary>
    /// One-time opt-in ask for sharing anonymous usage counts. Every button reports
    /// back through the callbacks passed in.
    /// </summary>
    internal sealed class AskForm : Form
    {
        /// <summary>
        /// This is set only by the two buttons. Escape or the title-bar close leaves it false.
        /// </summary>
        private bool _answered;

        private AskForm(Action onShare, Action onNo, Action onClosed)
        {
            Text = "Help decide what we build next?";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(420, 150);
            // Key events reach the form before the focused control, which lets Escape and Tab be
            // handled here.
            KeyPreview = true;

            var body = new Label
            {
                Left = 14, Top = 14, Width = 392, Height = 66,
                Text = "Share anonymous daily counts of which ObdeTor commands you use. Counts only: never other keys, never anything from your slides. You can turn it off with Ctrl+Alt+Shift+L.",
            };
            var about = new LinkLabel
            {
                Left = 14, Top = 86, Width = 220, Height = 18,
                Text = "What we collect (privacy page)", TabIndex = 2,
            };
            about.LinkClicked += (s, e) => { try { Process.Start("https://deckhelper.example/privacy.html"); } catch (Exception ex) { Log.Error("privacy link", ex); } };
            var share = new Button { Text = "Share counts", Left = 196, Top = 112, Width = 104, Height = 26, TabIndex = 0 };
            var no = new Button { Text = "No thanks", Left = 308, Top = 112, Width = 98, Height = 26, TabIndex = 1 };
            // The flag is set before Close so that FormClosed does not also fire onClosed. A
            // throwing callback is logged, and the form still closes.
            share.Click += (s, e) => { _answered = true; try { onShare(); } catch (Exception ex) { Log.Error("AskForm share", ex); } Close(); };
            no.Click += (s, e) => { _answered = true; try { onNo(); } catch (Exception ex) { Log.Error("AskForm no", ex); } Close(); };
            Controls.AddRange(new Control[] { body, about, share, no });
            // Closing without an answer falls through to the defer-for-later path.
            FormClosed += (s, e) => { if (!_answered) { try { onClosed(); } catch (Exception ex) { Log.Error("AskForm closed", ex); } } };
            // No button starts focused.
            Shown += (s, e) => { ActiveControl = null; };
            // Escape closes; Tab/Shift+Tab move focus by hand.
            KeyDown += (s, e) =>
            {
                // This goes through Close with no answer recorded, so it counts as a deferral.
                if (e.KeyCode == Keys.Escape) { e.Handled = true; e.SuppressKeyPress = true; Close(); }
                else if (e.KeyCode == Keys.Tab)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    // Tab moves focus forward and Shift+Tab moves it back. Only tab stops are
                    // visited, and focus wraps at the ends.
                    SelectNextControl(ActiveControl, !e.Shift, true, true, true);
                }
            };
        }

        // Shows it owned by the PowerPoint window when there is one.
        public static void ShowModeless(Action onShare, Action onNo, Action onClosed)
        {
            // Show returns at once, so the answer arrives only through the callbacks.
            var f = new AskForm(onShare, onNo, onClosed);
            var owner = Ui.PowerPointWindow;
            if (owner != null) f.Show(owner);
            else f.Show();
        }
    }
}
