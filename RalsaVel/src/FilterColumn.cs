/*
 * Describes one filterable column by identifier and name, with its checkable options and a flag
 * for hiding select-all.
 */
using System.Collections.Generic;

namespace RalsaVel
{
    public class FilterColumn
    {
        public int IntIdentifier { get; set; }
        public string ColumnName { get; set; }
        public bool HideSelectAllOption { get; set; }
        public List<FilterOption> Options { get; set; }
        public FilterColumn() { }
    }
}
