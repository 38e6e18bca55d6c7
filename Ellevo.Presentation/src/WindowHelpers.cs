using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ellevo.Presentation
{
    /// <summary>Contains window helper methods.</summary>
    public static class WindowHelpers
    {
        /// <summary>Checks if the window is open and in the closing or shutdown process..</summary>
        /// <param name="window">The window which state to check.</param>
        /// <returns><c>true</c> if the window is null or is closed or closing or shutdown was requested,
        /// <c>false</c> if the window is not shut down.</returns>
        public static bool IsClosedOrClosing(this Window? window)
        {
            if (window is null) return true;
            var presSource = PresentationSource.FromVisual(window);
            if (presSource is null || presSource.IsDisposed) return true;
            var compTarget = presSource.CompositionTarget;
            if (compTarget is null) return true;
            var dispatcher = presSource.Dispatcher;
            return dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished;
        }
    }
}
