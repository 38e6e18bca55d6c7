/*
 * Returns one cached boxed object for each declared enum value, so boxing the same value again
 * reuses that object. Values that are not declared in the enum are boxed normally.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Connectivity.IpcClient
{
    internal class EnumBox
    {
        public static object Box<T>(T val) where T : struct
        {
            return Storage<T>.Map.TryGetValue(val, out object boxedValue) ? boxedValue : val;
        }

        private class Storage<T>
        {
            /// <summary>
            /// Each type argument gets its own map, filled once by the static constructor.
            /// </summary>
            public static readonly SortedList<T, object> Map;

            static Storage()
            {
                Map = new SortedList<T, object>();

                foreach (var enumVal in Enum.GetValues(typeof(T)))
                    Map[(T)enumVal] = enumVal;
            }
        }
    }
}
