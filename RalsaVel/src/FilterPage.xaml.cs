/*
 * Builds a filter screen from a list of filter columns and reports the user's choices back as new
 * FilterColumn objects. For each column it stacks a heading label, an optional "Select All" row
 * and one switch row per option into slFilters, with a thin divider between columns. On Accept the
 * page walks slFilters' children in order, rebuilding columns from heading labels and switch rows,
 * and raises FiltersSelected with the result. The UI keeps only names, so the two dictionaries
 * filled at construction restore each column's IntIdentifier and HideSelectAllOption. Clear All
 * turns every switch row off.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace RalsaVel
{
    public partial class FilterPage : ContentPage
    {
        public List<FilterColumn> FilterColumns;
        public event FiltersSelectedEventHandler FiltersSelected;
        /// <summary>
        /// Keyed by column name, so if two columns share a name only the first one's values are
        /// kept, and on Accept their options merge into one output column.
        /// </summary>
        public Dictionary<string, int> colNamesToIntIds = new Dictionary<string, int>();
        public Dictionary<string, bool> colNamesToHideSelectAllOption = new Dictionary<string, bool>();

        public FilterPage(List<FilterColumn> filterColumns)
        {
            InitializeComponent();

            FilterColumns = filterColumns;

            // Suppresses the divider before the first column, so dividers appear only between
            // columns.
            bool isFirst = true;
            foreach (FilterColumn col in filterColumns)
            {
                if (!colNamesToIntIds.ContainsKey(col.ColumnName))
                {
                    colNamesToIntIds.Add(col.ColumnName, col.IntIdentifier);
                }
                if (!colNamesToHideSelectAllOption.ContainsKey(col.ColumnName))
                {
                    colNamesToHideSelectAllOption.Add(col.ColumnName, col.HideSelectAllOption);
                }

                if (!isFirst)
                {
                    slFilters.Children.Add(new BoxView
                    {
                        HeightRequest = 1,
                        BackgroundColor = Color.FromHex("#473293")
                    });
                }
                isFirst = false;

                slFilters.Children.Add(new Label { 
                    Text = col.ColumnName, 
                    FontFamily = "GalanoGrotesque", 
                    FontAttributes = FontAttributes.Bold, 
                    TextColor = Color.Black, 
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)), 
                    Margin = new Thickness(0, 5, 0, 5)} 
                );
                // Created even when hidden so the Toggled handler below can still be attached; it
                // is only visible when added to slFilters.
                SwitchStackLayout selectAllLayout = new SwitchStackLayout(false, "Select All");
                if (!col.HideSelectAllOption)
                {
                    slFilters.Children.Add(selectAllLayout);
                }

                List<Switch> thisColumnSwitches = new List<Switch>();

                foreach (FilterOption option in col.Options) {
                    SwitchStackLayout ssl = new SwitchStackLayout(option.IsChecked, option.Text);

                    slFilters.Children.Add(ssl);

                    thisColumnSwitches.Add(ssl.Switch);
                }
                
                // Pushes the Select All value to this column's option switches only. Toggling an
                // option switch does not change the Select All switch.
                selectAllLayout.Switch.Toggled += (s, a) => { 

                        foreach(Switch sw in thisColumnSwitches)
                        {
                            sw.IsToggled = a.Value;
                        }
                    };
            }
        }

        void btnCancel_Clicked(object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        void btnAccept_Clicked(object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync();


            // The result is always a fresh list; the FilterColumns passed in are not modified.
            FiltersSelectedEventArgs returnValue = new FiltersSelectedEventArgs();
            returnValue.Filters = new List<FilterColumn>();
            

            string curColumnName = null;
            // Relies on child order: a heading Label sets the current column for the rows after
            // it, and BoxView dividers match neither type check. For example, [Label "Color", row
            // "Select All", row "Red", BoxView, Label "Size", row "S"] yields Color {Red} and Size
            // {S}.
            foreach (View item in slFilters.Children)
            {
                if (item.GetType() == typeof(Label))
                {
                    curColumnName = ((Label)item).Text;
                }
                else if (item.GetType() == typeof(SwitchStackLayout))
                {
                    // Select All rows are recognised by their label text and left out of the
                    // result.
                    if (((SwitchStackLayout)item).Label.Text == "Select All")
                        continue;

                    
                    FilterColumn curCol = returnValue.Filters.Where((z) => z.ColumnName == curColumnName).FirstOrDefault();
                    // The output column is created on its first option row, so a column with no
                    // options does not appear in the result.
                    if (curCol is null)
                    {
                        curCol = new FilterColumn()
                        {
                            ColumnName = curColumnName,
                            Options = new List<FilterOption>()
                        };

                        if (colNamesToIntIds.ContainsKey(curColumnName))
                        {
                            curCol.IntIdentifier = colNamesToIntIds[curColumnName];
                        }

                        if (colNamesToHideSelectAllOption.ContainsKey(curColumnName))
                        {
                            curCol.HideSelectAllOption = colNamesToHideSelectAllOption[curColumnName];
                        }

                        returnValue.Filters.Add(curCol);
                    }

                    curCol.Options.Add(new FilterOption()
                    {
                        Text = ((SwitchStackLayout)item).Label.Text,
                        IsChecked = ((SwitchStackLayout)item).Switch.IsToggled
                    });
                }
            }

            // Raised only on Accept; Cancel closes the page without notifying subscribers.
            FiltersSelected?.Invoke(this, returnValue);
        }

        /// <summary>
        /// Select All rows are switched off too; if one was on, its Toggled handler fires and
        /// clears that column's options as well.
        /// </summary>
        void btnClearAll_Clicked(object sender, System.EventArgs e)
        {
            foreach (var item in slFilters.Children)
            {
                if (item.GetType() == typeof(SwitchStackLayout))
                {
                    ((SwitchStackLayout)item).Switch.IsToggled = false;
                }
            }
        }

        /// <summary>
        /// A horizontal row pairing a Switch with a label; the page reads both through the public
        /// properties.
        /// </summary>
        private class SwitchStackLayout : StackLayout
        {
            public SwitchStackLayout(bool isToggled, string text)
            {
                Margin = new Thickness(0, 1, 0, 1);
                Orientation = StackOrientation.Horizontal;
                this.Switch = new Switch { IsToggled = isToggled };
                this.Label = new Label { 
                    Text = text, 
                    TextColor = Color.Black,
                    FontFamily = "GalanoGrotesque",
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    Margin = new Thickness(5,0,0,0) 
                };

                this.Children.Add(this.Switch);
                this.Children.Add(this.Label);

                // Tapping the label flips the switch on the main thread, which fires Toggled just
                // as touching the switch would, so tapping the "Select All" text also updates the
                // column.
                this.Label.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() =>
                    {
                        Device.BeginInvokeOnMainThread(() => {
                            this.Switch.IsToggled = !this.Switch.IsToggled;
                            });
                        
                    })
                });
                
            }

            public Switch Switch { get; set; }
            public Label Label { get; set; }
            public void SetToggled(bool toggled)
            {
                Switch.IsToggled = toggled;
            }

            public void SetText(string text)
            {
                Label.Text = text;
            }
        }
    }
}
