/*
 * Parameters render into a StringBuilder or serialize to text; ParameterParserFunc parses text
 * back using a format provider.
 */
using System;
using System.Text;

namespace Ellevo.Data
{
    /// <summary>
    /// Serializable parameter
    /// </summary>
    public interface Parameter
    {
        void RenderToString(StringBuilder sb);
        string Serialize();
    }

    public delegate Parameter ParameterParserFunc(string s, IFormatProvider formatProvider);
}
