/*
 * Bullet whose content is a loaded XAML object rather than text. The content must not be null, and
 * the style defaults to "Bullet".
 */
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class FormattedBullet
    {
        public FormattedBullet(object content)
            : this(content, "Bullet")
        {
        }

        public FormattedBullet(object content, string style)
        {
            ExceptionHelpers.ThrowIfNull(content, nameof(content));
            Content = content;
            Style = style;
        }

        public object Content { get; }

        public string Style { get; }
    }
}
