// Stand-in for the early F# immutable list (Microsoft.FSharp.Collections.List and Primitives.Basics.List.to_array) used by the SOAP tool.
extern alias fs;
using System.Collections;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using FSharpList = fs::Microsoft.FSharp.Collections.ListModule;

namespace Microsoft.FSharp.Collections
{
    public sealed class List<T> : IEnumerable<T>
    {
        private readonly fs::Microsoft.FSharp.Collections.FSharpList<T> items;

        private List(fs::Microsoft.FSharp.Collections.FSharpList<T> items)
        {
            this.items = items;
        }

        public static List<T> Empty
        {
            get { return new List<T>(fs::Microsoft.FSharp.Collections.FSharpList<T>.Empty); }
        }

        public static List<T> OfSeq(IEnumerable<T> source)
        {
            return new List<T>(FSharpList.OfSeq(source));
        }

        public int Length
        {
            get { return items.Length; }
        }

        public List<T> Filter(FastFunc<T, bool> predicate)
        {
            return new List<T>(FSharpList.Filter(fs::Microsoft.FSharp.Core.FSharpFunc<T, bool>.FromConverter(predicate.Invoke), items));
        }

        public List<U> Map<U>(FastFunc<T, U> mapping)
        {
            return new List<U>(FSharpList.Map(fs::Microsoft.FSharp.Core.FSharpFunc<T, U>.FromConverter(mapping.Invoke), items));
        }

        public T[] ToArray()
        {
            return FSharpList.ToArray(items);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.FSharp.Primitives.Basics
{
    public static class List
    {
        public static T[] to_array<T>(Microsoft.FSharp.Collections.List<T> list)
        {
            return list.ToArray();
        }
    }
}
