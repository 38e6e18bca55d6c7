/*
 * Small WPF helpers for listening to property changes, arranging rectangles and sizes, paging and
 * focusing in selectors, copying text box contents and storing a toolbar overflow setting. Most
 * members are stateless static or extension methods that take value-type inputs such as Rect, Size
 * and Thickness and return new values. NotifyProperty is the only type here that keeps state: it
 * subscribes to its instance's PropertyChanged only while it has handlers, and it remembers the
 * last value it saw so it can report old and new values together. FocusItemByIndexInternal may
 * wait for a generator StatusChanged event before it acts, so its effect can come later than the
 * call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using QuadeRex;

namespace Ellevo.Presentation
{
    /// <summary>
    /// Reads a value through a getter delegate and raises ValueChanged with the old and new value
    /// each time the instance's PropertyChanged event passes the MatchesWith filter for
    /// PropertyName. The old value is the value cached at construction, at the first subscription
    /// or at the previous notification.
    /// </summary>
    public sealed class NotifyProperty<TInstance, TValue> : IPropertyValue<TValue>, IDisposable where TInstance: System.ComponentModel.INotifyPropertyChanged
    {
        public readonly TInstance Instance;
        public readonly string PropertyName;

        public NotifyProperty(TInstance instance, string propertyName, Func<TInstance, TValue> valueGetter)
        {
            Instance = instance;
            PropertyName = propertyName;
            _valueGetter = valueGetter;
            // Must come after _valueGetter is assigned, because Value calls the getter, so the
            // getter runs once during construction.
            _prevValue = Value;
        }

        public NotifyProperty(TInstance instance, string propertyName, Func<TInstance, TValue> valueGetter, PropertyChangedHandler valueChangedHandler)
            : this(instance, propertyName, valueGetter)
        {
            // Goes through the event's add accessor, so this constructor also hooks the instance's
            // PropertyChanged event right away.
            ValueChanged += valueChangedHandler;
        }

        /// <summary>
        /// Not cached: each read calls the getter again, so the getter should be cheap and free of
        /// side effects.
        /// </summary>
        public TValue Value { get { return _valueGetter(Instance); } }

        public delegate void PropertyChangedHandler(TInstance sender, TValue oldValue, TValue newValue);

        public event PropertyChangedHandler ValueChanged
        {
            add
            {
                // Only the first handler hooks the instance. _prevValue is refreshed here so the
                // first reported old value is the value at subscription time and not a stale value
                // from construction.
                if (_valueChanged == null)
                {
                    _prevValue = Value;
                    Instance.PropertyChanged += OnValueChanged;
                }
                _valueChanged += value;
            }
            remove
            {
                _valueChanged -= value;
                // Once the last handler is removed, the instance's event stops referencing this
                // listener, so no more getter calls are made on notifications.
                if (_valueChanged == null)
                {
                    Instance.PropertyChanged -= OnValueChanged;
                }
            }
        }

        private void OnValueChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.MatchesWith(PropertyName, true))
            {
                // Read once and passed to every handler, so all handlers see the same new value
                // even if later handlers change the property.
                var newValue = Value;
                try
                {
                    _valueChanged?.Invoke(Instance, _prevValue, newValue);
                }
                finally
                {
                    // Runs in finally so the cached value moves forward even when a handler
                    // throws. For example, with 1 cached, a change to 2 reports (1, 2), and a
                    // later change to 3 reports (2, 3), whether or not a handler failed.
                    _prevValue = newValue;
                }
            }
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Instance, PropertyName);
        }

        public override string ToString()
        {
            return "PropertyListener: " + Instance.ToString() + "." + PropertyName;
        }

        /// <summary>
        /// Two listeners are equal when they point at the same instance object and have the same
        /// ordinal property name. The getter and the handlers are ignored, so listeners with
        /// different getters still compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as NotifyProperty<TInstance, TValue>;
            return other != null && ReferenceEquals(Instance, other.Instance) && string.Equals(PropertyName, other.PropertyName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Detaches from the instance and drops all handlers. A second call, or a call with no
        /// handlers, does nothing, because _valueChanged is then null.
        /// </summary>
        public void Dispose()
        {
            if (_valueChanged != null)
            {
                Instance.PropertyChanged -= OnValueChanged;
                _valueChanged = null;
            }
        }

        private TValue _prevValue;
        private Func<TInstance, TValue> _valueGetter;
        /// <summary>
        /// Null means no handlers are attached and the instance is not hooked. The add and remove
        /// accessors keep these two conditions in step.
        /// </summary>
        private event PropertyChangedHandler _valueChanged;

        /// <summary>
        /// Lets a listener be used where a TValue is expected. A null listener converts to
        /// default(TValue) instead of throwing.
        /// </summary>
        public static implicit operator TValue(NotifyProperty<TInstance, TValue> propertyListener)
        {
            return (propertyListener != null) ? propertyListener.Value : default(TValue);
        }
    }
    public static class PropertyHelpers
    {   
        /// <summary>
        /// Returns false and leaves defaultValue in place when obj is null or the stored value is
        /// not a T. Because `is T` fails for null, a stored null returns false even when T is a
        /// reference type, and a boxed int does not match a double T.
        /// </summary>
        public static bool TryGetValue<T>(DependencyObject obj, DependencyProperty property, out T value, T defaultValue = default(T))
        {
            value = defaultValue;
            if (obj != null)
            {
                var valueObj = obj.GetValue(property);
                if (valueObj is T)
                {
                    value = (T)valueObj;
                    return true;
                }
            }
            return false;
        }

        public static ActiveProperty<TInstance, TValue> ToActiveProperty<TInstance, TValue>(this DependencyProperty property, TInstance instance)
            where TInstance: DependencyObject
        {
            return new ActiveProperty<TInstance, TValue>(instance, property);
        }

        /// <summary>
        /// Attaches the handler after construction, so the handler fires only for changes made from
        /// this point on.
        /// </summary>
        public static ActiveProperty<TInstance, TValue> ToActiveProperty<TInstance, TValue>(this DependencyProperty property, TInstance instance, ActiveProperty<TInstance, TValue>.PropertyChangedHandler valueChangeHandler)
            where TInstance : DependencyObject
        {
            var result = property.ToActiveProperty<TInstance, TValue>(instance);
            result.ValueChanged += valueChangeHandler;
            return result;
        }

        /// <summary>
        /// Null-tolerant read: a missing ActiveProperty gives defaultValue instead of throwing.
        /// </summary>
        public static TValue GetValueOrDefault<TInstance, TValue>(this ActiveProperty<TInstance, TValue> property, TValue defaultValue = default(TValue))
            where TInstance : DependencyObject
        {
            return (property != null) ? property.Value : defaultValue;
        }

        /// <summary>
        /// Returns false and does nothing when the property is null. Otherwise it assigns and
        /// returns true.
        /// </summary>
        public static bool TrySetValue<TInstance, TValue>(this ActiveProperty<TInstance, TValue> property, TValue value)
            where TInstance : DependencyObject
        {
            bool canSet = (property != null);
            if (canSet)
            {
                property.Value = value;
            }
            return canSet;
        }

    }

    public static class RectHelpers
    {
        // NewRect = Rect with size=size which is in the center of obj.
        public static Rect GetCentered(this Rect rect, Size size)
        {
            // Can give negative offsets when size is larger than rect. For example, a rect of
            // (0,0,100,50) with size 20x10 gives (40,20,20,10).
            return new Rect(rect.X + (rect.Width - size.Width) / 2.0, rect.Y + (rect.Height - size.Height) / 2.0, size.Width, size.Height);
        }

        /// <summary>
        /// Clamps the position first: Min pulls the rect's far edge inside, then Max pulls its near
        /// edge inside. When the rect is larger than bounds, Max wins, so the near edges line up
        /// and the rect overhangs. For example, with bounds (0,0,100,100), rect (90,10,30,20)
        /// becomes (70,10,30,20), and rect (10,0,150,20) gets X=0.
        /// </summary>
        public static Rect FitWithin(this Rect rect, Rect bounds, bool shrinkToFit = false)
        {
            Rect newRect = new Rect(
                                    Math.Max(bounds.X, Math.Min(rect.X, bounds.Right - rect.Width)),
                                    Math.Max(bounds.Y, Math.Min(rect.Y, bounds.Bottom - rect.Height)),
                                    rect.Width,
                                    rect.Height
                                    );
            // Only then is the overhang cut off, and Max(0.0, …) keeps the width non-negative. In
            // the example, 150 is cut to 100.
            if (shrinkToFit)
            {
                newRect.Width = Math.Min(newRect.Width, Math.Max(0.0, bounds.Right - newRect.X));
                newRect.Height = Math.Min(newRect.Height, Math.Max(0.0, bounds.Bottom - newRect.Y));
            }
            return newRect;
        }

        public static Vector GetTranslateVectorToFitWithin(this Rect rect, Rect bounds)
        {
            // Uses the same clamping as FitWithin but returns only the offset needed. For example,
            // rect (90,10,30,20) in bounds (0,0,100,100) gives (-20,0).
            double newX = Math.Max(bounds.X, Math.Min(rect.X, bounds.Right - rect.Width));
            double newY = Math.Max(bounds.Y, Math.Min(rect.Y, bounds.Bottom - rect.Height));
            return new Vector(newX - rect.X, newY - rect.Y);
        }

        public static Rect IntersectWith(this Rect rect, Rect bounds)
        {
            // Rect is a struct, so this changes a copy. When the two rects do not overlap,
            // Rect.Intersect makes the result Rect.Empty.
            rect.Intersect(bounds);
            return rect;
        }

        /// <summary>
        /// Returns whichever bound needs the shorter move to contain rect. On a tie it returns
        /// rect1.
        /// </summary>
        public static Rect GetCloserRect(this Rect rect, Rect rect1, Rect rect2)
        {
            Vector v1 = rect.GetTranslateVectorToFitWithin(rect1);
            Vector v2 = rect.GetTranslateVectorToFitWithin(rect2);
            return (v1.Length <= v2.Length) ? rect1 : rect2;
        }

        public static Rect SetWidth(this Rect rect, double width)
        {
            rect.Width = width;
            return rect;
        }

        public static Rect SetHeight(this Rect rect, double height)
        {
            rect.Height = height;
            return rect;
        }

        public static Rect ReduceToWidth(this Rect rect, double width)
        {
            // X is computed from Right before Width changes, because Right depends on Width. This
            // keeps the right edge fixed. For example, X=10 with Width=50 and a new width of 20
            // gives X=40.
            rect.X = rect.Right - width;
            rect.Width = width;
            return rect;
        }

        public static Rect ReduceToHeight(this Rect rect, double height)
        {
            rect.Y = rect.Bottom - height;
            rect.Height = height;
            return rect;
        }

        public static Rect ReduceToSize(this Rect rect, Size size)
        {
            // Same as ReduceToWidth and ReduceToHeight together: the bottom-right corner stays
            // fixed while the size changes.
            rect.X = rect.Right - size.Width;
            rect.Width = size.Width;
            rect.Y = rect.Bottom - size.Height;
            rect.Height = size.Height;
            return rect;
        }

        public static Rect TrimLeft(this Rect rect, double trimAmount)
        {
            // X moves by the full amount even when the width is clamped to 0. For example,
            // trimming 15 from a width of 10 gives X+15 and Width 0. A negative amount grows the
            // rect to the left.
            rect.X += trimAmount;
            rect.Width = Math.Max(0.0, rect.Width - trimAmount);
            return rect;
        }

        public static Rect TrimTop(this Rect rect, double trimAmount)
        {
            rect.Y += trimAmount;
            rect.Height = Math.Max(0.0, rect.Height - trimAmount);
            return rect;
        }

        public static Rect TrimRight(this Rect rect, double trimAmount)
        {
            // Keeps X and only shrinks the width, so the left edge stays where it is.
            rect.Width = Math.Max(0.0, rect.Width - trimAmount);
            return rect;
        }

        public static Rect TrimBottom(this Rect rect, double trimAmount)
        {
            rect.Height = Math.Max(0.0, rect.Height - trimAmount);
            return rect;
        }

        public static Rect TrimHorizontal(this Rect rect, double left, double right)
        {
            rect.X += left;
            // Both amounts come off the width, while only left moves X. The width never goes below
            // 0.
            rect.Width = Math.Max(0.0, rect.Width - left - right);
            return rect;
        }

        public static Rect TrimVertical(this Rect rect, double top, double bottom)
        {
            rect.Y += top;
            rect.Height = Math.Max(0.0, rect.Height - top - bottom);
            return rect;
        }

        public static Rect Trim(this Rect rect, double left, double top, double right, double bottom)
        {
            // Does all four trims in one step with the same clamping as TrimHorizontal and
            // TrimVertical. It builds a new Rect instead of setting properties one by one.
            return new Rect(rect.X + left, rect.Y + top, Math.Max(0.0, rect.Width - left - right), Math.Max(0.0, rect.Height - top - bottom));
        }

        public static bool EpsilonEquals(Rect r1, Rect r2)
        {
            // Compares each of the four components with a tolerance of 1e-09 through
            // EpsilonCompare.Equals.
            return EpsilonCompare.Equals(r1.X, r2.X, 1e-09)
                && EpsilonCompare.Equals(r1.Y, r2.Y, 1e-09)
                && EpsilonCompare.Equals(r1.Width, r2.Width, 1e-09)
                && EpsilonCompare.Equals(r1.Height, r2.Height, 1e-09);
        }

        public static bool EpsilonEquals(Rect? r1, Rect? r2)
        {
            // Two nulls are equal, a null and a value are not equal, and two values are compared
            // by tolerance.
            return r1.HasValue ? r2.HasValue && EpsilonEquals(r1.Value, r2.Value) : !r2.HasValue;
        }

        /// <summary>
        /// Moves rect, without resizing it, so that it overlaps bounds by at least hIntersect
        /// horizontally and vIntersect vertically. Each axis is handled on its own, and only one
        /// side of each axis is corrected.
        /// </summary>
        public static Rect EnsureMinIntersect(this Rect rect, Rect bounds, double hIntersect, double vIntersect)
        {
            if (rect.Right < bounds.Left + hIntersect)
            {
                // The rect lies too far left. Its right edge is moved to Left+hIntersect, but the
                // rect is never pushed past bounds.Left. For example, with bounds (0,0,100,100),
                // h=10 and rect X=-50, W=30, X becomes -20. A rect narrower than h gets X=0.
                rect.X = Math.Min(bounds.Left, bounds.Left + hIntersect - rect.Width);
            }
            else if (rect.Left > bounds.Right - hIntersect)
            {
                // The mirror case: the left edge is moved to Right-hIntersect, or the rect is
                // right-aligned when that is further left. For example, with X=120 and W=30, X
                // becomes max(70,90)=90.
                rect.X = Math.Max(bounds.Right - rect.Width, bounds.Right - hIntersect);
            }
            if (rect.Bottom < bounds.Top + vIntersect)
            {
                rect.Y = Math.Min(bounds.Top, bounds.Top + vIntersect - rect.Height);
            }
            else if (rect.Top > bounds.Bottom - vIntersect)
            {
                rect.Y = Math.Max(bounds.Bottom - rect.Height, bounds.Bottom - vIntersect);
            }
            return rect;
        }
    }

    public static class ScrollViewerHelpers
    {
        public static ScrollViewer TryGetScrollViewer(UIElement ownerElement)
        {
            // Asks VisualTreeUtils.FindVisualChild for a ScrollViewer under the element, passing
            // int.MaxValue as its second argument. The result may be null.
            return VisualTreeUtils.FindVisualChild<ScrollViewer>(ownerElement, int.MaxValue);
        }

        /// <summary>
        /// Uses ViewportHeight and VerticalOffset, cast to int, directly as item counts and
        /// indices. It only computes the index and may scroll. It never sets SelectedIndex, so the
        /// caller must apply the out value.
        /// </summary>
        public static bool SimulatePageDown(Selector selector, out int selectedIndex)
        {
            if (selector == null)
            {
                throw new ArgumentNullException("selector");
            }
            int prevSelectedIndex = selector.SelectedIndex;
            int maxIndex = selector.Items.Count - 1;
            selectedIndex = prevSelectedIndex;
            // With no selection on an empty list, -1 is not below -1, so the method returns false.
            // It also returns false when the last item is already selected.
            if (prevSelectedIndex < maxIndex)
            {
                var scrollViewer = ScrollViewerHelpers.TryGetScrollViewer(selector);
                if (scrollViewer != null)
                {
                    int pageSize = (int)scrollViewer.ViewportHeight;
                    int internalSelectedIndex = Math.Min(maxIndex, (int)scrollViewer.VerticalOffset + pageSize - 1);
                    // If the selection lies above the last visible row, it jumps to that row.
                    // Otherwise it moves a whole page. For example, with offset 10, viewport 5 and
                    // 100 items, selecting 12 gives 14 with no scroll, and selecting 14 gives 19.
                    selectedIndex = Math.Min(maxIndex, (prevSelectedIndex < internalSelectedIndex) ? internalSelectedIndex : prevSelectedIndex + pageSize);
                    if (selectedIndex != prevSelectedIndex)
                    {
                        // Scrolls only when the target lies beyond the visible page. In the
                        // example, 19 is greater than 14, so the viewer pages down.
                        if (selectedIndex > internalSelectedIndex)
                        {
                            scrollViewer.PageDown();
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mirror of SimulatePageDown that uses the first visible row. With offset 10 and viewport
        /// 5, selecting 12 gives 10 with no scroll, and selecting 10 gives 5 and calls PageUp. A
        /// selection of 0 or -1 returns false.
        /// </summary>
        public static bool SimulatePageUp(Selector selector, out int selectedIndex)
        {
            if (selector == null)
            {
                throw new ArgumentNullException("selector");
            }
            int prevSelectedIndex = selector.SelectedIndex;
            selectedIndex = prevSelectedIndex;
            if (prevSelectedIndex > 0)
            {
                var scrollViewer = ScrollViewerHelpers.TryGetScrollViewer(selector);
                if (scrollViewer != null)
                {
                    int pageSize = (int)scrollViewer.ViewportHeight;
                    int visualFirstIndex = (int)scrollViewer.VerticalOffset;
                    selectedIndex = Math.Max(0, (prevSelectedIndex > visualFirstIndex) ? visualFirstIndex : prevSelectedIndex - pageSize);
                    if (selectedIndex != prevSelectedIndex)
                    {
                        if (selectedIndex < visualFirstIndex)
                        {
                            scrollViewer.PageUp();
                        }
                        return true;
                    }
                }
            }
            return false;
        }
    }

    public static class SelectorHelpers
    {
        /// <summary>
        /// Returns false when nothing is selected. Otherwise it focuses the current selection,
        /// possibly later, as described for FocusItemByIndexInternal.
        /// </summary>
        public static bool FocusSelectedItem(this Selector selector)
        {
            if (selector == null)
            {
                throw new ArgumentNullException("selector");
            }
            int selectedIndex = selector.SelectedIndex;
            if (selectedIndex < 0)
            {
                return false;
            }
            FocusItemByIndexInternal(selector, selectedIndex);
            return true;
        }

        public static void FocusItemByIndex(Selector selector, int index)
        {
            if (selector == null)
            {
                throw new ArgumentNullException("selector");
            }
            // Only this entry point checks the index. FocusItemByIndexInternal relies on its
            // callers for this.
            if (index < 0 || index >= selector.Items.Count)
            {
                throw new ArgumentOutOfRangeException("index", "Invalid item index.");
            }
            FocusItemByIndexInternal(selector, index);
        }

        public static void FocusItemByIndexInternal(Selector selector, int index)
        {
            var generator = selector.ItemContainerGenerator;
            var generatorStatus = generator.Status;
            // Containers are ready, so the selection is set and the container is focused at once.
            // If the generator has no container for that index, the selection still changes but
            // nothing gets focus.
            if (generatorStatus == GeneratorStatus.ContainersGenerated)
            {
                selector.SelectedIndex = index;
                var itemElement = generator.ContainerFromIndex(index) as FrameworkElement;
                if (itemElement != null)
                {
                    itemElement.Focus();
                }
            }
            else
            {
                /* Handle the StatusChanged event so that the focus is set properly after the
                   item containers are generated. */
                EventHandler statusChangeHandler = null;
                // Declared as null first so the lambda can refer to itself. It detaches before
                // calling again, so it runs only once, on the first status change that reaches
                // ContainersGenerated.
                statusChangeHandler = (obj, e) =>
                {
                    if (generator.Status == GeneratorStatus.ContainersGenerated)
                    {
                        generator.StatusChanged -= statusChangeHandler;
                        FocusItemByIndexInternal(selector, index);
                    }
                };
                generator.StatusChanged += statusChangeHandler;
            }
        }
    }

    public static class SizeHelpers
    {
        public static Size Round(Size s)
        {
            // Math.Round without a mode uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes
            // 4. Use the overload with MidpointRounding to get different midpoint behaviour.
            return new Size(Math.Round(s.Width), Math.Round(s.Height));
        }

        public static Size Round(Size s, MidpointRounding mode)
        {
            return new Size(Math.Round(s.Width, mode), Math.Round(s.Height, mode));
        }

        public static Size Floor(Size s)
        {
            return new Size(Math.Floor(s.Width), Math.Floor(s.Height));
        }

        public static Size Ceiling(Size s)
        {
            return new Size(Math.Ceiling(s.Width), Math.Ceiling(s.Height));
        }

        /// <summary>
        /// Compares width and height with a tolerance of 1e-09 each. The nullable overload treats
        /// two nulls as equal.
        /// </summary>
        public static bool EpsilonEquals(Size s1, Size s2)
        {
            return EpsilonCompare.Equals(s1.Width, s2.Width, 1e-09)
                && EpsilonCompare.Equals(s1.Height, s2.Height, 1e-09);
        }
        public static bool EpsilonEquals(Size? s1, Size? s2)
        {
            return s1.HasValue ? s2.HasValue && EpsilonEquals(s1.Value, s2.Value) : !s2.HasValue;
        }
    }

    public static class TextBoxHelpers
    {
        /// <summary>
        /// No bindings are set up here. The handlers below must be added to a CommandBinding by the
        /// code that uses this command.
        /// </summary>
        public static readonly RoutedCommand CopyAllCommand = new RoutedCommand("Copy All", typeof(TextBoxHelpers));

        /// <summary>
        /// Each delegate is created once, so the same instance can be passed to both add and remove
        /// calls.
        /// </summary>
        public static ExecutedRoutedEventHandler CopyAllDefaultExecutedHandlerDelegate { get; } = new ExecutedRoutedEventHandler(CopyAllDefaultExecutedHandler);
        public static CanExecuteRoutedEventHandler CopyAllDefaultCanExecuteHandlerDelegate { get; } = new CanExecuteRoutedEventHandler(CopyAllDefaultCanExecuteHandler);


        public static void CopyAllDefaultExecutedHandler(object sender, ExecutedRoutedEventArgs e)
        {
            var textBoxVal = (sender as TextBox);
            if (textBoxVal != null)
            {
                // Marked handled only when the sender is a TextBox. The whole Text is copied
                // through ClipboardHelpers with the box's dispatcher, not just the selection.
                e.Handled = true;
                ClipboardHelpers.TrySetClipboardText(textBoxVal.Dispatcher, textBoxVal.Text);
            }
        }

        public static void CopyAllDefaultCanExecuteHandler(object sender, CanExecuteRoutedEventArgs e)
        {
            var textBoxVal = (sender as TextBox);
            // False for a sender that is not a TextBox or for empty text. The event is marked
            // handled in every case, so it does not route any further.
            e.CanExecute = !String.IsNullOrEmpty(textBoxVal?.Text);
            e.Handled = true;
        }
    }

    public static class ThicknessHelpers
    {
		/// <summary>
		/// One converter is shared by all calls, and both string methods use it with invariant
		/// culture so the text round-trips.
		/// </summary>
		private static readonly ThicknessConverter __thicknessConverter = new ThicknessConverter();

        public static Thickness ZeroThickness { get; } = new Thickness(0.0);

        public static string ToInvariantString(this Thickness thickness)
        {
			return __thicknessConverter.ConvertToInvariantString(thickness);
		}

        public static Thickness? FromInvariantString(string thicknessStr)
        {
            // A null string gives null instead of an exception. Any other failure to parse comes
            // from the converter.
            return thicknessStr != null ? (Thickness?)__thicknessConverter.ConvertFromInvariantString(thicknessStr) : null;
        }

        /// <summary>
        /// Keeps only the named side and sets the others to 0. GetTop, GetRight, GetBottom,
        /// GetHorizontal and GetVertical follow the same pattern.
        /// </summary>
        public static Thickness GetLeft(this Thickness thickness)
        {
			return new Thickness(thickness.Left, 0.0, 0.0, 0.0);
		}

        public static Thickness GetTop(this Thickness thickness)
        {
            return new Thickness(0.0, thickness.Top, 0.0, 0.0);
        }

        public static Thickness GetRight(this Thickness thickness)
        {
            return new Thickness(0.0, 0.0, thickness.Right, 0.0);
        }

        public static Thickness GetBottom(this Thickness thickness)
        {
            return new Thickness(0.0, 0.0, 0.0, thickness.Bottom);
        }

        public static Thickness GetHorizontal(this Thickness thickness)
        {
            return new Thickness(thickness.Left, 0.0, thickness.Right, 0.0);
        }

        public static Thickness GetVertical(this Thickness thickness)
        {
            return new Thickness(0.0, thickness.Top, 0.0, thickness.Bottom);
        }

        public static Thickness GetFactored(this Thickness thickness, double leftFactor, double topFactor, double rightFactor, double bottomFactor)
        {
            return new Thickness(thickness.Left * leftFactor, thickness.Top * topFactor, thickness.Right * rightFactor, thickness.Bottom * bottomFactor);
        }

        public static double Horizontal(this Thickness thickness)
        {
            return thickness.Left + thickness.Right;
        }

        public static double Vertical(this Thickness thickness)
        {
            return thickness.Top + thickness.Bottom;
        }

        public static Point TopLeft(this Thickness thickness)
        {
            return new Point(thickness.Left, thickness.Top);
        }

        public static Size AsSize(this Thickness thickness)
        {
            return new Size(thickness.Left + thickness.Right, thickness.Top + thickness.Bottom);
        }

        public static Rect PadRect(this Thickness thickness, Rect rect, bool normalize = true)
        {
            // Insets rect by the thickness. For example, (0,0,100,50) with 10,5,10,5 gives
            // (10,5,80,40).
            return new Rect(new Point(rect.X + thickness.Left, rect.Y + thickness.Top), PadSize(thickness, rect.Size, normalize));
        }

        public static Size PadSize(this Thickness thickness, Size size, bool normalize = true)
        {
            double newWidth = size.Width - thickness.Left - thickness.Right;
            double newHeight = size.Height - thickness.Top - thickness.Bottom;
            // Without normalize, a thickness larger than the size gives a negative width or
            // height, and the WPF Size constructor throws in that case.
            if (normalize)
            {
                newWidth = Math.Max(0.0, newWidth);
                newHeight = Math.Max(0.0, newHeight);
            }
            return new Size(newWidth, newHeight);
        }

        public static Thickness Add(this Thickness thisThickness, Thickness thickness)
        {
            return new Thickness(thisThickness.Left + thickness.Left, thisThickness.Top + thickness.Top, thisThickness.Right + thickness.Right, thisThickness.Bottom + thickness.Bottom);
        }

        public static Thickness Substract(this Thickness thisThickness, Thickness thickness)
        {
            // Subtracts side by side, with no clamping, so the result can have negative sides.
            return new Thickness(thisThickness.Left - thickness.Left, thisThickness.Top - thickness.Top, thisThickness.Right - thickness.Right, thisThickness.Bottom - thickness.Bottom);
        }

        /// <summary>
        /// Raises each side to at least minThickness. SetMaxThickness below does the reverse and
        /// caps each side.
        /// </summary>
        public static Thickness SetMinThickness(this Thickness thickness, double minThickness)
        {
            return new Thickness(Math.Max(minThickness, thickness.Left),
                                 Math.Max(minThickness, thickness.Top),
                                 Math.Max(minThickness, thickness.Right),
                                 Math.Max(minThickness, thickness.Bottom));
        }

        public static Thickness SetMaxThickness(this Thickness thickness, double maxThickness)
        {
            return new Thickness(Math.Min(maxThickness, thickness.Left),
                                Math.Min(maxThickness, thickness.Top),
                                Math.Min(maxThickness, thickness.Right),
                                Math.Min(maxThickness, thickness.Bottom));
        }

        public static double GetMinThickness(this Thickness thickness)
        {
            double minValue = thickness.Left;
            minValue = Math.Min(minValue, thickness.Top);
            minValue = Math.Min(minValue, thickness.Right);
            return Math.Min(minValue, thickness.Bottom);
        }

        public static double GetMaxThickness(this Thickness thickness)
        {
            // Despite the variable name, this holds the running maximum of the four sides.
            double minValue = thickness.Left;
            minValue = Math.Max(minValue, thickness.Top);
            minValue = Math.Max(minValue, thickness.Right);
            return Math.Max(minValue, thickness.Bottom);
        }

        public static bool IsUniform(this Thickness thickness)
        {
            // Uses exact floating-point equality, so sides that differ only by rounding noise are
            // not uniform. IsZero compares exactly in the same way.
            return thickness.Left == thickness.Top && thickness.Left == thickness.Right && thickness.Left == thickness.Bottom;
        }

        public static bool IsZero(this Thickness thickness)
        {
            return thickness == ZeroThickness;
        }
    }

    public static class ToolBarHelpers
    {
        /// <summary>
        /// The default is copied from ToolBarOverflowPanel.WrapWidthProperty's metadata, so an
        /// unset value matches the panel's own default.
        /// </summary>
        public static readonly DependencyProperty OverflowWrapWidthProperty = 
            DependencyProperty.RegisterAttached("OverflowWrapWidth",
                                                typeof(double),
                                                typeof(ToolBarHelpers),
                                                new PropertyMetadata(ToolBarOverflowPanel.WrapWidthProperty.DefaultMetadata.DefaultValue));

        public static double GetOverflowWrapWidth(DependencyObject obj)
        {
            // Casts to double without checks. A null obj throws.
            return (double)obj.GetValue(OverflowWrapWidthProperty);
        }

        public static void SetOverflowWrapWidth(DependencyObject obj, double value)
        {
            obj.SetValue(OverflowWrapWidthProperty, value);
        }
    }
}
