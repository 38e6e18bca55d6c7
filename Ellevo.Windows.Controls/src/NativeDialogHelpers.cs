using System;
using System.Windows.Forms;

namespace Ellevo.Windows.Controls
{
    public static class NativeDialogHelpers
    {
        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; private set; }
        }
        
        /// <summary>
        ///     Invokes the dialog's ShowDialog method and sets the specified <paramref name="ownerWindowHandle"/>
        ///     as the dialog's owner window in native code calls.
        /// </summary>
        /// <remarks>
        ///     This prevents issues that might occur when using WPF windows as owners, because naming a WPF window as the owner
        ///     of a system dialog may lead to the dialog having the wrong window placement settings.<br />
        ///     In a more general sense, this prevents the system dialog from inheriting certain window attributes from the parent
        ///     window that might not make sense on a system dialog, such as window sizes and location or always-on-top status.
        /// </remarks>
        public static DialogResult ShowOwnedDialogSafe(this CommonDialog dialog, IntPtr? ownerWindowHandle)
        {
            if (ownerWindowHandle != null)
                return dialog.ShowDialog( new OwnerWindow(ownerWindowHandle.Value) );
            return dialog.ShowDialog();
        }
    }
}
