using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>A function of the MarketScript language offered by the formula editor, under each of its valid names.</summary>
    public class FunctionCompletion
    {
        [XmlArrayItem("Name")]
        public List<string> ValidNames { get; set; } = new List<string>();
    }
}
