using System;
using System.Windows;

namespace Ellevo.Presentation
{
    public static class OverridePropertyHelpers
    {
        /// <summary>
        /// Adds a change callback for <paramref name="forType"/>; the default value and the options of the base metadata are kept.
        /// </summary>
        public static void OverrideMetadata(DependencyProperty property, Type forType, PropertyChangedCallback propertyChangedCallback)
        {
            property.OverrideMetadata(forType, new FrameworkPropertyMetadata(propertyChangedCallback));
        }

        public static void OverrideMetadata(DependencyProperty property, Type forType, PropertyChangedCallback propertyChangedCallback, FrameworkPropertyMetadataOptions options)
        {
            property.OverrideMetadata(forType, new FrameworkPropertyMetadata(property.GetMetadata(forType).DefaultValue, options, propertyChangedCallback));
        }
    }
}
