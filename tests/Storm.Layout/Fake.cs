using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Storm.Layout;

namespace Storm.Tests.StormLayout
{
    /// <summary>Implements an interface from a table of property values (a delegate answers a call with arguments); other members return their defaults.</summary>
    public class Fake<T> : DispatchProxy
    {
        private Dictionary<string, object> _values;

        public static T With(params (string name, object value)[] values)
        {
            var proxy = Create<T, Fake<T>>();
            (proxy as Fake<T>)._values = values.ToDictionary(v => v.name, v => v.value);
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name.StartsWith("get_") ? method.Name.Substring(4) : method.Name;
            if (_values.TryGetValue(name, out var value))
                return value is System.Delegate call && args.Length > 0 ? call.DynamicInvoke(args) : value;
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? System.Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    public static class Sheet
    {
        /// <summary>Every placed cell's text by its A1 address.</summary>
        public static Dictionary<string, string> Cells(IEnumerable<IRange> ranges)
        {
            var cells = new Dictionary<string, string>();
            foreach (var range in ranges)
                for (int x = 0; x < range.Height; x++)
                    for (int y = 0; y < range.Width; y++)
                    {
                        var cell = range[x, y];
                        if (cell != null && cell.Position != null)
                            cells[LayoutUtils.AddressOf(range.Position.Offset(cell.Position), ReferenceType.Floating)] = cell.Value;
                    }
            return cells;
        }
    }
}
