using System;
using System.Windows.Forms;

namespace ObdeTor.Addin.Commands
{
    // Message and input dialogs, owned by the PowerPoint window.
    internal static class Ui
    {
        // forms owned by PowerPoint stay modal to it and pop to the front;
        // an unowned form would open behind the PowerPoint window
        private sealed class Owner : IWin32Window
        {
            /// <summary>
            /// Only wraps the handle; nothing here frees or changes the window.
            /// </summary>
            private readonly IntPtr _h;
            public Owner(IntPtr h) { _h = h; }
            public IntPtr Handle { get { return _h; } }
        }

        // PowerPoint's window, passed as the owner of every dialog.
        public static IWin32Window PowerPointWindow
        {
            get
            {
                // Reading HWND can throw when PowerPoint has no usable window; null then lets the
                // dialog show without an owner.
                try { return new Owner(new IntPtr(Connect.App.HWND)); }
                catch { return null; }
            }
        }

        public static void Info(string text, string title = "ObdeTor")
        {
            MessageBox.Show(PowerPointWindow, text, title,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Warn(string text, string title = "ObdeTor")
        {
            MessageBox.Show(PowerPointWindow, text, title,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Returns "" when cancelled, else the entered text.
        public static string InputBox(string prompt, string title, string defaultText)
        {
            return InputBoxForm.Show(prompt, title, defaultText);
        }

        public static bool YesNo(string text, string title = "ObdeTor",
                                 bool defaultNo = false, MessageBoxIcon icon = MessageBoxIcon.Question)
        {
            // With defaultNo, No is the default button, so pressing Enter declines.
            DialogResult r = MessageBox.Show(PowerPointWindow, text, title, MessageBoxButtons.YesNo,
                icon, defaultNo ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1);
            return r == DialogResult.Yes;
        }
    }
}
