// Stand-in for the old F# PowerPack math library (Microsoft.FSharp.Math: INumeric, SparseMatrix, Instances) that ab/ac/gmatrix.cs calls.
namespace Microsoft.FSharp.Math
{
    public interface INumeric<T>
    {
    }

    public class SparseMatrix<A>
    {
        public A[] valsSM;
        public int[] offsetsSM;
        public int ncolsSM;
        public int[] colsSM;
    }

    public static class Instances
    {
        public static INumeric<double> FloatNumerics { get; } = new FloatNumeric();

        private sealed class FloatNumeric : INumeric<double>
        {
        }
    }
}
