/*
 * Immutable plain-text bullet with a style name. The one-argument constructor uses the style
 * "Bullet".
 */
namespace Ellevo.Windows.Controls.Data
{
    public sealed class Bullet
    {
        public Bullet(string text)
        {
            Text = text;
            Style = "Bullet";
        }

        public Bullet(string text, string style)
        {
            Text = text;
            Style = style;
        }

        public string Text { get; }

        public string Style { get; }
    }
}
