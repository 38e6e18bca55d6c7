using System;
using System.Windows;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// The window that runs a <see cref="SendServiceWorker"/>, as the worker sees it.
    /// </summary>
    public interface SendTransactionHost
    {
        Window OwnerWindow { get; }

        IntPtr? OwnerWindowHandle { get; }

        object State { get; }

        void SetOperationText(string text);
    }
}
