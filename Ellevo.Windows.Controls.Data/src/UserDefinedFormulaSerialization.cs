using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Windows.Controls;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Formulas and folders of the user defined formula tree as XML, as the formula browser exports and imports them:
    /// a formula is a <c>MarketScriptFormula</c> element with the attributes of <see cref="UDFFormula"/>, a folder a
    /// <c>MarketScriptFolder</c> element with its name, description, formulas and folders.
    /// </summary>
    public static class UserDefinedFormulaSerialization
    {
        public const string FormulaElementTag = "MarketScriptFormula";
        public const string FolderElementTag = "MarketScriptFolder";
        public const string NameAttributeTag = "Name";
        public const string DescriptionAttributeTag = "Description";

        public static XElement ToXml(UserDefinedFormulaSymbolTreeLeaf leaf)
        {
            var element = new XElement(FormulaElementTag,
                new XAttribute("Symbol", leaf.Symbol),
                new XAttribute("Definition", leaf.Definition ?? string.Empty),
                new XAttribute(DescriptionAttributeTag, leaf.Description ?? string.Empty),
                new XAttribute("SyntaxVersion", leaf.SyntaxVersion.ToString()));
            if (leaf.Visibility != null)
            {
                element.Add(new XAttribute("Visibility", leaf.Visibility.Value.ToString()));
            }
            return element;
        }

        /// <summary>The folder with all its formulas and folders, loaded first.</summary>
        public static async Task<XElement> ToXml(UserDefinedFormulaSymbolTreeBranch branch, CancellationToken cancellationToken)
        {
            await branch.EnsureHierarchyLoaded(cancellationToken);
            return ToXmlLoaded(branch);
        }

        private static XElement ToXmlLoaded(UserDefinedFormulaSymbolTreeBranch branch)
        {
            return new XElement(FolderElementTag,
                new XAttribute(NameAttributeTag, branch.Name ?? string.Empty),
                new XAttribute(DescriptionAttributeTag, branch.Description ?? string.Empty),
                branch.ChildLeaves.OfType<UserDefinedFormulaSymbolTreeLeaf>().Select(ToXml),
                branch.ChildBranches.OfType<UserDefinedFormulaSymbolTreeBranch>().Select(ToXmlLoaded));
        }

        /// <summary>A formula read from a <c>MarketScriptFormula</c> or <c>UDFFormula</c> element.</summary>
        public static UserDefinedFormulaSymbolTreeLeaf ToUdfLeaf(XElement element)
        {
            var formula = new UDFFormula();
            using (var reader = element.CreateReader())
            {
                formula.ReadXml(reader);
            }
            return formula.Leaf;
        }

        /// <summary>A folder read from a <c>MarketScriptFolder</c> element, to be created in the tree.</summary>
        public static UserDefinedFormulaSymbolTreeBranch ToUdfBranch(XElement element)
        {
            return new ImportedFolder(
                (string)element.Attribute(NameAttributeTag),
                (string)element.Attribute(DescriptionAttributeTag),
                element.Elements(FormulaElementTag).Select(ToUdfLeaf).ToList(),
                element.Elements(FolderElementTag).Select(ToUdfBranch).ToList());
        }

        /// <summary>Reads a folder of the tree as XML, behind the send-transaction window (it can take a while).</summary>
        public class BranchXmlExportWorker : SendServiceWorker
        {
            private readonly UserDefinedFormulaSymbolTreeBranch _branch;
            private readonly string _operationText;

            public BranchXmlExportWorker(UserDefinedFormulaSymbolTreeBranch branch, string operationText)
            {
                _branch = branch;
                _operationText = operationText;
            }

            public XElement Xml { get; private set; }

            public bool AllowErrorDialog => true;

            public async Task<bool> Send(SendTransactionHost transactionHost, CancellationToken cancellationToken)
            {
                transactionHost.SetOperationText(string.IsNullOrEmpty(_operationText) ? "Exporting folder \"" + _branch.Name + "\"..." : _operationText);
                Xml = await ToXml(_branch, cancellationToken);
                return true;
            }
        }

        /// <summary>A folder read from a file: not in the tree yet, it only holds what was read.</summary>
        private sealed class ImportedFolder : UserDefinedFormulaSymbolTreeBranch
        {
            private readonly IReadOnlyList<UserDefinedFormulaSymbolTreeLeaf> _leaves;
            private readonly IReadOnlyList<UserDefinedFormulaSymbolTreeBranch> _branches;

            public ImportedFolder(string name, string description, IReadOnlyList<UserDefinedFormulaSymbolTreeLeaf> leaves, IReadOnlyList<UserDefinedFormulaSymbolTreeBranch> branches)
            {
                Name = name;
                Description = description;
                _leaves = leaves;
                _branches = branches;
            }

            public string Name { get; }
            public string Description { get; }
            public IEnumerable<SymbolTreeBranch> ChildBranches => _branches;
            public IEnumerable<SymbolTreeLeaf> ChildLeaves => _leaves;
            public DisposableLiveList<SymbolTreeLeaf> GetChildLeavesRecursive(int? depthLimit, int? countLimit) => throw new NotSupportedException();
            public bool IsLoaded => true;
            public SymbolTreeBranch Parent => null;
            public UserDefinedFormulaVisibility? Visibility => null;
            public HashSet<string> DataProviders => null;
            public HashSet<string> Exchanges => null;
            public HashSet<string> SecurityTypes => null;
            public string Copyright => null;
            public bool IsUserPermissioned => true;
            public Suid? Id => null;
            public Suid? ParentId => null;
            public string Namespace => null;
            public string OriginalId => null;
            public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => default;
            public SynchronizationStatus Status => SynchronizationStatus.Stable;
            public string ErrorMessage => null;
            public bool TableSupported => false;
            public bool CanCreateFolder => false;
            public bool CanCreateFormula => false;

            public event PropertyChangedEventHandler PropertyChanged
            {
                add { }
                remove { }
            }
        }
    }
}
