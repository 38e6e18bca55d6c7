using System;
using System.Windows;

namespace Ellevo.Presentation
{
    /// <summary>
    /// Runs the callback that fits the element's kind; other objects run neither.
    /// </summary>
    public static class FrameworkOrContentElement
    {
        public static TResult Match<TResult>(DependencyObject obj, Func<FrameworkElement, TResult> onFrameworkElement, Func<FrameworkContentElement, TResult> onFrameworkContentElement)
        {
            if (obj is FrameworkElement fe)
                return onFrameworkElement(fe);
            if (obj is FrameworkContentElement fce)
                return onFrameworkContentElement(fce);
            return default(TResult);
        }

        public static void Match(DependencyObject obj, Action<FrameworkElement> onFrameworkElement, Action<FrameworkContentElement> onFrameworkContentElement)
        {
            if (obj is FrameworkElement fe)
                onFrameworkElement(fe);
            else if (obj is FrameworkContentElement fce)
                onFrameworkContentElement(fce);
        }
    }
}
