namespace Ellevo.Windows.Controls
{
    using System.Windows.Input;

    /// <summary>
    /// Provides tab-related commands.
    /// </summary>
    public class TabCommands
    {
        /// <summary>
        /// Closes the specified tab (parameter: integer index or TabBarItem).
        /// </summary>
        public static readonly RoutedCommand CloseTabCommand;

        /// <summary>
        /// Closes all tabs (parameter: integer index or TabBarItem).
        /// </summary>
        public static readonly RoutedCommand CloseAllTabCommand;

        /// <summary>
        /// Pins a tab (parameter: integer index or TabBarItem).
        /// </summary>
        public static readonly RoutedCommand PinTabCommand;

        /// <summary>
        /// Adds a new tab (parameter: content object).
        /// </summary>
        public static readonly RoutedCommand AddNewTabCommand;

        /// <summary>
        /// Clones an existing tab (parameter: integer index or TabBarItem).
        /// </summary>
        public static readonly RoutedCommand CloneTabCommand;

        /// <summary>
        /// Renames an existing tab (parameter: integer index or TabBarItem).
        /// </summary>
        public static readonly RoutedCommand RenameTabCommand;

        public static readonly RoutedCommand FindTabSourceCommand;
    }
}
