/*
 * A MenuItem with its own default style key whose IsEnabled defaults to false, so by default it
 * shows as a disabled, non-clickable header line inside a menu.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using QuadeRex;

namespace Ellevo.Windows.Controls
{
    public class MenuHeader : MenuItem
    {
        static MenuHeader()
        {
            __menuHeaderType = typeof(MenuHeader);
            DefaultStyleKeyProperty.OverrideMetadata(__menuHeaderType,
                new FrameworkPropertyMetadata(__menuHeaderType));

            IsEnabledProperty.OverrideMetadata(__menuHeaderType,
                new FrameworkPropertyMetadata(BooleanBoxes.FalseBox));
        }

        private static readonly Type __menuHeaderType;
    }
}
