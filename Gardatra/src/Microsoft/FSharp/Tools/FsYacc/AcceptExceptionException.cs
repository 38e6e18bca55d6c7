/*
 * Defines an exception that carries one payload object and supports ordering and budget-limited
 * structural hashing over that payload.
 */
namespace Microsoft.FSharp.Tools.FsYacc
{
    using Microsoft.FSharp.Core;
    using System;

    [CompilationMapping(SourceLevelConstruct.Exception)]
    public partial class AcceptExceptionException : Exception, IStructuralHash, IComparable
    {
        public object data0;

        public AcceptExceptionException(object data0)
        {
            this.data0 = data0;
        }

        /// <summary>
        /// The same reference gives 0. An exception of another type is ordered by an ordinal
        /// comparison of the two type names. Otherwise the two payloads are compared structurally.
        /// </summary>
        public int CompareTo(Exception obj)
        {
            if (this == obj)
            {
                return 0;
            }
            if (!(obj is AcceptExceptionException))
            {
                return string.CompareOrdinal(this.GetType().ToString(), obj.GetType().ToString());
            }
            return LanguagePrimitives.HashCompare.StructuralComparisonGeneric<object>(this.data0, ((AcceptExceptionException) obj).data0);
        }

        public int GetStructuralHashCode(ref int nRemainingNodes)
        {
            int num = 0;
            // This spends one unit of the caller's node budget. If that empties it (an entry value
            // of 1 becomes 0), the result is 0 and the payload is never hashed.
            nRemainingNodes--;
            if (nRemainingNodes != 0)
            {
                num = LanguagePrimitives.HashCompare.StructuralHashParamGeneric<object>(this.data0, ref nRemainingNodes) + (num << 1);
            }
            return num;
        }
    }
}
