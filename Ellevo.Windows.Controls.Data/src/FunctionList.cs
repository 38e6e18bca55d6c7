using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>The MarketScript functions of the UDFLanguage resource, as read by <see cref="MarketScriptEditorHelpers"/>.</summary>
    public class FunctionList
    {
        [XmlElement("Function")]
        public List<FunctionCompletion> List { get; set; } = new List<FunctionCompletion>();
    }
}
