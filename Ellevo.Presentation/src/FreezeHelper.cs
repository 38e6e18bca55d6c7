/*
 * Makes WPF resources immutable. GetFrozen freezes a Freezable when it can and returns the same
 * instance. FreezeOrSeal seals a Style or FrameworkTemplate and freezes a Freezable, returning
 * true once sealed or frozen, false for a Freezable that cannot freeze, and null for null or any
 * other type.
 */
using System.Windows;

namespace Ellevo.Presentation
{
    public static class FreezeHelper
    {
        public static T GetFrozen<T>(this T x)
            where T : Freezable
        {
            // When CanFreeze is false the object comes back unfrozen with no error.
            if (x.CanFreeze)
                x.Freeze();

            return x;
        }

        public static bool? FreezeOrSeal(object obj)
        {
            if (obj is null)
                return null;

            if (obj is Style style)
            {
                if (!style.IsSealed)
                    style.Seal();

                return style.IsSealed;
            }

            if (obj is FrameworkTemplate template)
            {
                if (!template.IsSealed)
                    template.Seal();

                return template.IsSealed;
            }

            if (obj is Freezable freezable)
            {
                if (freezable.CanFreeze)
                {
                    if (!freezable.IsFrozen)
                        freezable.Freeze();

                    return freezable.IsFrozen;
                }
                else
                {
                    return false;
                }
            }

            return null;
        }
    }
}
