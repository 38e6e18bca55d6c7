using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xaml;
using System.Xml.Linq;

namespace Ellevo.Presentation
{
    /// <summary>Utility class to simplify compact XAML object generation from Xml.Linq structures.</summary>
    public static class XamlHelper
    {
        /// <summary>Namespace for e.g. <code>IsEnabled</code> and other presentation attributes.</summary>
        public static XNamespace XamlNamespace { get; } = (XNamespace)"http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        /// <summary>Namespace for e.g. <code>x:Name</code>, @Name.Property and other presentation attributes.</summary>
        public static XNamespace WpfNamespace { get; } = (XNamespace)"http://schemas.microsoft.com/winfx/2006/xaml";

        private const string DataTypeNamespace = "dt"; // user defined data type namespace: {x:Type dt:...}

        /// <summary>Loads the object graph from the given xaml string.</summary>
        /// <param name="xaml">The xaml.</param>
        /// <returns>If loading succeeded, the author defined root element, otherwise <c>null</c> if parsing or loading failed.</returns>
        /// <remarks>Note: the <c>xmlns</c> namespace should be set to <see cref="XamlNamespace"/> and should not preceded with
        /// a prefix, which can be achived simply using <see cref="XElement.SetDefaultXmlNamespace"/>. A custom namespace
        /// can be added to load <see cref="UIElement"/>s or other objects not listed in the XAML presentation namespace.</remarks>
        public static object? LoadObjectGraph(string xaml)
        {
            if (xaml.IndexOf(string.Format("xmlns=\"{0}\"", XamlNamespace), StringComparison.OrdinalIgnoreCase) < 0)
            {
                var insertPos = xaml.IndexOf('>');
                if (insertPos > 0 && xaml[insertPos - 1] == '/') insertPos--;
                if (insertPos > 0)
                {
                    // Very simple way to insert the default namespace if not set yet:
                    xaml = xaml.Insert(insertPos, string.Format(" xmlns=\"{0}\" xmlns:x=\"{1}\"", XamlNamespace, WpfNamespace));
                }
            }

            using var reader = new StringReader(xaml);
            try { return XamlServices.Load(reader); } catch { return null; }
        }

        /// <summary>Tries the create a dynamic data template.</summary>
        /// <param name="dataType">Type of the data. May be <c>null</c>.</param>
        /// <param name="templateXaml">The template xaml. The complete template is created by adding the root
        /// <see cref="DataTemplate"/> element and a <c>DataTemplate.DataType</c> attribute if the specified
        /// <paramref name="dataType"/> is not <c>null</c>, e.g. <c>&lt;DataTemplate DataType="{x:Type local:MyType}"&gt;</c>.
        /// Additionally, a custom namespace is added for the given data type to parse templates for
        /// user defined data types not in the default parser context.</param>
        /// <returns>The created data template.</returns>
        /// <example>
        /// <code>var dt = TryCreateDataTemplate(typeof(Color), @"&lt;Ellipse Width=&quot;20&quot; Height=&quot;20&quot; Fill=&quot;{Binding}&quot;/&gt;");</code>
        /// <para>
        /// Alternatively, the template XAML can be constructed using <see cref="XElement"/> or <see cref="XDocument"/> objects and then
        /// be converted using <c>.ToString()</c>, e.g.
        /// </para> 
        /// <code>var dt = TryCreateDataTemplate(typeof(Color), new XElement(XamlNamespace+"Ellipse",
        ///   new XAttribute("Width", 20), new XAttribute("Height", 20), new XAttribute("Fill", "{Binding})).ToString());</code>
        /// </example>
        public static DataTemplate? TryCreateDataTemplate(Type? dataType, string templateXaml)
        {
            var t = new System.Text.StringBuilder();
            if (dataType != null)
                t.Append("<DataTemplate DataType=\"{x:Type ").Append(DataTypeNamespace).Append(':').Append(dataType.Name).AppendLine("}\">");
            else t.AppendLine("<DataTemplate>");
            t.AppendLine(templateXaml ?? string.Empty);
            t.AppendLine("</DataTemplate>");

            try
            {
                var parserContext = MakeParserContext(dataType);
                var dataTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(t.ToString(), parserContext);
                return dataTemplate;
            }
            catch { return null; /* ignore invalid templates */ }
        }

        static ParserContext MakeParserContext(Type? dataType)
        {
            var parserContext = new ParserContext { XamlTypeMapper = new XamlTypeMapper(QuadeRex.Collections.EmptyArray<string>.Instance) };
            if (dataType != null) parserContext.XamlTypeMapper.AddMappingProcessingInstruction(DataTypeNamespace, dataType.Namespace, dataType.Assembly.FullName);
            parserContext.XmlnsDictionary.Add("", XamlNamespace.NamespaceName);
            parserContext.XmlnsDictionary.Add("x", WpfNamespace.NamespaceName);
            if (dataType != null) parserContext.XmlnsDictionary.Add(DataTypeNamespace, DataTypeNamespace);
            return parserContext;
        }
    }
}
