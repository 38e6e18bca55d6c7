/*
 * Extension methods that read a daily bar's high, low or midpoint and fall back to Close when the
 * needed values are missing; GetMidPoint averages Low and High only when both are present.
 */
using QuadeRex;

namespace Ellevo.Data
{
    public static class StandardDailyBarHelpers
    {
        public static double? GetHighOrClose<TBar>(this TBar bar) where TBar : IStandardDailyBar
        {
            return bar.High ?? bar.Close;
        }

        public static double? GetLowOrClose<TBar>(this TBar bar) where TBar : IStandardDailyBar
        {
            return bar.Low ?? bar.Close;
        }

        public static double? GetMidPoint<TBar>(this TBar bar) where TBar : IStandardDailyBar
        {
            if (bar.Low != null && bar.High != null)
            {
                return (bar.Low.Value + bar.High.Value) / 2.0;
            }

            return bar.Close;
        }
    }
}
