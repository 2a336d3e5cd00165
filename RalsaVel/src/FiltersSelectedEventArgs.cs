/*
 * Event arguments carrying a list of filter columns, each with its options' checked states.
 */
using System.Collections.Generic;

namespace RalsaVel
{
    public class FiltersSelectedEventArgs : System.EventArgs
    {
        public List<FilterColumn> Filters { get; set; }
        public FiltersSelectedEventArgs() { }
    }
}
