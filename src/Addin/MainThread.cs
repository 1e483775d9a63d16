using System;
using System.Windows.Forms;

namespace ObdeTor.Addin
{
    /// <summary>
    /// One hidden control created on the thread that loads the add-in (PowerPoint's UI thread),
    /// so work started on other threads can be marshalled back to it.
    /// </summary>
    internal static class MainThread
    {
        private static Control _ctl;

        public static void Init()
        {
            if (_ctl != null) return;
            _ctl = new Control();
            IntPtr h = _ctl.Handle;   // create the window now, on this thread
            if (h == IntPtr.Zero) Log.Info("MainThread: no handle");
        }

        public static void Shutdown()
        {
            try { if (_ctl != null) _ctl.Dispose(); } catch { }
            _ctl = null;
        }

        public static bool IsMain
        {
            get { return _ctl == null || !_ctl.InvokeRequired; }
        }

        public static void Post(Action action)
        {
            if (_ctl == null || !_ctl.InvokeRequired) { action(); return; }
            _ctl.BeginInvoke(action);
        }

        public static T Run<T>(Func<T> func)
        {
            if (_ctl == null || !_ctl.InvokeRequired) return func();
            return (T)_ctl.Invoke(func);
        }
    }
}
