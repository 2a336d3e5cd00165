// Stand-in for Xamarin.Forms.Maps' Map: a view that keeps its pins and the region it shows.
// There is no map to draw here; MoveToRegion shows the region at once (the real map sets
// VisibleRegion only once it has rendered).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public class Map : View
    {
        readonly ObservableCollection<Pin> pins = new ObservableCollection<Pin>();
        MapSpan visibleRegion;

        public bool IsShowingUser { get; set; }

        public MapType MapType { get; set; } = MapType.Street;

        public IList<Pin> Pins
        {
            get { return pins; }
        }

        /// <summary>The region the map shows; null until MoveToRegion is first called.</summary>
        public MapSpan VisibleRegion
        {
            get { return visibleRegion; }
            private set
            {
                visibleRegion = value;
                OnPropertyChanged();
            }
        }

        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan;
        }
    }
}
