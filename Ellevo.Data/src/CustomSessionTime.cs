/*
 * Represents an editable, named SessionTime with a fixed Guid identity and a list of SessionFilter
 * entries. Replacing Name or the Filters list raises PropertyChanged, Clone copies every filter
 * while keeping the Id, and GetAsXml and FromXml write and read a CustomSession element whose Name
 * and Id attributes sit beside one child element per filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using System.Xml.Linq;

namespace Ellevo.Data
{
    public class CustomSessionTime : SessionTime, INotifyPropertyChanged,
                                                  IEquatable<CustomSessionTime>,
                                                  ICloneable<CustomSessionTime>
    {
        private readonly Guid _id;
        private string _name;
        private List<SessionFilter> _filters;

        public const string SessionTag = "CustomSession";
        public const string NameTag = "Name";
        public const string IdTag = "Id";
        
        /// <summary>
        /// Gives each new session a fresh random Guid.
        /// </summary>
        public CustomSessionTime(string name, List<SessionFilter> filters)
        : this(name, filters, Guid.NewGuid())
        {
        }

        public CustomSessionTime(string name, List<SessionFilter> filters, Guid id)
        {
            _name = name;
            // The list is kept by reference, so later edits through the caller's list show up here
            // without any change event.
            _filters = filters;
            _id = id;
        }

        public Guid Id { get { return _id; } }

        public List<SessionFilter> Filters
        {
            get { return _filters; }
            // Only a different list reference counts as a change; adding or removing items in the
            // current list raises no PropertyChanged.
            set
            {
                if (_filters != value)
                {
                    _filters = value;

                    PropertyChangedEventHandler eh = PropertyChanged;
                    eh?.Invoke(this, "Filters");
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;

                    PropertyChangedEventHandler eh = PropertyChanged;
                    eh?.Invoke(this, NameTag);
                }
            }
        }

        public bool IsReadOnly => false;

        public event PropertyChangedEventHandler PropertyChanged;

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CustomSessionTime);
        }

        /// <summary>
        /// Needs the same Id, the same Name and filter lists that ListsEqual accepts; Name.Equals
        /// is called directly, so a null Name on this instance throws NullReferenceException.
        /// </summary>
        public bool Equals(CustomSessionTime other)
        {
            if (other == null)
            {
                return false;
            }

            if (Id.Equals(other.Id))
            {
                if (Name.Equals(other.Name))
                {
                    return CollectionUtils.ListsEqual(Filters, other.Filters);
                }
            }

            return false;
        }

        /// <summary>
        /// Each filter is copied through SessionFilter.Clone and the Id is kept, so the copy equals
        /// the original while edits to its filters leave the original alone.
        /// </summary>
        public CustomSessionTime Clone()
        {
            return new CustomSessionTime(Name, Filters.Select(f => f.Clone()).ToList(), Id);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public XElement GetAsXml()
        {
            XElement element = new XElement(SessionTag).AddAttribute(NameTag, Name).AddAttribute(IdTag, Id);
            foreach (var filter in Filters)
            {
                element.Add(filter.GetAsXml());
            }

            return element;
        }

        /// <summary>
        /// Returns null when the element is not named CustomSession, ignoring case. Guid.Parse
        /// throws when the Id attribute is absent or malformed, while a missing Name gives null.
        /// Each child element goes to SessionFilter.FromXml, which returns null for a child of
        /// another name, so such a child adds a null entry.
        /// </summary>
        public static CustomSessionTime FromXml(XElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            if (element.Name.LocalName.Equals(SessionTag, StringComparison.InvariantCultureIgnoreCase))
            {
                var name = element.Attribute(NameTag)?.Value;
                var id = Guid.Parse(element.Attribute(IdTag)?.Value);

                var filters = new List<SessionFilter>();
                foreach (var child in element.Elements())
                {
                    filters.Add(SessionFilter.FromXml(child));
                }

                return new CustomSessionTime(name, filters, id);
            }

            return null;
        }
    }
}
