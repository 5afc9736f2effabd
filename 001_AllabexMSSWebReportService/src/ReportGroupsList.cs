/*
 * Exposes a private list of report groups through ICollection, each member forwarding to the list,
 * so order is insertion order. ReportGroup does not override equality, so Contains and Remove
 * match the same instance, and Remove drops the first match.
 */
using System.Collections;
using System.Collections.Generic;
using Allabex.Core.Logging;

namespace Allabex.MSS.Web.ReportService
{
    public class ReportGroupsList : ICollection<ReportGroup>
    {
        private readonly List<ReportGroup> _groups = new List<ReportGroup>();

        /// <summary>
        /// The non-generic enumerator is the list's own.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        public IEnumerator<ReportGroup> GetEnumerator()
        {
            return _groups.GetEnumerator();
        }

        public void Add(ReportGroup item)
        {
            _groups.Add(item);
        }
        public void Clear()
        {
            _groups.Clear();
        }
        public bool Contains(ReportGroup item)
        {
            return _groups.Contains(item);
        }
        public void CopyTo(ReportGroup[] array, int arrayIndex)
        {
            _groups.CopyTo(array, arrayIndex);
        }
        public bool Remove(ReportGroup item)
        {
            return _groups.Remove(item);
        }
        public int Count => _groups.Count;
        public bool IsReadOnly => false;
    }
}
