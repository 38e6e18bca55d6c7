using System;

namespace Microsoft.FSharp.Tools.FsYacc
{
    public partial class AcceptExceptionException
    {
        public int CompareTo(object obj)
        {
            return this.CompareTo((Exception) obj);
        }
    }
}
