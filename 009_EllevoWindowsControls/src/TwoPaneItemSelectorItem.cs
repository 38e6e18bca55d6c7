namespace Ellevo.Windows.Controls
{
    /// <summary>An entry of a <see cref="TwoPaneItemSelector"/> pane, holding the value it stands for.</summary>
    public class TwoPaneItemSelectorItem
    {
        public TwoPaneItemSelectorItem(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }
}
