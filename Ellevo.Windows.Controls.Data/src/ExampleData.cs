/*
 * Builds two static read-only catalogs the first time the type is used: function completions
 * deserialized from one resource, and example formulas read from another. ReadExamples walks the
 * example XML with a forward-only reader. Under a Root element it first reads Group elements, each
 * collecting its UDFFormula children, and then reads any UDFFormula elements placed directly under
 * Root as standalone items. Both sequences are fully materialized with ToArray, so parsing happens
 * once and the results are then fixed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using QuadeRex;
using QuadeRex.Collections;
using Properties = Ellevo.Windows.Controls.Data.Properties;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// A named bucket of example formulas; its list starts empty and ReadExamples fills it.
    /// </summary>
    public class ExampleGroup : IGroupFormulaItem
    {
        public System.String GroupName { get; set; }
        public System.Collections.Generic.List<GroupedFormula> FormulasInGroup { get; set; }

        public ExampleGroup(System.String name)
        {
            GroupName = name;
            FormulasInGroup = new System.Collections.Generic.List<GroupedFormula>();
        }
    }

    /// <summary>
    /// Pairs a display header with a fresh UDFFormula that the reader fills through ReadXml.
    /// </summary>
    public class GroupedFormula : IGroupFormulaItem
    {
        public string Header { get; set; }
        public UDFFormula Formula { get; set; }

        public GroupedFormula(string header)
        {
            Header = header;
            Formula = new UDFFormula();
        }
    }

    public class MarketScriptEditorHelpers
    {
        public static System.Collections.ObjectModel.ReadOnlyCollection<FunctionCompletion> StandardFunctions { get; }

        public static System.Collections.ObjectModel.ReadOnlyCollection<IGroupFormulaItem> ExampleGroups { get; }

        static MarketScriptEditorHelpers()
        {
           // The iterators run to completion here; an exception thrown while parsing escapes the
           // static constructor and surfaces as a type initialization failure.
           StandardFunctions = new System.Collections.ObjectModel.ReadOnlyCollection<FunctionCompletion>(ReadFunctionList().ToArray());
           ExampleGroups = new System.Collections.ObjectModel.ReadOnlyCollection<IGroupFormulaItem>(ReadExamples().ToArray());
        }

        private static System.Collections.Generic.IEnumerable<IGroupFormulaItem> ReadExamples()
        {
            using (var examplesReader = System.Xml.XmlReader.Create(new System.IO.StringReader(Properties.Resource.UDFExamples)))
            {
                examplesReader.MoveToContent();

                // If the document element is not Root, nothing is yielded and ExampleGroups ends
                // up empty.
                if (examplesReader.Name.Equals("Root"))
                {
                    examplesReader.Read();
                    examplesReader.MoveToContent();

                    // Groups must come before loose formulas: once a non-Group element is reached,
                    // this loop ends and any later Group is never read.
                    while (examplesReader.Name == "Group")
                    {
                        var exampleGroup = new ExampleGroup(examplesReader.GetAttribute("Header"));
                        while (examplesReader.Read())
                        {
                            // Nodes with no name, such as whitespace, are passed over; the first
                            // named node that is not a UDFFormula, such as the group's end tag,
                            // ends the group.
                            if (string.IsNullOrEmpty(examplesReader.Name)) continue;
                            if (examplesReader.Name != nameof(UDFFormula)) break;
                            var udfFormulaHeader = examplesReader.GetAttribute("Header");
                            var groupedFormula = new GroupedFormula(udfFormulaHeader);
                            groupedFormula.Formula.ReadXml(examplesReader);
                            exampleGroup.FormulasInGroup.Add(groupedFormula);
                        }
                        // A group is yielded only after all of its formulas have been read.
                        yield return exampleGroup;

                        // Move to the next group item if it is a group item
                        examplesReader.Skip();
                        examplesReader.MoveToContent();
                    }

                    // Formulas directly under Root become top-level GroupedFormula items in the
                    // same collection, after all groups.
                    while (examplesReader.Name == nameof(UDFFormula))
                    {
                        var udfFormulaHeader = examplesReader.GetAttribute("Header");
                        var groupedFormula = new GroupedFormula(udfFormulaHeader);
                        groupedFormula.Formula.ReadXml(examplesReader);
                        yield return groupedFormula;

                        // Move to the next formula item if it is a formula item
                        examplesReader.Skip();
                        examplesReader.MoveToContent();
                    }
                }
            }
        }

        private static System.Collections.Generic.IEnumerable<FunctionCompletion> ReadFunctionList()
        {
            System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FunctionList));
            FunctionList functionCompletionList = (FunctionList)xmlSerializer.Deserialize(new System.IO.StringReader(Properties.Resource.UDFLanguage));
            var functionCompletions = functionCompletionList?.List;
            // A null result or null list falls back to an empty sequence, leaving
            // StandardFunctions empty instead of failing.
            foreach (var functionCompletion in functionCompletions ?? QuadeRex.Collections.EmptyEnumerable<FunctionCompletion>.Instance)
            {
                // Entries without any valid name are dropped and never offered as completions.
                if (functionCompletion.ValidNames.IsNonEmpty())
                {
                    yield return functionCompletion;
                }
            }
        }
    }
}
