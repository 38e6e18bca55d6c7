using QuadeRex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Ellevo.Presentation
{
    /// <summary>
    /// Provides utility methods to operate on WPF visual and logical trees.
    /// </summary>
    public static class VisualTreeUtils
    {
        /// <summary>Gets the first bound data context of the the specified object or its visual parents.</summary>
        /// <param name="obj">The start object.</param>
        /// <returns>The data context if found, otherwise <see langword="null"/>.</returns>
        public static object GetDataContext(this object obj)
        {
            if (obj is null) return null;
            if (obj is FrameworkElement fe) return fe.DataContext ?? GetDataContext(fe.Parent);
            if (obj is FrameworkContentElement cfe) return cfe.DataContext ?? GetDataContext(cfe.Parent);
            return null;
        }

        /// <summary>Clears the data context of the specified source.</summary>
        /// <param name="obj">The object which data context shoud be cleared.</param>
        /// <returns><see langword="true"/> if source could be cleared, otherwise <see langword="false"/>.</returns>
        public static bool ClearDataContext(object obj)
        {
            if (obj is FrameworkElement fe) { fe.ClearValue(FrameworkElement.DataContextProperty); return true; }
            if (obj is FrameworkContentElement cfe) { cfe.ClearValue(FrameworkContentElement.DataContextProperty); return true; }
            return false;
        }

        /// <summary>Sets the data context of the specified source.</summary>
        /// <param name="obj">The object which data context shoud be set.</param>
        /// <param name="dataContext">The data context.</param>
        public static void SetDataContext(object obj, object dataContext)
        {
            if (obj is null) return;
            if (obj is FrameworkElement fe) fe.DataContext = dataContext;
            if (obj is FrameworkContentElement cfe) cfe.DataContext = dataContext;
        }

        /// <summary>Enumerates all visual child elements of the specified type.</summary>
        /// <param name="obj">The parent from where to start the search.</param>
        /// <typeparam name="T">The type of visual element to enumerate.</typeparam>
        /// <returns>The enumerated visual child elements.</returns>
        public static IEnumerable<T> GetVisualChildren<T>(DependencyObject? obj) where T : class
        {
            for (int i = 0, cnt = VisualTreeHelper.GetChildrenCount(obj); i < cnt; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T res) yield return res; // we found a match here -> yield return MUST be here (maybe with additional searches of this element)
                else foreach (var item in GetVisualChildren<T>(child)) yield return item; // try to find at lower levels
            }
        }

        /// <summary>Finds the visual child by traversing the visual tree.</summary>
        /// <param name="obj">The start object to search for the visual child.</param>
        /// <param name="maxDepth">By default, the search until a child is found has no end (MaxValue),
        /// but this argument can be used to restrict the maximum search depth when calling this method.</param>
        /// <typeparam name="T">The generic type parameter that describes the expected visual child type.</typeparam>
        /// <returns>A visual child or <c>null</c>.</returns>
        public static T? FindVisualChild<T>(this DependencyObject obj, int maxDepth = int.MaxValue) where T : DependencyObject
        {
            if (maxDepth >= 0) // >= is ok, because if we are searching only children, no children < 0 children are available anyway!
            {
                var num = VisualTreeHelper.GetChildrenCount(obj);
                if (num == 1)
                {
                    var childObj = VisualTreeHelper.GetChild(obj, 0);
                    var child = childObj as T ?? FindVisualChild<T>(childObj, maxDepth - 1);
                    return child;
                }

                if (num > 1)
                {
                    var dependencyObjectArray = new DependencyObject[num];

                    for (var index = 0; index < dependencyObjectArray.Length; ++index)
                    {
                        var dependencyObject = VisualTreeHelper.GetChild(obj, index); dependencyObjectArray[index] = dependencyObject;
                        if (dependencyObject is T dependValue) return dependValue;
                    }

                    for (var index = 0; index < dependencyObjectArray.Length; ++index)
                    {
                        var childOfChild = FindVisualChild<T>(dependencyObjectArray[index], maxDepth - 1);
                        if (childOfChild != null) return childOfChild;
                    }
                }
            }

            return null;
        }

        /// <summary>Finds the visual child of this element (of the specified type and name)
        /// by traversing the visual tree. Only direct children without any levels are inspected.</summary>
        /// <param name="obj">The start object to search for the visual child.</param>
        /// <param name="predicate">Sets the predicate of the child type, must be a delegate of type
        /// <c>System.Predicate&lt;T&gt;</c>.</param>
        /// <typeparam name="T">The generic type parameter that describes the expected visual child type.</typeparam>
        /// <returns>A visual child or <c>null</c>.</returns>
        public static T? FindVisualChild<T>(this DependencyObject obj, Predicate<T> predicate) where T : class
        {
            var num = VisualTreeHelper.GetChildrenCount(obj); // full children including TextBlock, this ist NOT the visual Content property of a control!

            for (var i = 0; i < num; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                T dependValue;

                if ((dependValue = child as T) != null && predicate(dependValue))
                    return dependValue;

                var child2 = FindVisualChild(child, predicate);
                if (child2 != null) return child2;
            }

            return null;
        }

        /// <summary>Finds a visual child with the specified type (derived from FrameworkElement)
        /// and also the expected name in the visual tree recursively (first match is found).</summary>
        /// <typeparam name="T">The expected class type.</typeparam>
        /// <param name="obj">The source dependency object to search from.</param>
        /// <param name="name">The expected name of the child element.</param>
        /// <returns>The found element or <c>null</c> if no element was found with the given type and name.</returns>
        public static T? FindVisualChild<T>(this DependencyObject obj, string name) where T : FrameworkElement
        {
            var num = VisualTreeHelper.GetChildrenCount(obj);

            for (var i = 0; i < num; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                T dependValue;

                if (SafeCompareName(dependValue = child as T, name))
                    return dependValue;

                var child2 = FindVisualChild<T>(child, name);
                if (child2 != null) return child2;
            }

            return null;
        }

        /// <summary>Finds the visual child by its tag recursively (first match is found).</summary>
        /// <param name="element">The element.</param>
        /// <param name="tag">The tag to find.</param>
        /// <returns>The element with the given tag or <c>null</c> if the tag could not be found.</returns>
        public static T? FindChildByTagRecursive<T>(this DependencyObject element, string tag) where T : class
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var childVisualObject = VisualTreeHelper.GetChild(element, i);

                if (childVisualObject is FrameworkElement childElement)
                {
                    if (childElement.Tag != null && childElement.Tag.ToString() == tag && childElement is T typedChild)
                        return typedChild;

                    var searchResult = FindChildByTagRecursive<T>(childElement, tag);
                    if (searchResult != null) return searchResult;
                }
            }

            return null;
        }

        /// <summary>Gets the visual or logical parent element (returns the visual parent if visual parent is not null).</summary>
        /// <param name="obj">The start object of the search.</param>
        /// <returns>The visual parent if found, or the logical parent otherwise.
        /// Note, in contrast the the logical tree, the visual tree only
        /// returns parent elements of the type <see cref="T:System.Windows.Media.Visual"/>.</returns>
        public static DependencyObject? GetVisualOrLogicalParent(DependencyObject? obj)
          => obj is Visual ? VisualTreeHelper.GetParent(obj) ?? LogicalTreeHelper.GetParent(obj) : obj is { } ? LogicalTreeHelper.GetParent(obj) : null;

        /// <summary>Finds the visual parent of the specified element (or any of its bound data objects) based on the given search criteria.</summary>
        /// <typeparam name="T">The type of visual to search, must be derived from the type Visual.</typeparam>
        /// <param name="obj">The object (FrameworkElement or Visual) to start the search.</param>
        /// <param name="maxSteps">The maximum steps to search upwards from visual or logical trees,
        ///   before returning <c>null</c>. By default, this argument is not restricted
        ///   (it is set to <c>Int.MaxValue</c>).</param>
        /// <param name="stopAt">Optional instance of a class to stop the upwards
        ///   search from the given <paramref name="obj"/>. If the current visual
        ///   or logical parent is equal to the given <paramref name="stopAt"/>
        ///   instance, the search will end and <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the given specific type or <c>null</c>.</returns>
        public static T? FindVisualParent<T>(this object obj, int maxSteps = int.MaxValue, object stopAt = null) where T : class
        {
            int steps = 0;
            for (var element = obj as DependencyObject; element != null; steps++)
            {
                if (steps >= maxSteps || element == stopAt)
                    return null;

                element = GetVisualOrLogicalParent(element);
                if (element is T res) return res;
            }

            return null;
        }

        private static bool IsStopAtSignalled(DependencyObject dep, Predicate<object>? stopAtPredicate)
          => stopAtPredicate is not null && stopAtPredicate(dep);

        /// <summary>Finds the visual parent of the specified element (or any of its bound data objects) based on the given search criteria.</summary>
        /// <typeparam name="T">The type of visual to search, must be derived from the type Visual.</typeparam>
        /// <param name="obj">The object (FrameworkElement or Visual) to start the search.</param>
        /// <param name="stopAtPredicate">Optional predicate to use for stopping the upwards
        ///   search from the given <paramref name="obj"/>. If this predicate
        ///   returns true, the search will end and <c>null</c> will be returned.
        ///   If no predicate is given, the visual root or root window will
        ///   be searched until an element of the given type is found.</param>
        /// <param name="maxSteps">The maximum steps to search upwards from visual or logical trees,
        ///   before returning <c>null</c>. By default, this argument is not restricted
        ///   (it is set to <c>Int.MaxValue</c>).</param>
        /// <returns>The visual parent of the given specific type or <c>null</c>.</returns>
        public static T? FindVisualParent<T>(object obj, Predicate<object>? stopAtPredicate, int maxSteps = int.MaxValue) where T : class
        {
            int steps = 0;
            for (var element = obj as DependencyObject; element != null; steps++)
            {
                if (steps >= maxSteps || IsStopAtSignalled(element, stopAtPredicate))
                    return null;

                element = GetVisualOrLogicalParent(element);
                if (element is T res) return res;
            }

            return null;
        }

        /// <summary>Finds a visual parent beyond a couple of levels.</summary>
        /// <typeparam name="T">The expected class type of the visual parent.</typeparam>
        /// <typeparam name="TBreakOnType">This type parameter can be specified
        /// to stop the upwards tree enumeration if an element with the specified type is reached
        /// and all child elements are of a different type (e.g. in Bold).</typeparam>
        /// <param name="obj">The object to start the search from.</param>
        /// <param name="breakInstance">Optional parameter to specify a the instance where the search should stop.</param>
        /// <returns>The visual parent or <c>null</c>.</returns>
        public static T? FindVisualParent<T, TBreakOnType>(object obj, TBreakOnType breakInstance = default)
          where T : System.Windows.Media.Visual where TBreakOnType : DependencyObject
        {
            for (var p = obj as DependencyObject; p != null;)
            {
                if ((p = GetVisualOrLogicalParent(p)) is T res) return res;
                if (p is TBreakOnType && (breakInstance == null || breakInstance == p)) return null;
            }

            return null;
        }

        /// <summary>Finds a visual parent beyond a couple of levels.</summary>
        /// <typeparam name="T">The expected class type of the visual parent.</typeparam>
        /// <param name="obj">The object to start the search from.</param>
        /// <param name="name">The expected name of the visual parent.</param>
        /// <param name="maxSteps">The maximum steps to search upwards from visual or logical trees,
        ///   before returning <c>null</c>. By default, this argument is not restricted
        ///   (it is set to <c>Int.MaxValue</c>).</param>
        /// <param name="stopAt">Optional instance of a class to stop the upwards
        ///   search from the given <paramref name="obj"/>. If the current visual
        ///   or logical parent is equal to the given <paramref name="stopAt"/>
        ///   instance, the search will end and <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the given specific type or <c>null</c>.</returns>
        public static T? FindVisualParent<T>(object obj, string name, int maxSteps = int.MaxValue, object? stopAt = null) where T : FrameworkElement
        {
            int steps = 0;
            for (var element = obj as DependencyObject; element != null; steps++)
            {
                if (steps >= maxSteps || stopAt == element)
                    return null;
                if (SafeCompareName((element = GetVisualOrLogicalParent(element)) as T, name))
                    return (T)element;
            }

            return null;
        }

        /// <summary>Finds a visual parent beyond a couple of levels.</summary>
        /// <typeparam name="T">The expected class type of the visual parent.</typeparam>
        /// <param name="obj">The object to start the search from.</param>
        /// <param name="predicate">Provides a predicate to stop searching for the given element.</param>
        /// <param name="maxSteps">The maximum steps to search upwards from visual or logical trees,
        ///   before returning <c>null</c>. By default, this argument is not restricted
        ///   (it is set to <c>Int.MaxValue</c>).</param>
        /// <param name="stopAt">Optional instance of a class to stop the upwards
        ///   search from the given <paramref name="obj"/>. If the current visual
        ///   or logical parent is equal to the given <paramref name="stopAt"/>
        ///   instance, the search will end and <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the given specific type or <c>null</c>.</returns>
        public static T? FindVisualParent<T>(object obj, Predicate<T> predicate, int maxSteps = int.MaxValue, object? stopAt = null) where T : FrameworkElement
        {
            int steps = 0;
            for (var element = obj as DependencyObject; element != null; steps++)
            {
                if (steps >= maxSteps || stopAt == element)
                    return null;
                if ((element = GetVisualOrLogicalParent(element)) is T res && predicate(res))
                    return res;
            }

            return null;
        }

        /// <summary>Finds an object in the hierarchy including the start object based on the given search criteria.</summary>
        /// <typeparam name="T">The type of element (color, rotation, fillrule etc).</typeparam>
        /// <param name="obj">The object to start the search from.</param>
        /// <param name="predicate">Provides a predicate to find the given element.</param>
        /// <param name="maxSteps">The maximum steps to search upwards from visual or logical trees,
        ///   before returning <c>null</c>. By default, this argument is not restricted
        ///   (it is set to <c>Int.MaxValue</c>).</param>
        /// <param name="stopAt">Optional instance of a class to stop the upwards
        ///   search from the given <paramref name="obj"/>. If the current visual
        ///   or logical parent is equal to the given <paramref name="stopAt"/>
        ///   instance, the search will end and <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the given specific type or <c>null</c>.</returns>
        public static T? FindInHierarchy<T>(object obj, Predicate<T> predicate, int maxSteps = int.MaxValue, object? stopAt = null) where T : DependencyObject
        {
            int steps = 0;
            for (var element = obj as DependencyObject; element != null; steps++)
            {
                if (steps > maxSteps || stopAt == element)
                    return null;
                if (element is T res && predicate(res))
                    return res;

                element = GetVisualOrLogicalParent(element);
            }

            return null;
        }

        /// <summary>Checks if the specified object is contained in the parent visual or logical tree.
        /// In contrast to the equivalent method in WPF, the method of this class is not bound
        /// to visuals and can also be used to inspect parent elements of logical content elements
        /// which are not derived from Visual or FrameworkElement.</summary>
        /// <param name="obj">The instance to search from. This is normally a <see cref="DependencyObject"/>, but can also be other objects (last resort: DataContext property value).</param>
        /// <typeparam name="T">The type of the parent instance to check against the given object.</typeparam>
        /// <param name="parent">The parent of the visual or logical child.</param>
        /// <returns><c>true</c> if the specified instance is a visual or logical child of the given parent instance,
        /// otherwise <c>false</c>.</returns>
        public static bool IsChildOf<T>(this object obj, T parent) where T : FrameworkElement
        {
            if (parent is null) return false;

            for (var element = obj as DependencyObject; element != null;)
            {
                if ((element = GetVisualOrLogicalParent(element)) == parent)
                    return true;
            }

            return false;
        }

        /// <summary>Checks if the specified object is contained in the parent visual or logical tree.
        /// In contrast to the equivalent method in WPF, the method of this class is not bound
        /// to visuals and can also be used to inspect parent elements of logical content elements
        /// which are not derived from Visual or FrameworkElement.</summary>
        /// <param name="obj">The instance to search. This is normally a <see cref="DependencyObject"/>, but can also be other objects (last resort: DataContext property value).</param>
        /// <param name="parent">The parent of the visual or logical child.</param>
        /// <param name="stopAt">Additional instance where the
        /// function should stop searching, e.g., an ancestor element.</param>
        /// <returns><c>true</c> if the specified instance is a visual or logical child of the given parent instance,
        /// otherwise <c>false</c>.</returns>
        public static bool IsParentOrChildOfParent(object obj, DependencyObject? parent, object? stopAt = null)
        {
            if (parent is null) return false;

            for (var element = obj as DependencyObject; element != null;)
            {
                if (element == parent) return true;
                if (element == stopAt) return false;
                element = GetVisualOrLogicalParent(element);
            }

            return false;
        }

        /// <summary>Uses the original source as visual parent, if the original source is not a visual,
        /// e.g. when the data is bound to a non-visual FrameworkContentElement derived object.</summary>
        /// <typeparam name="T">The expected type of the visual parent; usually FrameworkElement or ContentControl.</typeparam>
        /// <param name="source">The object to start the search from.</param>
        /// <param name="stopAt">Optional instance to stop the upwards search from the given element if it is found in the
        /// visual or logical tree. If the root window is reached or if the visual parent could not be found
        /// <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the object, or <c>null</c>.</returns>
        public static T? SourceOrVisualParent<T>(this object source, object? stopAt = null)
          where T : Visual => source as T ?? FindVisualParent<T>(source, stopAt: stopAt);

        /// <summary>Uses the original source as visual parent, if the original source is not a visual,
        /// e.g. when the data is bound to a non-visual FrameworkContentElement derived object.</summary>
        /// <typeparam name="T">The expected type of the visual parent; usually FrameworkElement or ContentControl.</typeparam>
        /// <param name="source">The object to start the search from.</param>
        /// <param name="stopAtPredicate">The predicate to use for stopping the upwards
        ///   search from the given <paramref name="source"/>. If this predicate
        ///   returns true, the search will end and <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the object, or <c>null</c>.</returns>
        public static T? SourceOrVisualParent<T>(object source, Predicate<object>? stopAtPredicate)
          where T : Visual => source as T ?? FindVisualParent<T>(source, stopAtPredicate);

        /// <summary>Uses the original source as visual parent, if the original source is not a visual,
        /// e.g. when the data is bound to a non-visual FrameworkContentElement derived object.
        /// Additionally, this method checks the name to see if the parent is what we are looking for
        /// and the search is stoped from the specified source or from the optionally given element.</summary>
        /// <typeparam name="T">The expected type of the visual parent; usually FrameworkElement or ContentControl.</typeparam>
        /// <param name="source">The object to start the search from.</param>
        /// <param name="name">The expected name of the parent element.</param>
        /// <param name="stopAt">Optional instance to stop the upwards search from the given element if it is found in the
        /// visual or logical tree. If the root window is reached or if the visual parent could not be found
        /// <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the object, or <c>null</c>.</returns>
        public static T? SourceOrVisualParent<T>(object source, string name, object? stopAt = null)
          where T : FrameworkElement => SafeCompareName(source as T, name) ? (T)source : FindVisualParent<T>(source, name, stopAt: stopAt);

        /// <summary>Uses the original source as visual parent, if the original source is not a visual,
        /// e.g. when the data is bound to a non-visual FrameworkContentElement derived object.</summary>
        /// <typeparam name="T">The expected type of the visual parent; usually FrameworkElement or ContentControl.</typeparam>
        /// <param name="routedEventArgs">The routed event arguments containing the source object to start the search from.</param>
        /// <param name="stopAt">Optional instance to stop the upwards search from the given element if it is found in the
        /// visual or logical tree. If the root window is reached or if the visual parent could not be found
        /// <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the object, or <c>null</c> if the event args were <c>null</c>, or
        /// the visual parent of the object could not be found.</returns>
        public static T? OriginalSourceOrVisualParent<T>(this RoutedEventArgs? routedEventArgs, object? stopAt = null)
          where T : Visual => routedEventArgs is null ? null : SourceOrVisualParent<T>(routedEventArgs.OriginalSource, stopAt);

        /// <summary>Uses the original source as visual parent, if the original source is not a visual,
        /// e.g. when the data is bound to a non-visual FrameworkContentElement derived object.</summary>
        /// <typeparam name="T">The expected type of the visual parent; usually FrameworkElement or ContentControl.</typeparam>
        /// <param name="routedEventArgs">The routed event arguments containing the source object to start the search from.</param>
        /// <param name="stopAtPredicate">The predicate to use for stopping the upwards
        ///   search from the given <paramref name="routedEventArgs"/>. If this predicate
        ///   returns true, the search will end and <c>null</c> will be returned.</param>
        /// <returns>The visual parent of the object, or <c>null</c> if the event args were <c>null</c>, or
        /// the visual parent of the object could not be found.</returns>
        public static T? OriginalSourceOrVisualParent<T>(this RoutedEventArgs? routedEventArgs, Predicate<object>? stopAtPredicate)
          where T : Visual => routedEventArgs is null ? null : SourceOrVisualParent<T>(routedEventArgs.OriginalSource, stopAtPredicate);

        /// <summary>Uses the original source as visual parent, if the original source is not a visual,
        /// e.g. when the data is bound to a non-visual FrameworkContentElement derived object.
        /// Additionally, this method checks the name to see if the parent is what we are looking for
        /// and the search is stoped from the specified source or from the optionally given element.</summary>
        /// <typeparam name="T">The expected type of the visual parent; usually FrameworkElement or ContentControl.</typeparam>
        /// <param name="routedEventArgs">The routed event arguments containing the source object to start the search from.</param>
        /// <param name="name">The expected name of the parent element.</param>
        /// <returns>The visual parent of the object, or <c>null</c> if the event args were <c>null</c>, or
        /// the visual parent of the object could not be found.</returns>
        public static T? OriginalSourceOrVisualParent<T>(this RoutedEventArgs? routedEventArgs, string name)
          where T : FrameworkElement => routedEventArgs is null ? null : SourceOrVisualParent<T>(routedEventArgs.OriginalSource, name);

        /// <summary>Checks if the original source of the event is the given element or one of its child elements.</summary>
        /// <typeparam name="T">The type of the given element.</typeparam>
        /// <param name="routedEventArgs">The routed event arguments containing the source object to start the search from.</param>
        /// <param name="parent">The element to check against the original source.</param>
        /// <param name="stopAt">Additional instance where the
        /// function should stop searching if the
        /// parent is not reached.</param>
        /// <returns><c>true</c> if the given element or one of its child elements is the original source of the event,
        /// otherwise <c>false</c>. If the event args or the parent element are <c>null</c>, <c>false</c> is returned.</returns>
        public static bool IsOriginalSourceElementOrChildOfElement<T>(this RoutedEventArgs? routedEventArgs, T parent, object? stopAt = null) where T : Visual
          => !(routedEventArgs is null) && IsParentOrChildOfParent(routedEventArgs.OriginalSource, parent, stopAt);

        private static bool SafeCompareName(this FrameworkElement? element, string name) => element is not null && string.Equals(name, element.Name);

        /// <summary>Hierarchically traverses all logical parent elements of the
        /// specified element upwares until the condition to keep walking is
        /// no longer met or the root of the logical tree is reached.</summary>
        /// <param name="target">The element to start the upward walk from.</param>
        /// <param name="condition">The condition to evaluate for each parent element.</param>
        /// <returns>The result of evaluating the condition with the last parent element.</returns>
        public static bool TraverseUpwardUntilConditionMet(DependencyObject? target, Func<DependencyObject?, bool?> condition)
        {
            while (target is not null)
            {
                var cond = condition?.Invoke(target);
                if (cond.HasValue) return cond.GetValueOrDefault();
                target = GetVisualOrLogicalParent(target);
            }

            return condition?.Invoke(target).GetValueOrDefault() ?? default;
        }

        /// <summary>Searches the visual child elements of the specified parent element
        /// until an element is found which is focusable (<see cref="P:System.Windows.Media.Visual.Focusable"/> = <c>true</c>).</summary>
        /// <param name="obj">The visual parent element to search from.</param>
        /// <returns>The first child element with <see cref="P:System.Windows.Media.Visual.Focusable"/> = <c>true</c>,
        /// or <c>null</c> if no focusable child element was found.</returns>
        public static IInputElement? FindFocusableChild(this DependencyObject? obj)
        {
            for (int i = 0, cnt = VisualTreeHelper.GetChildrenCount(obj); i < cnt; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is IInputElement { Focusable: true } res) return res;
                var childRes = FindFocusableChild(child); // try to find at lower levels
                if (childRes != null) return childRes;
            }

            return null;
        }

        /// <summary>
        /// Utility method to clear the child elements of the specified <paramref name="hostPanel"/>,
        /// since it is not always clear if typed child elements use a content layer before handing
        /// over visuals to the generic <see cref="Panel.Children"/> collection.
        /// Optionally, the specified <paramref name="childCleanupAction"/> can perform
        /// additional actions for each element before clearing the child collection,
        /// e.g. cleanup navigation or other event hooks or bindings.
        /// </summary>
        /// <typeparam name="T">The type of child elements.</typeparam>
        /// <param name="hostPanel">The parent element.</param>
        /// <param name="childCleanupAction">The optional action to perform for each child element.</param>
        public static void ClearChildElements<T>(Panel hostPanel, Action<T>? childCleanupAction = null) where T : DependencyObject
        {
            if (hostPanel is null) throw new ArgumentNullException(nameof(hostPanel));
            // First get all child elements as result array before clearing,
            // to be able to have a savepoint for calling the childCleanupAction.
            var childElements = hostPanel.Children.OfType<DependencyObject>().ToArray();
            hostPanel.Children.Clear();

            foreach (var element in childElements)
            {
                // Next, always clear the data bindings and the DataContext.
                BindingOperations.ClearAllBindings(element);
                ClearDataContext(element);

                if (childCleanupAction != null && element is T typedElem) childCleanupAction(typedElem);
            }
        }

        /// <summary>Tries to get the tag property value.</summary>
        /// <param name="item">The object to get the tag property from.</param>
        /// <returns>The tag property value or <c>null</c> if the tag is not supported.</returns>
        public static object? TryGetTag(object? item) => item is FrameworkElement fe ? fe.Tag : item is FrameworkContentElement cfe ? cfe.Tag : null;
    }
}
