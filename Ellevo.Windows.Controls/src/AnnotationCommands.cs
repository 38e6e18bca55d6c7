/*
 * Declares two routed commands, PreviousDate and NextDate, which elements can raise and handle
 * through WPF command routing.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Ellevo.Windows.Controls
{
    public static class AnnotationCommands
    {
        public static readonly RoutedCommand PreviousDateCommand = new RoutedCommand("PreviousDate", typeof(MenuItem));
        public static readonly RoutedCommand NextDateCommand = new RoutedCommand("NextDate", typeof(MenuItem));
    }
}
