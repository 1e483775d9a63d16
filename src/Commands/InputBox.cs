/*
 * Shows a modal text-entry dialog with a prompt, a text box and OK and Cancel buttons, owned by
 * the PowerPoint window, and returns the typed text. The dialog is built and disposed within each
 * call to Show.
 */
namespace ObdeTor.Addin.Commands;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Replacement for VB's InputBox, as a real dialog parented to the PowerPoint window.</summary>
internal sealed class InputBoxForm : Form
{
    private readonly TextBox _box;

    private InputBoxForm(string prompt, string title, string defaultText)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(380, 130);

        var lbl = new Label { Left = 12, Top = 12, Width = 356, Height = 44, Text = prompt, AutoEllipsis = false };
        _box = new TextBox { Left = 12, Top = 62, Width = 356, Text = defaultText ?? "" };
        var ok = new Button { Text = "OK", Left = 206, Top = 94, Width = 78, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 290, Top = 94, Width = 78, DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { lbl, _box, ok, cancel });
        // Enter triggers OK and Esc triggers Cancel through these properties.
        AcceptButton = ok;
        CancelButton = cancel;
        _box.SelectAll();
    }

    /// <summary>Returns the entered text, or "" if cancelled.</summary>
    public static string Show(string prompt, string title, string defaultText)
    {
        using var form = new InputBoxForm(prompt, title, defaultText);
        // Cancelling and confirming an empty box both return "", so callers cannot tell them
        // apart.
        return form.ShowDialog(Ui.PowerPointWindow) == DialogResult.OK ? form._box.Text : "";
    }
}
