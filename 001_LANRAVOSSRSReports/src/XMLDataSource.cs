/*
 * Turns an XML document into flat records for report data, driven by a path query. The query's
 * ElementPath is parsed into a tree of FieldPath nodes whose leaves are Field or Attribute
 * objects, with element names resolved against the document through ElementProvider. That tree is
 * then walked: each leaf yields TrackedRecord values tagged with the element they were read under,
 * and at every node with several children the child sets are joined so that values under the same
 * element at that node land in one record. The merged values go to RecordFactory, and enumeration
 * yields its results; fields, merged set and built records are each computed on first use and then
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace LANRAVO.SSRS.Reports
{
    class XMLDataSourceDescription
    {
        public string Name { get; set; }

        public XElement Query { get; set; }
    }

    public class Margins
    {
        public double top;
        public double left;
        public double bottom;
        public double right;
    }

    public class PageSize
    {
        public double width;
        public double height;
    }

    /// <summary>
    /// Treats two elements as equal when they sit under the same element of a branch path, which is
    /// how the join pairs values belonging to one instance of that element.
    /// </summary>
    class FieldJoinComparer : IEqualityComparer<XElement>
    {
        HashSet<XElement> _matchableNodes;

        public FieldJoinComparer(FieldPath path, ElementProvider elements)
        {
            _matchableNodes = elements.ElementsForPath(path);
        }

        /// <summary>
        /// Each loop walks from the element up through its ancestors and keeps any that is in the
        /// path's element set; all such elements lie at one depth, so at most one matches. Elements
        /// with no match both give null and so compare equal.
        /// </summary>
        public bool Equals(XElement x, XElement y)
        {
            XElement parentX = null;
            XElement parentY = null;

            for (XElement node = x; node != null; node = node.Parent)
            {
                if (_matchableNodes.Contains(node))
                    parentX = node;
            }

            for (XElement node = y; node != null; node = node.Parent)
            {
                if (_matchableNodes.Contains(node))
                    parentY = node;
            }

            return parentX == parentY;
        }

        /// <summary>
        /// Two different elements can be equal here, so a constant hash is the only one that agrees
        /// with Equals; Join then relies on Equals alone to group keys.
        /// </summary>
        public int GetHashCode(XElement obj)
        {
            return 0;
        }
    }

    class TrackedRecord
    {
        public XElement Origin { get; set; }
        public IEnumerable<FieldValue> Fields { get; set; }
    }

    /// <summary>
    /// Resolves a FieldPath to the set of elements it names, starting from the wrapper root, and
    /// caches the set by the path's string form, so separate FieldPath objects with the same names
    /// share one lookup.
    /// </summary>
    class ElementProvider
    {
        private XElement _superRoot;
        private Dictionary<string, HashSet<XElement>> _pathElementsCache = new Dictionary<string, HashSet<XElement>>();

        internal ElementProvider(XElement superRoot)
        {
            _superRoot = superRoot;
        }

        /// <summary>
        /// The cache key ignores root; the only caller passes _superRoot.
        /// </summary>
        private HashSet<XElement> ElementsForPath(FieldPath path, XElement root)
        {
            if (_pathElementsCache.ContainsKey(path.ToString()))
                return _pathElementsCache[path.ToString()];

            var elements = ElementsForPathRec(path, root);
            var set = new HashSet<XElement>();
            foreach (var el in elements)
                set.Add(el);

            _pathElementsCache.Add(path.ToString(), set);
            return set;
        }

        /// <summary>
        /// Expands one name per level, e.g. '/Orders/Order' is root.Elements('Orders') then each
        /// result's Elements('Order'). Names convert to an XName with no namespace, so elements in
        /// a namespace are not matched.
        /// </summary>
        private IEnumerable<XElement> ElementsForPathRec(FieldPath path, XElement root)
        {
            if (path.Parent == null)
                return new[] { root };

            return ElementsForPathRec(path.Parent, root).SelectMany(e => e.Elements(path.ElementName));
        }

        internal HashSet<XElement> ElementsForPath(FieldPath path)
        {
            return ElementsForPath(path, _superRoot);
        }
    }

    public class XMLDataSource : IEnumerable
    {
        private XDocument _root;
        private XElement _superRoot;
        private string _queryString;

        /// <summary>
        /// Holds a deferred query, not materialized records; Records enumerates it once and keeps
        /// the built objects.
        /// </summary>
        IEnumerable<TrackedRecord> _filteredDataSet;
        private RecordFactory _recordFactory;
        private ElementProvider _elements;

        IEnumerable<TrackedRecord> FilteredDataSet
        {
            get
            {
                if (_filteredDataSet == null)
                    _filteredDataSet = GetFilteredDataset();

                return _filteredDataSet;
            }
        }

        RecordFactory RecordFactory
        {
            get
            {
                // Without an ElementPath, RecordFactory receives 'EmptyQuery' in place of the
                // query text.
                if (_recordFactory == null)
                    _recordFactory = new RecordFactory(Fields, _queryString ?? "EmptyQuery");

                return _recordFactory;
            }
        }

        public XMLDataSource(XDocument root, XElement query)
        {
            _root = root;
            // Wrapping the document root in a SuperRoot element gives it a parent, so the first
            // path component, the root's own name, is found by Elements like every later one.
            _superRoot = new XElement("SuperRoot", _root.Root);

            var ep = query.Elements("ElementPath").FirstOrDefault();
            _queryString = ep != null ? ep.Value.Trim() : null;
            // Line breaks are removed so a query written over several lines still splits into
            // clean components.
            if (_queryString != null)
                _queryString = _queryString.Replace(Environment.NewLine, "").Replace("\n", "").Trim();

            _elements = new ElementProvider(_superRoot);
        }

        IList<Field> _fields;
        IList<Field> Fields
        {
            get
            {
                // The FieldPath tree the fields hang from is built during this extraction, and
                // GetFilteredDataset walks that tree from the first field's root.
                if (_fields == null)
                {
                    _fields = ExtractQueryFields().ToList();
                    QualifyDuplicateFieldNames(_fields);
                }
                return _fields;
            }
        }

        IEnumerable _records;

        IEnumerable Records
        {
            get
            {
                if (_records == null)
                {
                    var records = new List<object>();
                    foreach (var record in FilteredDataSet)
                    {
                        records.Add(RecordFactory.Build(record.Fields));
                    }
                    _records = records;
                }
                return _records;
            }
        }

        private void QualifyDuplicateFieldNames(IList<Field> fields)
        {
            // Loop through each name and test if the name already exists, if so prefix with parents name
            var fieldNames = new List<string>();
            foreach (var f in fields)
            {
                if (fieldNames.Contains(f.FieldName))
                {
                    // Only later duplicates are renamed: two 'Name' fields under Customer and
                    // Product become 'Name' and 'Product.Name'.
                    f.FieldName = string.Format("{0}.{1}", f.Parent.ElementName, f.FieldName);
                }
                fieldNames.Add(f.FieldName);
            }
        }

        IEnumerable<TrackedRecord> MergedDataSetForPath(FieldPath path)
        {
            // A node with one child has nothing to join, so the walk passes straight through it.
            if (path.Children.Count() == 1)
                return MergedDataSetForPath(path.Children.First());

            if (path.Children.Count() == 0)
                return ValuesForField(path as Field);

            var childrenData = path.Children.Select(c => MergedDataSetForPath(c)).ToArray();
            var result = childrenData.First();

            foreach (var childSet in childrenData.Skip(1))
            {
                // Inner join on Origin using this node's comparer: a record pairs with every
                // record of the other child under the same element at path, and the merged record
                // keeps the left Origin and the union of both field lists. E.g. at Order with
                // children Id and Line, one Order holding an Id and two Line elements with Qty
                // gives two records, each the Id plus one Qty; records under different Orders
                // never pair.
                result = result.Join(childSet,
                        s1 => s1.Origin,
                        s2 => s2.Origin,
                        (s1, s2) => new TrackedRecord { Origin = s1.Origin, Fields = s1.Fields.Union(s2.Fields) },
                        new FieldJoinComparer(path, _elements));
            }

            return result;
        }

        IEnumerable<TrackedRecord> GetFilteredDataset()
        {
            return MergedDataSetForPath(Fields.First().Root());
        }

        IEnumerable<Field> ExtractQueryFields()
        {
            if (string.IsNullOrEmpty(_queryString))
            {
                // With no ElementPath, use the first leaf element that has a same-named sibling,
                // i.e. a repeating value, else the first leaf element. Its parent chain becomes the
                // record path.
                var el = _root.Descendants().FirstOrDefault(e => !e.HasElements && e.Parent != null && e.Parent.Elements(e.Name).Count() >= 2)
                    ?? _root.Descendants().First(e => !e.HasElements);
                // When the chosen leaf is the document root, its Parent is null and GetFieldPath
                // returns a RootFieldPath for null, so the field sits directly under the root.
                var path = el.Parent.GetFieldPath();
                return new[] { new Field(el.Name.LocalName, path) };
            }

            // Components are split on '/', and the first component names the document root
            // element.
            return ExtractFieldPaths(_queryString.Split('/'), new RootFieldPath());
        }

        IEnumerable<Field> ExtractFieldPaths(IEnumerable<string> pathComponents, FieldPath parent)
        {
            string elementPath = pathComponents.FirstOrDefault();
            // An empty component, as from a leading or doubled '/', ends the walk with no fields
            // from that point.
            if (string.IsNullOrEmpty(elementPath))
                return new Field[0];

            elementPath = elementPath.Trim();
            // An '@' component is always a leaf attribute field; any components after it are not
            // read.
            if (elementPath.StartsWith("@"))
                return new [] { new Attribute(elementPath, parent) };

            var remainingPath = pathComponents.Skip(1);
            // For 'Order{Id,Lines{Qty,@sku}}', group 1 is 'Order' and group 2 is
            // 'Id,Lines{Qty,@sku}', which SplitSubPaths cuts into 'Id' and 'Lines{Qty,@sku}'.
            var match = Regex.Match(elementPath, @"([^\{]*)\{(.*)\}$");

            IEnumerable<Field> subResults = new Field[0];

            if (match.Groups.Count >= 3)
            {
                var thisPath = new FieldPath(match.Groups[1].Value.Trim(), parent);
                var allSubPaths = match.Groups[2].Value.Trim();
                var subPaths = SplitSubPaths(allSubPaths);

                // Each braced entry is resolved as a one-component path under this element, and
                // the remaining components also continue under it, so components after a braced
                // one are nested inside that element.
                subResults = subPaths.SelectMany(p => ExtractFieldPaths(new[] { p }, thisPath).ToList());
                return subResults.Union(ExtractFieldPaths(remainingPath, thisPath));
            }
            
            // With two or more components still to come, the leaf children and attributes of the
            // first element at this path also become fields, alongside those from the rest of the
            // path.
            if (remainingPath.Count() > 1)
            {
                var thisPath = new FieldPath(elementPath, parent);
                
                var matches = _elements.ElementsForPath(thisPath);
                var first = matches.FirstOrDefault();
                
                if(first != null) 
                {
                    var children = first.Elements()
                        .Where(e => !e.HasElements /* only select nodes with no children */)
                        .Select(e2 => e2.Name.LocalName);

                    var relevantAttributes = first.Attributes().Select(a => "@"+a.Name.LocalName);
                    var combined = children.Union(relevantAttributes);

                    if(combined.Any())
                    {
                        subResults = combined.SelectMany(p => ExtractFieldPaths(new[] { p }, thisPath));
                    }
                }

                return subResults.Union(ExtractFieldPaths(remainingPath, thisPath));
            }

            // With exactly one component left, this element only adds a level to the path and
            // contributes no fields of its own.
            if (remainingPath.Count() == 1)
                return subResults.Union(ExtractFieldPaths(remainingPath, new FieldPath(elementPath, parent)));

            // Last component: the first element with this name under the elements at parent
            // decides its shape. If it has leaf children or attributes, those become the fields
            // and nested children are skipped; e.g. Customer with leaf Name, nested Address and
            // attribute id gives fields Name and id.
            var current = _elements.ElementsForPath(parent);
            var el = current.SelectMany(e => e.Elements(elementPath)).FirstOrDefault();
            
            if (el != null)
            {
                var children = el.Elements()
                    .Where(e => !e.HasElements /* only select nodes with no children */)
                    .Select(e2 => e2.Name.LocalName);

                var relevantAttributes = el.Attributes().Select(a => "@" + a.Name.LocalName);
                var combined = children.Union(relevantAttributes);

                if (combined.Any())
                {
                    var thisPath = new FieldPath(elementPath, parent);
                    return combined.SelectMany(p => ExtractFieldPaths(new[] { p }, thisPath));
                }
            }
            
            // With no such element, or one without leaf children or attributes, the component
            // itself becomes the field.
            return new[] { new Field(elementPath, parent) };
        }

        /// <summary>
        /// Splits on commas only at brace depth zero, so 'a,b{c,d},e' gives 'a', 'b{c,d}' and 'e';
        /// entries are trimmed and an empty trailing entry is dropped.
        /// </summary>
        private IEnumerable<string> SplitSubPaths(string allSubPaths)
        {
            int nestingLevel = 0;
            var paths = new List<string>();
            var path = "";

            foreach (var c in allSubPaths)
            {
                switch (c)
                {
                    case '{': nestingLevel++;
                        path += c;
                        break;
                    case '}': nestingLevel--;
                        path += c;
                        break;
                    case ',': if (nestingLevel == 0)
                        {
                            paths.Add(path.Trim());
                            path = "";
                        }
                        else
                        {
                            path += c;
                        }
                        break;
                    default:
                        path += c;
                        break;
                }
            }

            if (path.Trim().Length > 0)
                paths.Add(path.Trim());

            return paths;
        }

        IEnumerable<TrackedRecord> ValuesForField(Field path)
        {
            // Reads the field under every element at its parent path, so each record's Origin is
            // one of those parent elements, not the element holding the value.
            return _elements.ElementsForPath(path.Parent).SelectMany(e => GetFieldValues(e, path));
        }

        private static IEnumerable<TrackedRecord> GetFieldValues(XElement el, Field path)
        {
            // An element lacking the attribute yields no record, so it drops out of any join it
            // takes part in.
            if (path is Attribute)
            {
                return el.Attributes(path.ElementName).Select(
                    a => new TrackedRecord { Origin = el, Fields = new[] { new FieldValue(path, a.Value) } });
            }

            var values = el.Elements(path.ElementName).Select(e => new TrackedRecord { Origin = el, Fields = new[] { new FieldValue(path, e.Value) } });
            // A missing child element yields one record with an empty value, keeping its parent in
            // later joins; several same-named children yield one record each, each value being
            // that element's full text content.
            if (values.Count() == 0)
                return new[] { new TrackedRecord { Origin = el, Fields = new[] { new FieldValue(path, "") } } };

            return values;
        }


        public virtual IEnumerator GetEnumerator()
        {
            // The first enumeration triggers field extraction, merging and record building; later
            // enumerations reuse the stored list.
            return Records.GetEnumerator();
        }
    }
}
