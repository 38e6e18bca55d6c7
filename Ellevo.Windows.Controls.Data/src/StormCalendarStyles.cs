/*
 * Fetches the calendar style dictionary from the shared resource dictionary cache on first access.
 * It then keeps the dictionary in a static field, so later reads return that same instance.
 */
using System.Windows;

namespace Ellevo.Windows.Controls.Data
{
    public static class StormCalendarStyles
    {
        private static readonly object __syncRoot = new object();
        private static ResourceDictionary __sharedInstance;

        public static ResourceDictionary SharedInstance
        {
            get
            {
                // The lock makes the null check and the assignment one step, so concurrent first
                // reads call GetOrAdd only once.
                lock (__syncRoot)
                {
                    if (__sharedInstance is null)
                        __sharedInstance = Ellevo.Presentation.SharedResourceDictionaryCache.GetOrAdd("pack://application:,,,/Ellevo.Windows.Controls.Data;component/StormStyles/StormCalendar.xaml");
                    return __sharedInstance;
                }
            }
        }
    }
}
