// Stand-in for the early F# core types (Unit, FastFunc, Tuple, Option, Ref, IStructuralHash, CompilationMapping) that the SOAP tool calls.
extern alias fs;
using System;

namespace Microsoft.FSharp.Core
{
    [Serializable]
    public sealed class Unit
    {
    }

    [Serializable]
    public abstract class FastFunc<T, TResult>
    {
        public abstract TResult Invoke(T arg);
    }

    [Serializable]
    public class Tuple<T1, T2>
    {
        public Tuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }

    // None is null, as in the early library.
    [Serializable]
    public class Option<T>
    {
        public T _Some1;

        public Option(T value)
        {
            _Some1 = value;
        }

        public T Value
        {
            get { return _Some1; }
        }
    }

    [Serializable]
    public class Ref<T>
    {
        public T contents;

        public Ref(T contents)
        {
            this.contents = contents;
        }
    }

    public interface IStructuralHash
    {
        int GetStructuralHashCode(ref int nodesRemaining);
    }

    public enum SourceLevelConstruct
    {
        None = fs::Microsoft.FSharp.Core.SourceConstructFlags.None,
        SumType = fs::Microsoft.FSharp.Core.SourceConstructFlags.SumType,
        RecordType = fs::Microsoft.FSharp.Core.SourceConstructFlags.RecordType,
        ObjectType = fs::Microsoft.FSharp.Core.SourceConstructFlags.ObjectType,
        Field = fs::Microsoft.FSharp.Core.SourceConstructFlags.Field,
        Exception = fs::Microsoft.FSharp.Core.SourceConstructFlags.Exception,
        Closure = fs::Microsoft.FSharp.Core.SourceConstructFlags.Closure,
        Module = fs::Microsoft.FSharp.Core.SourceConstructFlags.Module
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class CompilationMappingAttribute : Attribute
    {
        public CompilationMappingAttribute(SourceLevelConstruct sourceConstruct)
        {
            SourceConstruct = sourceConstruct;
        }

        public CompilationMappingAttribute(SourceLevelConstruct sourceConstruct, int sequenceNumber)
        {
            SourceConstruct = sourceConstruct;
            SequenceNumber = sequenceNumber;
        }

        public SourceLevelConstruct SourceConstruct { get; }
        public int SequenceNumber { get; }
    }

    public static class LanguagePrimitives
    {
        public static class HashCompare
        {
            public static int GenericComparisonIntrinsic<T>(T x, T y)
            {
                return fs::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonIntrinsic(x, y);
            }

            public static bool GenericEqualityIntrinsic<T>(T x, T y)
            {
                return fs::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(x, y);
            }

            public static int StructuralComparisonGeneric<T>(T x, T y)
            {
                return GenericComparisonIntrinsic(x, y);
            }

            public static int GenericHashParamIntrinsic<T>(T x, ref int nodesRemaining)
            {
                nodesRemaining--;
                return fs::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashIntrinsic(x);
            }

            public static int StructuralHashParamGeneric<T>(T x, ref int nodesRemaining)
            {
                return GenericHashParamIntrinsic(x, ref nodesRemaining);
            }
        }
    }
}
