/*
 * Defines an exception type without data whose comparison treats any two instances as equal and
 * orders it against other objects by runtime type name; its structural hash is constant.
 */
using System;
using Microsoft.FSharp.Core;

namespace Microsoft.FSharp.Tools.FsYacc
{
    [CompilationMapping(SourceLevelConstruct.Exception)]
    public class RecoverableParseErrorExceptionException : Exception, IStructuralHash, IComparable
    {
        public RecoverableParseErrorExceptionException()
        {
        }

        public int CompareTo(object obj)
        {
            if ((object)this == (object)obj)
            {
                return 0;
            }
            if (!(obj is RecoverableParseErrorExceptionException))
            {
                string str = this.GetType().ToString();
                // Ordinal comparison of the full type names gives a fixed, culture-independent
                // order across exception types.
                return string.CompareOrdinal(str, obj.GetType().ToString());
            }
            return 0;
        }

        public int GetStructuralHashCode(ref int nRemainingNodes)
        {
            int res = 0;
            nRemainingNodes--;
            return res;
        }
    }
}
