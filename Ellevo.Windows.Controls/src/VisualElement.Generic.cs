namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Should be a visual and a element
    /// </summary>
    public class VisualElement<T> : VisualElement
    {
        public T Value { get; set; }
    }

    public class VisualElement<TKey, TValue> : VisualElement<TValue>
    {
        public TKey Key { get; set; }
    }
}
