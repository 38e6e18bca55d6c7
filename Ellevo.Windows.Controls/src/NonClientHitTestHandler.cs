using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// The root element of a <see cref="WindowEx"/> template that answers non-client hit tests itself.
    /// </summary>
    public interface NonClientHitTestHandler
    {
        /// <returns>The hit test value, or null to leave the test to others.</returns>
        HitTestValue? HitTest(HitTestEventArgs args);
    }
}
