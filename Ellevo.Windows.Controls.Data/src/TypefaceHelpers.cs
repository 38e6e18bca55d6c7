using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ellevo.Windows.Controls.Data
{
  /// <summary>
  /// Extension methods around Typeface generation
  /// </summary> 
  public static class TypefaceHelpers
  {
    /// <summary>
    /// Generate a typeface instance having the various properties
    /// of the supplied <see cref="Control"/>
    /// </summary>
    public static Typeface TypefaceFromControl(Control control)
    {
      return new Typeface(
        control.FontFamily,
        control.FontStyle,
        control.FontWeight,
        control.FontStretch
        );
    }

    /// <summary>
    /// Clone a typeface
    /// </summary>
    public static Typeface Clone(this Typeface original)
    {
      return new Typeface(
        original.FontFamily,
        original.Style,
        original.Weight,
        original.Stretch);
    }

    /// <summary>
    /// Extension method to collectively initialize these members of a <see cref="Control"/>.
    /// </summary>
    /// <param name="control">The <see cref="Control"/> instance</param>
    /// <param name="typeface">The source <see cref="Typeface"/> instance.</param>
    /// <param name="fontSize">
    /// Optional desired font size.  If either omitted or negative, font size remains unchanged.
    /// </param>
    public static void InitializeControlFromTypeface(this Control control, Typeface typeface, double? fontSize = null)
    {
      if (null != control)
      {
        if (null != typeface)
        {
          control.FontFamily = typeface.FontFamily;
          control.FontStyle = typeface.Style;
          control.FontWeight = typeface.Weight;
          control.FontStretch = typeface.Stretch;
        }
        if (fontSize.HasValue && (fontSize.Value >= 0))
        {
          control.FontSize = fontSize.Value;
        }
      }
    }

    /// <summary>
    /// Obtain the best match typeface based on the supplied family and style resource.
    /// </summary>
    public static Typeface GetBestTypeface(FontFamily family, FontStyle style, FontWeight weight, FontStretch stretch)
    {
      foreach (var tf in family.GetTypefaces())
      {
        if (tf.Style == style
          && tf.Weight == weight
          && tf.Stretch == stretch
          )
        {
          return tf;
        }
      }
      return new Typeface(family, style, weight, stretch);
    }
  }
}
