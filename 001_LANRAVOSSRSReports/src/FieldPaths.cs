/*
 * Models paths through an XML document as a tree of element names, whose leaves are Field or
 * Attribute nodes naming the values to read. Each FieldPath registers itself with its parent when
 * constructed, so building nodes top-down builds the tree that callers later walk through
 * Children. A RootFieldPath, with an empty name and no parent, ends the chain, and ToString joins
 * names from it downward, so root, Orders, Order prints '/Orders/Order'.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;

namespace LANRAVO.SSRS.Reports
{
    class FieldValue
    {
        public FieldValue(Field field, string value)
        {
            Field = field;
            Value = value;
        }

        public Field Field { get; private set; }
        public string Value { get; private set; }
    }

    class FieldPath
    {
        List<FieldPath> _children;

        public FieldPath(string elementName, FieldPath parent)
        {
            _children = new List<FieldPath>();
            ElementName = elementName;
            Parent = parent;
            if (Parent != null) Parent._children.Add(this);
        }

        public string ElementName { get; private set; }
        public FieldPath Parent { get; private set; }
        public IEnumerable<FieldPath> Children { get { return _children; } }

        public override string ToString()
        {
            // Recurses up to the root, so the chain must end in a RootFieldPath; a plain FieldPath
            // with a null Parent would throw here.
            return Parent.ToString() + "/" + ElementName;
        }

        public FieldPath Root()
        {
            if (Parent != null)
                return Parent.Root();

            return this;
        }
    }

    class Field : FieldPath
    {
        public Field(string name, FieldPath parent)
            : base(name, parent)
        {
            // FieldName starts as the element name but is settable, so a field can be renamed
            // while ElementName stays what lookups match.
            FieldName = ElementName;
        }

        public string FieldName { get; set; }
    }

    class Attribute : Field
    {
        public Attribute(string name, FieldPath parent)
            : base(name.Substring(1), parent)
        {
        }
    }

    class RootFieldPath : FieldPath
    {
        public RootFieldPath()
            : base("", null)
        {
        }

        public override string ToString()
        {
            return ElementName;
        }
    }

    static class XElementExtensions
    {
        /// <summary>
        /// Builds a fresh chain of nodes from the document root down to el; the root element's
        /// Parent is null, which ends the recursion with a RootFieldPath.
        /// </summary>
        internal static FieldPath GetFieldPath(this XElement el)
        {
            if (el == null)
                return new RootFieldPath();

            return new FieldPath(el.Name.LocalName, GetFieldPath(el.Parent));
        }
    }
}
