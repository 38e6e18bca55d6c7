/*
 * Declares two shared routed commands; only ClearColor is a RoutedUICommand, so only it carries
 * display text.
 */
using System.Windows.Input;

namespace Ellevo.Windows.Controls
{
    public static class ControlCommands
    {
        public static readonly RoutedCommand ChangeColor = new RoutedCommand("Change Color", typeof(ControlCommands));
        public static readonly RoutedUICommand ClearColor = new RoutedUICommand("Clear Color", "Clear Color", typeof(ControlCommands));
    }
}
