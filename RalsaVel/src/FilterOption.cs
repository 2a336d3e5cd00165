/*
 * Pairs an option's display text with whether it is checked.
 */
namespace RalsaVel
{
    public class FilterOption
    {
        public string Text { get; set; }
        public bool IsChecked { get; set; }
        public FilterOption() { }
    }
}
