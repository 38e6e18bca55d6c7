using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Ellevo.Presentation
{
    public static class MarkupExtensionHelpers
    {
        public static IProvideValueTarget TryGetTargetInformationService(this IServiceProvider serviceProvider) =>
            serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;

        /// <summary>
        /// True while a template is being built: the target is then a shared placeholder, not the element the value ends up on.
        /// </summary>
        public static bool IsTemplateAssignment(this IProvideValueTarget provideValueTarget) =>
            provideValueTarget.TargetObject?.GetType().FullName == "System.Windows.SharedDp";

        public static Type TryGetTargetPropertyType(this IProvideValueTarget provideValueTarget)
        {
            switch (provideValueTarget.TargetProperty)
            {
                case DependencyProperty dependencyProperty: return dependencyProperty.PropertyType;
                case PropertyInfo propertyInfo: return propertyInfo.PropertyType;
                default: return null;
            }
        }
    }
}
