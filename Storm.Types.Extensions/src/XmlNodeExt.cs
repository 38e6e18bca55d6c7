using System;
using System.Xml;
using Microsoft.FSharp.Core;

namespace Storm.Types.Extensions
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class XmlNodeExt
    {
        /// <summary>
        /// Wraps the first node matching the XPath query as Some, or returns None.
        /// </summary>
        public static FSharpOption<XmlNode> f(XmlNode x, string xpath)
        {
            try
            {
                // SelectSingleNode returns null when no node matches, which becomes None below.
                var n = x.SelectSingleNode(xpath);
                if (!(n == null))
                {
                    return FSharpOption<XmlNode>.Some(n);
                }
                else
                {
                    return FSharpOption<XmlNode>.None;
                }
            }
            catch (Exception)
            {
                // Any exception, such as one from an invalid XPath expression, also yields None
                // instead of propagating.
                return FSharpOption<XmlNode>.None;
            }
        }
    }
}
