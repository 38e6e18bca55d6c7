using System.Windows;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class UdfFacetHelpers
    {
        public static readonly DependencyProperty UdfFacetProperty = DependencyProperty.RegisterAttached(
            "UdfFacet",
            typeof(UserDefinedSymbolsFacet),
            typeof(UdfFacetHelpers),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static UserDefinedSymbolsFacet GetUdfFacet(DependencyObject obj)
        {
            return (UserDefinedSymbolsFacet)obj.GetValue(UdfFacetProperty);
        }

        public static void SetUdfFacet(DependencyObject obj, UserDefinedSymbolsFacet value)
        {
            obj.SetValue(UdfFacetProperty, value);
        }
    }
}
