using System.Dynamic;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// An entry of a <see cref="TwoPaneItemSelector"/> pane, holding the value it stands for.
    /// Bindings on the entry also read the value's own properties, so the panes' columns can show them.
    /// </summary>
    public class TwoPaneItemSelectorItem : DynamicObject
    {
        public TwoPaneItemSelectorItem(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var property = Value?.GetType().GetProperty(binder.Name);
            result = property?.GetValue(Value);
            return property != null;
        }

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }
}
