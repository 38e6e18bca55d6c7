namespace Ellevo.Presentation
{
    using System;
    using System.Windows;

    /// <summary>
    /// Provides "static boxed" references to all possible values of <see cref="System.Windows.Visibility"/>, avoiding unnecessary boxing operations.
    /// </summary>
    public static class VisibilityBoxes
    {
        /// <summary>
        /// References a boxed <see cref="System.Windows.Visibility.Visible"/> value.
        /// </summary>
        public static object Visible { get; } = Visibility.Visible;

        /// <summary>
        /// References a boxed <see cref="System.Windows.Visibility.Hidden"/> value.
        /// </summary>
        public static object Hidden { get; } = Visibility.Hidden;

        /// <summary>
        /// References a boxed <see cref="System.Windows.Visibility.Collapsed"/> value.
        /// </summary>
        public static object Collapsed { get; } = Visibility.Collapsed;

        /// <summary>
        /// Returns the boxed reference for the given <see cref="System.Windows.Visibility"/> value.
        /// </summary>
        /// <param name="value">
        /// A <see cref="System.Windows.Visibility"/> value to box.
        /// </param>
        /// <returns>
        /// The boxed result.
        /// </returns>
        public static object Box(this Visibility value)
        {
            switch (value)
            {
                case Visibility.Visible:
                    return Visible;
                case Visibility.Hidden:
                    return Hidden;
                case Visibility.Collapsed:
                    return Collapsed;
                default:
                    throw new NotSupportedException($"Unsupported Visibility value ({value}).");
            }
        }
    }
}
