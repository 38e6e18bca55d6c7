/*
 * Declares an inherited attached property holding a UserDefinedSymbolsFacet, with extension
 * accessors. Set on one element, the facet flows down the element tree to every descendant, where
 * TabbedFormulaEditor reads it through GetUdfFacet.
 */
using System.Windows;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public static class UdfFacetHelpers
    {
        /// <summary>
        /// Default is null, so elements with no ancestor that set a facet read null.
        /// </summary>
        public static readonly DependencyProperty UdfFacetProperty = DependencyProperty.RegisterAttached(
            "UdfFacet",
            typeof(UserDefinedSymbolsFacet),
            typeof(UdfFacetHelpers),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static UserDefinedSymbolsFacet GetUdfFacet(this DependencyObject obj)
        {
            return (UserDefinedSymbolsFacet)obj.GetValue(UdfFacetProperty);
        }

        public static void SetUdfFacet(this DependencyObject obj, UserDefinedSymbolsFacet value)
        {
            obj.SetValue(UdfFacetProperty, value);
        }
    }
}
