/*
 * Builds Office ribbon custom UI XML from a tree of spec objects. Each spec becomes an element in
 * the custom UI namespace with an optional id attribute. Reflection then adds one attribute for
 * each public property marked with RibbonItemAttributeAttribute, skipping null values. Composite
 * specs add their children's elements after their own, in insertion order, and support collection
 * initializers through IEnumerable and Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Storm.Ui
{
    /// <summary>
    /// Name is the XML attribute name written by ToXml. If it is null, the property name is used
    /// instead.
    /// </summary>
    class RibbonItemAttributeAttribute : Attribute
    {
        public RibbonItemAttributeAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    abstract class RibbonItemSpec
    {
        protected RibbonItemSpec(string name, RibbonItemId? id)
        {
            name.ThrowIfNull(nameof(name));

            // The name becomes the XML element name, so whitespace anywhere in it is rejected.
            if (name.Any(char.IsWhiteSpace))
            {
                ExceptionHelpers.ThrowArgument(@"Element name can't contain whitespaces.");
            }
            _name = name;
            _id = id;
        }

        public virtual XElement ToXml()
        {
            var x = new XElement(XNamespace.Get(Namespace) + _name);


            if (_id != null)
            {
                x.AddAttribute(@"id", _id.Value);
            }

            // Only properties carrying the marker attribute are written, whether it is declared on
            // this class or inherited.
            foreach (var property in GetType().GetProperties())
            {
                var attribute = property.GetCustomAttribute<RibbonItemAttributeAttribute>(true);
                if (attribute == null)
                {
                    continue;
                }

                object value = property.GetValue(this);
                if (value == null)
                {
                    continue;
                }

                string strValue;
                // bool.ToString gives "True" and "False", so booleans are written in lowercase
                // explicitly. A non-nullable bool such as ShowImage is therefore always written,
                // even when false.
                if (value is bool bVal)
                {
                    strValue = bVal ? @"true" : @"false";
                }
                else if (value is RibbonButtonSize size)
                {
                    // The enum name is lowercased, so Large becomes "large". A nullable size that
                    // has a value boxes to the enum and matches here.
                    strValue = size.ToString().ToLower();
                }
                else
                {
                    strValue = value?.ToString();
                }


                x.AddAttribute(attribute.Name ?? property.Name, strValue);
            };

            return x;
        }

        public const string Namespace = @"http://schemas.microsoft.com/office/2006/01/customui";
        private readonly RibbonItemId? _id;
        private readonly string _name;
    }
    /// <summary>
    /// Children are held in a list, so the same spec can be added twice and will then be written
    /// twice.
    /// </summary>
    abstract class RibbonCompositeSpec : RibbonItemSpec, IEnumerable<RibbonItemSpec>
    {
        protected RibbonCompositeSpec(string name, RibbonItemId? id) : base(name, id) { }

        public void Add(RibbonItemSpec item)
        {
            _children.Add(item);
        }

        public void Add(params RibbonItemSpec[] items)
        {
            _children.AddRange(items);
        }

        public IEnumerator<RibbonItemSpec> GetEnumerator()
        {
            return _children.GetEnumerator();
        }

        /// <summary>
        /// Recursion writes the whole subtree: this element's attributes first, then each child's
        /// element in the order the children were added.
        /// </summary>
        public override XElement ToXml()
        {
            var x = base.ToXml();
            foreach (var child in _children)
            {
                x.Add(child.ToXml());
            }

            return x;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<RibbonItemSpec> _children = new List<RibbonItemSpec>();
    }


    /// <summary>
    /// A tab always needs an id. Its label is written as getLabel only when GetLabel is set.
    /// </summary>
    class TabSpec : RibbonCompositeSpec
    {
        public TabSpec(RibbonItemId id) : base(@"tab", id) { }

        [RibbonItemAttribute("getLabel")]
        public string GetLabel { get; set; }
    }

    class TabsSpec : RibbonCompositeSpec
    {
        /// <summary>
        /// The tabs container may have no id, in which case no id attribute is written.
        /// </summary>
        public TabsSpec(RibbonItemId? id = null) : base(@"tabs", id) { }
    }

    class RibbonButtonSpec : RibbonItemSpec
    {
        public RibbonButtonSpec(RibbonItemId id) : base(@"button", id) { }

        [RibbonItemAttribute("screentip")]
        public string Screentip { get; set; }

        [RibbonItemAttribute("label")]
        public string Label { get; set; }

        [RibbonItemAttribute("showImage")]
        public bool ShowImage { get; set; }

        [RibbonItemAttribute("image")]
        public string Image { get; set; }

        [RibbonItemAttribute("onAction")]
        public string OnActionHandler { get; set; }

        [RibbonItemAttribute("getVisible")]
        public string GetVisibleHandler { get; set; }

        [RibbonItemAttribute("getScreentip")]
        public string GetScreenTipHandler { get; set; }

        [RibbonItemAttribute("getImage")]
        public string GetImageHandler { get; set; }

        /// <summary>
        /// Nullable, so the size attribute is left out unless it is set.
        /// </summary>
        [RibbonItemAttribute("size")]
        public RibbonButtonSize? Size { get; set; }
    }

    class RibbonSplitButtonSpec : RibbonCompositeSpec
    {
        public RibbonSplitButtonSpec(RibbonItemId id, string getVisibleHandler = null) : base(@"splitButton", id)
        {
            GetVisibleHandler = getVisibleHandler;
        }

        /// <summary>
        /// Not nullable and defaults to Large, so every split button writes a size attribute.
        /// </summary>
        [RibbonItemAttribute("size")]


        public RibbonButtonSize Size { get; set; } = RibbonButtonSize.Large;
        /// <summary>
        /// Null by default, so getVisible is written only when a handler is passed in or set.
        /// </summary>
        [RibbonItemAttribute("getVisible")]
        public string GetVisibleHandler { get; set; }
    }
}
