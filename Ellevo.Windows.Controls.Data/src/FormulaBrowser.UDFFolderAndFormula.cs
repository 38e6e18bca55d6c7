/*
 * Models the nodes of a folder-and-formula tree: a base node with a header and an observable list
 * of children, a folder node that adds nothing to it, and a formula node that wraps a user-defined
 * formula leaf. The formula node implements IXmlSerializable, writing one element whose attributes
 * carry the leaf's symbol, definition, description, syntax version and, when set, parent id and
 * visibility. WriteXml omits the two optional attributes when they are null, and ReadXml turns
 * their absence back into null, so a round trip keeps them unset.
 */
using QuadeRex;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Ellevo.Windows.Controls.Data
{
    public class UDFFolderAndFormula
    {
        public string Header { get; set; }

        public ObservableCollection<UDFFolderAndFormula> Children { get; set; }

        /// <summary>
        /// Leaves Header and Children null; the parameterless UDFFormula constructor chains to this
        /// one.
        /// </summary>
        public UDFFolderAndFormula()
        {
        }

        /// <summary>
        /// Every node built with a header starts with an empty, non-null child list.
        /// </summary>
        public UDFFolderAndFormula(string header)
        {
            Header = header;
            Children = new ObservableCollection<UDFFolderAndFormula>();
        }

    }

    public class UDFFolder : UDFFolderAndFormula
    {

        public UDFFolder(string name)
            : base(name)
        {
        }

    }

    public class UDFFormula : UDFFolderAndFormula, IXmlSerializable
    {

        /// <summary>
        /// Kept as the concrete leaf type so ReadXml can set its properties; callers see it only
        /// through Leaf as the base tree-leaf type.
        /// </summary>
        private Ellevo.Data.TorriRix.UserDefinedFormulaLeaf _leaf;

        public UserDefinedFormulaSymbolTreeLeaf Leaf => _leaf;

        public UDFFormula()
        {
            _leaf = new UserDefinedFormulaLeaf();
        }

        /// <summary>
        /// The header is the formula's symbol. The given object is kept as it is when it already is
        /// a UserDefinedFormulaLeaf; otherwise a new UserDefinedFormulaLeaf is built from it.
        /// </summary>
        public UDFFormula(UserDefinedFormulaSymbolTreeLeaf formula)
            : base(formula.Symbol)
        {
            _leaf = formula as Ellevo.Data.TorriRix.UserDefinedFormulaLeaf ?? new UserDefinedFormulaLeaf(formula);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            _leaf.Symbol = reader.GetAttribute("Symbol");
            _leaf.Definition = reader.GetAttribute("Definition");               
            _leaf.Description = reader.GetAttribute("Description");
            // SyntaxVersion is required: int.Parse throws when the attribute is missing (null) or
            // not an integer, unlike the optional attributes read below.
            _leaf.SyntaxVersion = int.Parse(reader.GetAttribute("SyntaxVersion"));

            if (Suid.TryParse(reader.GetAttribute("ParentId"), out var parentId))
            {
                _leaf.ParentId = parentId;
            }
            else
            {
                _leaf.ParentId = null;
            }

            // Cleared first so that a missing, empty or unknown visibility name ends as null
            // instead of keeping an earlier value.
            _leaf.Visibility = null;

            string visibilityStr = reader.GetAttribute("Visibility");
            if (!string.IsNullOrEmpty(visibilityStr)
                && System.Enum.TryParse(visibilityStr, out UserDefinedFormulaVisibility visibility))
            {
                _leaf.Visibility = visibility;
            }
            reader.MoveToContent();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("UDFFormula");
            writer.WriteAttributeString("Symbol", Leaf.Symbol);
            writer.WriteAttributeString("Definition", Leaf.Definition);
            writer.WriteAttributeString("Description", Leaf.Description);
            writer.WriteAttributeString("SyntaxVersion", Leaf.SyntaxVersion.ToString());

            if (Leaf.ParentId != null)
            {
                writer.WriteAttributeString("ParentId", Leaf.ParentId.Value.ToString());
            }

            if (Leaf.Visibility != null)
            {
                writer.WriteAttributeString("Visibility", Leaf.Visibility.Value.ToString());
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
    }
}
