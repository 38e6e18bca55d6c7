/*
 * Converts WPF colors to and from strings using Color.ToString and ColorConverter.
 */
using System.Windows.Media;

namespace Storm.Ui
{
    public static class SerializationUtils
    {
        #region Colors

        public static string Serialize(Color color)
        {
            return color.ToString();
        }

        /// <summary>
        /// Any conversion failure, including a string ColorConverter cannot parse, returns false
        /// with color set to default(Color) instead of throwing.
        /// </summary>
        public static bool TryDeserialize(string rawColor, out Color color)
        {
            try
            {
                color = (Color) ColorConverter.ConvertFromString(rawColor);
                return true;
            }
            catch
            {
                color = default(Color);
                return false;
            }
        }

        #endregion
    }
}
