/*
 * Modal dialog that shows a license status text, lets the user toggle sharing of anonymous
 * shortcut counts, and reports which action was chosen. Ask builds the form, shows it owned by the
 * PowerPoint window and returns Result after it closes.
 */
using System.Drawing;
using System.Windows.Forms;
using O = Microsoft.Office.Core;

namespace ObdeTor.Addin.Commands
{
    /// <summary>License status dialog; the checkbox carries the
    /// anonymous-stats consent.</summary>
    internal sealed class LicenseForm : Form
    {
        public enum Choice { Close, SignOut, EnterKey }
        /// <summary>
        /// Set only when the action button is clicked, so closing any other way returns Close, the
        /// enum's default value.
        /// </summary>
        public Choice Result;

        private LicenseForm(string status, bool licensed)
        {
            Text = "ObdeTor license";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;            // crisp at 125/150%
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(440, 168);

            Label info = new Label { Left = 14, Top = 14, Width = 412, Height = 58, Text = status };
            CheckBox share = new CheckBox
            {
                Left = 14, Top = 80, Width = 412, Height = 22,
                Text = "Share anonymous shortcut counts (daily totals per command, nothing else)",
                Checked = Keyboard.Counts.ShareCounts == "yes",
            };
            // The consent is saved as soon as the box changes, however the dialog is closed
            // afterwards.
            share.CheckedChanged += delegate { Keyboard.Counts.SetShare(share.Checked); };

            Button action = new Button
            {
                Text = licensed ? "Sign out of this PC" : "Enter license key",
                Left = 14, Top = 126, Width = 150, Height = 28,
            };
            action.Click += delegate
            {
                // The one action button means sign out when licensed and key entry otherwise.
                Result = licensed ? Choice.SignOut : Choice.EnterKey;
                DialogResult = DialogResult.OK;
                Close();
            };
            Button close = new Button
            {
                Text = "Close", Left = 346, Top = 126, Width = 80, Height = 28, DialogResult = DialogResult.Cancel,
            };
            Controls.AddRange(new Control[] { info, share, action, close });
            CancelButton = close;
            // Enter and Escape both close the dialog without choosing an action.
            AcceptButton = close;
        }

        public static Choice Ask(string status, bool licensed)
        {
            // The using block disposes the form only after its Result has been read.
            using (LicenseForm form = new LicenseForm(status, licensed))
            {
                form.ShowDialog(Ui.PowerPointWindow);
                return form.Result;
            }
        }
    }
}
