/*
 * Wraps a non-null object loaded from XAML so it can sit among a SplitSlide's content elements.
 */
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data
{
    public class RawXaml
    {
        public RawXaml(object content)
        {
            ExceptionHelpers.ThrowIfNull(content, nameof(content));
            Content = content;
        }

        public object Content { get; }
    }
}
