/*
 * Shared transformers that read a cell's raw Value2, its formula text, or the Range itself, for
 * TableReader's value and cell getters.
 */
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    internal static class CellTransformers
    {
        public static readonly CellTransformer<object> Value2 = (Range r) => { return r.Value2; };

        public static readonly CellTransformer<string> Formula = (Range r) => r.Formula;

        public static readonly CellTransformer<Range> PassThrough = (Range r) => r;
    }
}
