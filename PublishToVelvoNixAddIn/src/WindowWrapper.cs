/*
 * Wraps a raw window handle as an IWin32Window, so it can serve as the owner argument that
 * WinForms dialogs take.
 */
using System;
using System.Windows.Forms;

namespace PublishToVelvoNixAddIn
{
    public class WindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get
            {
                return _hwnd;
            }
        }
    }
}
