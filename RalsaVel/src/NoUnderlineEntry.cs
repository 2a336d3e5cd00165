/*
 * Subclasses Entry without adding members, giving it a distinct type.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace RalsaVel {
    public class NoUnderlineEntry : Entry {
        public NoUnderlineEntry() {
        }
    }
}
