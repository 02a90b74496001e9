/*
 * Keeps a policy's filters as nodes that pair each filter with its definition, in one list shared
 * by all FilterType views from Types. Add looks up the definition by the filter's type, ignoring
 * case, and throws ArgumentException when none matches. Clone gives a copy whose filters are
 * separate objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.GroupPolicy.DataModel.Filter
{
    /// <summary>
    /// The filters of a policy. Only the definitions that the GPO's versions cover are available.
    /// </summary>
    public class FilterCollection : IEnumerable<FilterNode>
    {
        private readonly List<FilterNode> _nodes = new List<FilterNode>();
        private readonly VersionToken _versions;

        public FilterCollection(VersionToken versions)
        {
            _versions = versions;
        }

        /// <summary>
        /// Evaluated anew on each read, so it follows the versions token given at construction.
        /// </summary>
        public IEnumerable<FilterDefinition> AvailableFilters => FilterDefinition.All.Where(d => _versions.CoversFilter(d.Versions));

        public IEnumerable<FilterType> Types => AvailableFilters.Select(d => new FilterType(d, this));

        /// <summary>
        /// Adds the filter under its definition; a filter of an unknown definition is refused.
        /// </summary>
        public FilterNode Add(PolicyFilter filter)
        {
            var definition = FilterDefinition.Find(filter.Type) ?? throw new ArgumentException(filter.Type, nameof(filter));
            var node = new FilterNode(definition, filter);
            _nodes.Add(node);
            return node;
        }

        public void Remove(FilterNode node)
        {
            // == compares PolicyFilter references, so only nodes holding this very filter object
            // go; a node from BeginEdit holds a clone.
            _nodes.RemoveAll(n => n.Filter == node.Filter);
        }

        internal FilterCollection Clone()
        {
            var copy = new FilterCollection(_versions);
            // Each filter is cloned and re-added through Add, so its definition is looked up
            // again.
            _nodes.ForEach(n => copy.Add((PolicyFilter)n.Filter.Clone()));
            return copy;
        }

        public IEnumerator<FilterNode> GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
