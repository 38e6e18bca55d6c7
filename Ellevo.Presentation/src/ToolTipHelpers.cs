namespace Ellevo.Presentation
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;

    using QuadeRex;

    /// <summary>
    /// Provides supplementary attached properties and methods for invoking tooltips.
    /// </summary>
    public static class ToolTipHelpers
    {
        /// <summary>
        /// Identifies the ErrorToolTip attached property.
        /// </summary>
        public static readonly DependencyProperty ErrorToolTipProperty =
            DependencyProperty.RegisterAttached(
                "ErrorToolTip",
                typeof(ToolTip),
                typeof(ToolTipHelpers),
                new UIPropertyMetadata(null, OnErrorToolTipChanged));

        /// <summary>
        /// Identifies the ErrorToolTipContent attached property.
        /// </summary>
        public static readonly DependencyProperty ErrorToolTipContentProperty =
            DependencyProperty.RegisterAttached(
                "ErrorToolTipContent",
                typeof(object),
                typeof(ToolTipHelpers),
                new UIPropertyMetadata(null, OnErrorToolTipContentChanged));

        /// <summary>
        /// Identifies the ErrorToolTipTemplate attached property.
        /// </summary>
        public static readonly DependencyProperty ErrorToolTipTemplateProperty =
            DependencyProperty.RegisterAttached(
                "ErrorToolTipTemplate",
                typeof(ControlTemplate),
                typeof(ToolTipHelpers),
                new FrameworkPropertyMetadata(null, OnToolTipTemplateChanged));

        /// <summary>
        /// Identifies the ErrorToolTipContentTemplate attached property.
        /// </summary>
        public static readonly DependencyProperty ErrorToolTipContentTemplateProperty =
            DependencyProperty.RegisterAttached(
                "ErrorToolTipContentTemplate",
                typeof(DataTemplate),
                typeof(ToolTipHelpers),
                new UIPropertyMetadata(null, OnToolTipContentTemplateChanged));

        /// <summary>
        /// Identifies the ToolTipTemplate attached property.
        /// </summary>
        public static readonly DependencyProperty ToolTipTemplateProperty =
            DependencyProperty.RegisterAttached(
                "ToolTipTemplate",
                typeof(ControlTemplate),
                typeof(ToolTipHelpers),
                new FrameworkPropertyMetadata(null, OnToolTipTemplateChanged));

        /// <summary>
        /// Identifies the ToolTipContentTemplate attached property.
        /// </summary>
        public static readonly DependencyProperty ToolTipContentTemplateProperty =
            DependencyProperty.RegisterAttached(
                "ToolTipContentTemplate",
                typeof(DataTemplate),
                typeof(ToolTipHelpers),
                new UIPropertyMetadata(null, OnToolTipContentTemplateChanged));

        private static void OnErrorToolTipChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            var oldToolTip = e.OldValue as ToolTip;
            if (oldToolTip != null)
            {
                BindingOperations.ClearBinding(oldToolTip, ToolTip.IsOpenProperty);
            }

            var targetElement = depObj as UIElement;
            if (targetElement == null)
            {
                return;
            }

            var toolTip = e.NewValue as ToolTip;
            if (toolTip == null)
            {
                return;
            }

            toolTip.PlacementTarget = targetElement;
            toolTip.Placement = PlacementMode.Bottom;

            var errorToolTipTemplate = ToolTipHelpers.GetErrorToolTipTemplate(targetElement);
            if (errorToolTipTemplate != null)
            {
                toolTip.Template = errorToolTipTemplate;
            }

            var errorToolTipContentTemplate = ToolTipHelpers.GetErrorToolTipContentTemplate(targetElement);
            if (errorToolTipContentTemplate != null)
            {
                toolTip.ContentTemplate = errorToolTipContentTemplate;
            }

            if (toolTip.Content == null)
            {
                object toolTipContent = ToolTipHelpers.GetErrorToolTipContent(targetElement);
                if (toolTipContent != null)
                {
                    toolTip.Content = toolTipContent;
                }
                else
                {
                    var messageBinding = new MultiBinding
                    {
                        Mode = BindingMode.OneWay,
                        Converter = new ValidationErrorMessageConverter(toolTip, ContentControl.ContentProperty)
                    };

                    messageBinding.Bindings.Add(GetHasErrorBinding(targetElement));
                    messageBinding.Bindings.Add(
                        new Binding
                        {
                            Path = new PropertyPath(Validation.ErrorsProperty),
                            Mode = BindingMode.OneWay,
                            Source = targetElement
                        });

                    toolTip.SetBinding(ContentControl.ContentProperty, messageBinding);
                }
            }

            var openBinding = new MultiBinding
                {
                    Mode = BindingMode.OneWay,
                    Converter = BooleanConverters.MultiAnd
                };
            openBinding.Bindings.Add(GetHasErrorBinding(targetElement));
            openBinding.Bindings.Add(
                new Binding
                {
                    Path = new PropertyPath(UIElement.IsKeyboardFocusWithinProperty),
                    Mode = BindingMode.OneWay,
                    Source = targetElement
                });
            toolTip.SetBinding(ToolTip.IsOpenProperty, openBinding);
        }

        private static Binding GetHasErrorBinding(UIElement targetElement)
        {
            return
                new Binding
                {
                    Path = new PropertyPath(Validation.HasErrorProperty),
                    Mode = BindingMode.OneWay,
                    Source = targetElement
                };
        }

        /// <summary>
        /// Returns the value of the ErrorToolTip attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to get.
        /// </param>
        /// <returns>
        /// The value of the dependency property.
        /// </returns>
        public static ToolTip GetErrorToolTip(DependencyObject obj)
        {
            return obj.GetValue(ErrorToolTipProperty) as ToolTip;
        }

        /// <summary>
        /// Sets the value of the ErrorToolTip attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to set.
        /// </param>
        /// <param name="value">
        /// The value to set the property to.
        /// </param>
        public static void SetErrorToolTip(DependencyObject obj, ToolTip value)
        {
            obj.SetValue(ErrorToolTipProperty, value);
        }

        /// <summary>
        /// Returns the value of the ErrorToolTipContent attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to get.
        /// </param>
        /// <returns>
        /// The value of the dependency property.
        /// </returns>
        public static object GetErrorToolTipContent(DependencyObject obj)
        {
            return obj.GetValue(ErrorToolTipContentProperty);
        }

        /// <summary>
        /// Sets the value of the ErrorToolTipContent attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to set.
        /// </param>
        /// <param name="value">
        /// The value to set the property to.
        /// </param>
        public static void SetErrorToolTipContent(DependencyObject obj, object value)
        {
            obj.SetValue(ErrorToolTipContentProperty, value);
        }

        /// <summary>
        /// Returns the value of the ErrorToolTipTemplate attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to get.
        /// </param>
        /// <returns>
        /// The value of the dependency property.
        /// </returns>
        public static ControlTemplate GetErrorToolTipTemplate(DependencyObject obj)
        {
            return obj.GetValue(ErrorToolTipTemplateProperty) as ControlTemplate;
        }

        /// <summary>
        /// Sets the value of the ErrorToolTipTemplate attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to set.
        /// </param>
        /// <param name="value">
        /// The value to set the property to.
        /// </param>
        public static void SetErrorToolTipTemplate(DependencyObject obj, ControlTemplate value)
        {
            obj.SetValue(ErrorToolTipTemplateProperty, value);
        }

        /// <summary>
        /// Returns the value of the ErrorToolTipContentTemplate attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to get.
        /// </param>
        /// <returns>
        /// The value of the dependency property.
        /// </returns>
        public static DataTemplate GetErrorToolTipContentTemplate(DependencyObject obj)
        {
            return obj.GetValue(ErrorToolTipContentTemplateProperty) as DataTemplate;
        }

        /// <summary>
        /// Sets the value of the ErrorToolTipContentTemplate attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to set.
        /// </param>
        /// <param name="value">
        /// The value to set the property to.
        /// </param>
        public static void SetErrorToolTipContentTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(ErrorToolTipContentTemplateProperty, value);
        }

        /// <summary>
        /// Returns the value of the ToolTipTemplate attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to get.
        /// </param>
        /// <returns>
        /// The value of the dependency property.
        /// </returns>
        public static ControlTemplate GetToolTipTemplate(DependencyObject obj)
        {
            return obj.GetValue(ToolTipTemplateProperty) as ControlTemplate;
        }

        /// <summary>
        /// Sets the value of the ToolTipTemplate attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to set.
        /// </param>
        /// <param name="value">
        /// The value to set the property to.
        /// </param>
        public static void SetToolTipTemplate(DependencyObject obj, ControlTemplate value)
        {
            obj.SetValue(ToolTipTemplateProperty, value);
        }

        /// <summary>
        /// Returns the value of the ToolTipContentTemplate attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to get.
        /// </param>
        /// <returns>
        /// The value of the dependency property.
        /// </returns>
        public static DataTemplate GetToolTipContentTemplate(DependencyObject obj)
        {
            return obj.GetValue(ToolTipContentTemplateProperty) as DataTemplate;
        }

        /// <summary>
        /// Sets the value of the ToolTipContentTemplate attached property.
        /// </summary>
        /// <param name="obj">
        /// The object whose attached dependency property to set.
        /// </param>
        /// <param name="value">
        /// The value to set the property to.
        /// </param>
        public static void SetToolTipContentTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(ToolTipContentTemplateProperty, value);
        }

        private static ToolTip EnsureToolTipWithContent(object currentToolTipValue, object content)
        {
            var toolTip = currentToolTipValue as ToolTip;
            if (toolTip != null)
            {
                toolTip.Content = content;
                return toolTip;
            }
            else
            {
                return new ToolTip { Content = content ?? currentToolTipValue };
            }
        }

        private static void SetErrorToolTipWithContent(DependencyObject element, object content)
        {
            if (content != null)
            {
                ToolTipHelpers.SetErrorToolTip(
                    element,
                    ToolTipHelpers.EnsureToolTipWithContent(ToolTipHelpers.GetErrorToolTip(element), content));
            }
            else
            {
                var existingToolTip = ToolTipHelpers.GetErrorToolTip(element);
                if (existingToolTip != null && !object.Equals(existingToolTip.Content, content))
                {
                    existingToolTip.ClearValue(ContentControl.ContentProperty);
                }
            }
        }

        private static void OnErrorToolTipContentChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is FrameworkElement)
            {
                SetErrorToolTipWithContent((FrameworkElement)obj, e.NewValue);
            }
            else if (obj is FrameworkContentElement)
            {
                SetErrorToolTipWithContent((FrameworkContentElement)obj, e.NewValue);
            }
            else
            {
                throw new NotSupportedException(
                    "Only FrameworkElement and FrameworkContentElement are supported in ToolTipHelpers.");
            }
        }

        private static ToolTip EnsureToolTipWithTemplate(object currentToolTipValue, ControlTemplate template)
        {
            var toolTip = currentToolTipValue as ToolTip;
            if (toolTip != null)
            {
                toolTip.Template = template;
                return toolTip;
            }
            else
            {
                return new ToolTip { Template = template, Content = currentToolTipValue };
            }
        }

        private static void SetToolTipWithTemplate(DependencyProperty property, DependencyObject element, ControlTemplate template)
        {
            if (template != null)
            {
                ToolTipHelpers.SetToolTip(
                    property,
                    element,
                    ToolTipHelpers.EnsureToolTipWithTemplate(ToolTipHelpers.GetToolTip(property, element), template));
            }
            else
            {
                var existingToolTip = ToolTipHelpers.GetToolTip(property, element) as ToolTip;
                if (existingToolTip != null)
                {
                    existingToolTip.ClearValue(Control.TemplateProperty);
                }
            }
        }

        private static void OnToolTipTemplateChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is FrameworkElement)
            {
                SetToolTipWithTemplate(e.Property, (FrameworkElement)obj, e.NewValue as ControlTemplate);
            }
            else if (obj is FrameworkContentElement)
            {
                SetToolTipWithTemplate(e.Property, (FrameworkContentElement)obj, e.NewValue as ControlTemplate);
            }
            else
            {
                throw new NotSupportedException(
                    "Only FrameworkElement and FrameworkContentElement are supported in ToolTipHelpers.");
            }
        }

        private static ToolTip EnsureToolTipWithContentTemplate(object currentToolTipValue, DataTemplate contentTemplate)
        {
            var toolTip = currentToolTipValue as ToolTip;
            if (toolTip != null)
            {
                toolTip.ContentTemplate = contentTemplate;
                return toolTip;
            }
            else
            {
                return new ToolTip { ContentTemplate = contentTemplate, Content = currentToolTipValue };
            }
        }

        private static void SetToolTipWithContentTemplate(DependencyProperty property, DependencyObject element, DataTemplate template)
        {
            if (template != null)
            {
                ToolTipHelpers.SetToolTip(
                    property,
                    element,
                    ToolTipHelpers.EnsureToolTipWithContentTemplate(ToolTipHelpers.GetToolTip(property, element), template));
            }
            else
            {
                var existingToolTip = ToolTipHelpers.GetToolTip(property, element) as ToolTip;
                if (existingToolTip != null)
                {
                    existingToolTip.ClearValue(ContentControl.ContentTemplateProperty);
                }
            }
        }

        private static void OnToolTipContentTemplateChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is FrameworkElement)
            {
                SetToolTipWithContentTemplate(e.Property, (FrameworkElement)obj, e.NewValue as DataTemplate);
            }
            else if (obj is FrameworkContentElement)
            {
                SetToolTipWithContentTemplate(e.Property, (FrameworkContentElement)obj, e.NewValue as DataTemplate);
            }
            else
            {
                throw new NotSupportedException(
                    "Only FrameworkElement and FrameworkContentElement are supported in ToolTipHelpers.");
            }
        }

        private static object GetToolTip(DependencyProperty property, DependencyObject element)
        {
            // For error tooltip properties we get the error tooltip
            if (property == ErrorToolTipContentProperty
                || property == ErrorToolTipContentTemplateProperty
                || property == ErrorToolTipTemplateProperty)
            {
                return ToolTipHelpers.GetErrorToolTip(element);
            }

            // Otherwise we will get what ever tooltip current configured
            return ToolTipService.GetToolTip(element);
        }

        private static void SetToolTip(DependencyProperty property, DependencyObject element, ToolTip toolTip)
        {
            // For error tooltip properties we set the error tooltip
            if (property == ErrorToolTipContentProperty
                || property == ErrorToolTipContentTemplateProperty
                || property == ErrorToolTipTemplateProperty)
            {
                ToolTipHelpers.SetErrorToolTip(element, toolTip);
                return;
            }

            // Otherwise we will set what ever tooltip current configured
            ToolTipService.SetToolTip(element, toolTip);
        }

        private sealed class ValidationErrorMessageConverter : IMultiValueConverter
        {
            private readonly DependencyObject _targetObject;
            private readonly DependencyProperty _targetProperty;
            private ReadOnlyObservableCollection<ValidationError> _errors;

            public ValidationErrorMessageConverter(DependencyObject targetObject, DependencyProperty targetProperty)
            {
                _targetObject = targetObject ?? throw new ArgumentNullException(nameof(targetObject));
                _targetProperty = targetProperty ?? throw new ArgumentNullException(nameof(targetProperty));
            }

            private ReadOnlyObservableCollection<ValidationError> Errors
            {
                get { return _errors; }

                set
                {
                    if (value != _errors)
                    {
                        _errors?.RemovePropertyChangedHandler(OnCollectionPropertyChanged);

                        _errors = value;

                        _errors?.AddPropertyChangedHandler(OnCollectionPropertyChanged);
                    }
                }
            }

            object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                var hasError = values[0];
                if (hasError is bool)
                {
                    if ((bool)hasError == true)
                    {
                        var errors = values[1] as ReadOnlyObservableCollection<ValidationError>;
                        if (errors != null)
                        {
                            Errors = errors;
                            object validationMessages = null;
                            foreach (var error in errors)
                            {
                                var message = error?.ErrorContent;
                                if (message != null)
                                {
                                    validationMessages = message;
                                }
                            }

                            if (validationMessages != null)
                            {
                                return validationMessages;
                            }
                        }
                    }
                    else
                    {
                        return null;
                    }
                }

                return parameter ?? DependencyProperty.UnsetValue;
            }

            private void OnCollectionPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (sender == _errors)
                {
                    if (e.MatchesWith("Item[]", true))
                    {
                        BindingOperations.GetMultiBindingExpression(_targetObject, _targetProperty)?.UpdateTarget();
                    }
                }
                else if (sender is INotifyPropertyChanged collection)
                {
                    collection.RemovePropertyChangedHandler(OnCollectionPropertyChanged);
                }
            }

            object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
