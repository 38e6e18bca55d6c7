/*
 * Wraps a Windows Installer handle so that Dispose releases it with MsiCloseHandle. A zero handle
 * means there is nothing to close, and Dispose resets the handle to zero, so repeated calls close
 * it only once. The finalizer calls Dispose(false), which does nothing, so only an explicit
 * Dispose releases the handle.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Storm.Updater
{
    class MSIHandle : IDisposable
    {
        [DllImport("MSI.DLL", CharSet = CharSet.Auto, SetLastError = false)]
        private static extern UInt32 MsiCloseHandle(IntPtr handle);

        private IntPtr m_handle = IntPtr.Zero;

        public MSIHandle(IntPtr handle)
        {
            m_handle = handle;
        }

        ~MSIHandle()
        {
            Dispose(false);
        }

        public IntPtr Handle
        {
            get
            {
                return m_handle;
            }
            set
            {
                m_handle = value;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
                if (m_handle != IntPtr.Zero) MsiCloseHandle(m_handle);
                m_handle = IntPtr.Zero;
            }
        }
    }

}
