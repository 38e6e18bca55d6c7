/*
 * Lets a caller attach an EventHandler to a DataGridColumn that is invoked whenever that column's
 * Visibility changes. Assigning the attached property registers the handler through a shared
 * property descriptor for DataGridColumn.VisibilityProperty, and replacing or clearing it
 * unregisters the previous handler first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public static class DataGridColumnVisibilityTracker
    {
        public static readonly DependencyProperty VisibilityChangedCallbackProperty =
            DependencyProperty.RegisterAttached(
                "VisibilityChangedCallback",
                typeof(EventHandler),
                typeof(DataGridColumnVisibilityTracker),
                new PropertyMetadata(null, OnVisibilityChangedCallbackValueChanged)
                );

        public static EventHandler GetVisibilityChangedCallback(DependencyObject obj)
        {
            return (EventHandler) obj.GetValue(VisibilityChangedCallbackProperty);
        }

        public static void SetVisibilityChangedCallback(DependencyObject obj, EventHandler handler)
        {
            obj.SetValue(VisibilityChangedCallbackProperty, handler);
        }
        /// <summary>
        /// Old handler is removed before the new one is added, so reassigning the property never
        /// leaves two handlers attached; assigning null only removes.
        /// </summary>
        private static void OnVisibilityChangedCallbackValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            EventHandler oldHandler = e.OldValue as EventHandler;
            if (oldHandler != null)
            {
                s_dataGridColumnVisibilityPropertyDescriptor.RemoveValueChanged(obj, oldHandler);
            }

            EventHandler newHandler = e.NewValue as EventHandler;
            if (newHandler != null)
            {
                s_dataGridColumnVisibilityPropertyDescriptor.AddValueChanged(obj, newHandler);
            }
        }

        /// <summary>
        /// Descriptor for the column Visibility property; AddValueChanged on it calls the handler
        /// each time that property changes on the given object.
        /// </summary>
        private static readonly DependencyPropertyDescriptor s_dataGridColumnVisibilityPropertyDescriptor =
            DependencyPropertyDescriptor.FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn));
    }
}
