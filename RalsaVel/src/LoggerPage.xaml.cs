/*
 * Shows device log entries read from the local SQLite table, newest first, and lets the user
 * filter them, re-sort them and open an entry's full text in a modal. The constructor loads every
 * row once into AllItems. Items is the visible subset bound to the list, and search and sort
 * rebuild it in place by clearing it and re-adding rows, so the list view stays attached to the
 * same collection. Search always filters from AllItems, while sorting reorders only what Items
 * currently holds. The detail buttons find their entry by the id passed as the button's
 * CommandParameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using System.Collections.ObjectModel;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoggerPage : ContentPage
    {
        /// <summary>
        /// A snapshot taken in the constructor and not reloaded, so rows written after the page is
        /// built don't appear here.
        /// </summary>
        public List<logger> AllItems { get; set; }
        public ObservableCollection<logger> Items { get; set; }

        private bool searchApplied = false;

        public LoggerPage()
        {
            InitializeComponent();
            // The read takes the repository's shared lock object so it doesn't overlap other
            // database work that holds the same lock.
            lock (SQLiteRepository.DbLockObject)
            {
                AllItems = AppSingleton.Instance.SQLiteDB.conn.Table<logger>().OrderByDescending(c=> c.dt).ToList();
            }
            Items = new ObservableCollection<logger>(AllItems);
            lstLogs.ItemsSource = Items;
            Title = "Device Logs";
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            OnAppearing();
        }

        void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var txt = txtSearch.Text;
            // Empty or null text restores every row in its loaded order, newest first, which
            // discards any sort the user applied.
            Items.Clear();
            if (string.IsNullOrEmpty(txt))
            {
                foreach (var item in AllItems)
                {
                    Items.Add(item);
                }
            }
            else
            {
                // A null field gives -1 and so never matches. Matching is a case-insensitive
                // substring test, so "ERR" matches the message "Network error".
                foreach (var item in AllItems.Where(c => (c.stacktrace?.IndexOf(txt, StringComparison.OrdinalIgnoreCase) ?? -1) > -1 ||
                                                            (c.section?.IndexOf(txt, StringComparison.OrdinalIgnoreCase) ?? -1) > -1 ||
                                                            (c.message?.IndexOf(txt, StringComparison.OrdinalIgnoreCase) ?? -1) > -1 ||
                                                            (c.DateTimeString?.IndexOf(txt, StringComparison.OrdinalIgnoreCase) ?? -1) > -1
                                                            ))
                {
                    Items.Add(item);
                }
                searchApplied = true;
            }
        }

        private async void btnSort_Clicked(object sender, EventArgs e)
        {
            List<string> menuOptions = new List<string>
            {
                "Date (Newest)",
                "Date (Oldest)",
            };

            var action = await DisplayActionSheet("Sort by…", "Cancel", null, menuOptions.ToArray());
            // A dismissed sheet can return null, and both that and "Cancel" leave the list
            // unchanged.
            if (string.IsNullOrEmpty(action) || action == "Cancel")
            {
                return;
            }
            SortList(action);
        }

        private void SortList(string action)
        {
            var sortedItems = new List<logger>();

            // The case labels must match the menu strings exactly. Any other value leaves
            // sortedItems empty, and the rebuild below then leaves Items empty.
            switch (action)
            {
                case "Date (Newest)":
                    // OrderBy is lazy over Items, so the results are copied into sortedItems
                    // before Items is cleared. This keeps the query from reading a collection that
                    // is being emptied.
                    sortedItems.AddRange(Items.OrderByDescending(c => c.dt));
                    break;
                case "Date (Oldest)":
                    sortedItems.AddRange(Items.OrderBy(c => c.dt));
                    break;
                default:
                    break;
            }

            Items.Clear();
            foreach (logger item in sortedItems)
            {
                Items.Add(item);
            }
        }

        private async void btnShowMore_Clicked(object sender, EventArgs e)
        {
            var popup = new AlertPage();
            popup.LblTitle.Text = "Stack Trace";
            var button = ((Button)sender);            
            // CommandParameter must hold a boxed long, because unboxing any other type throws
            // InvalidCastException. First() throws if the id is not in the currently visible
            // Items.
            var id = (long)button.CommandParameter;
            var item = Items.Where(c=> c.id == id).First();
            popup.LblText.Text = item.stacktrace;
            popup.Button1.Text = "Done";
            // Each tap builds a new popup, so this handler closes only the modal it belongs to.
            popup.Button1.Clicked += async (s, a) =>
            {
                await Navigation.PopModalAsync();
            };

            await Navigation.PushModalAsync(popup);
        }

        private async void btnShowMoreMessage_Clicked(object sender, EventArgs e)
        {
            var popup = new AlertPage();
            popup.LblTitle.Text = "Message";
            var button = ((Button)sender);
            var id = (long)button.CommandParameter;
            var item = Items.Where(c => c.id == id).First();
            popup.LblText.Text = item.message;
            popup.Button1.Text = "Done";
            popup.Button1.Clicked += async (s, a) =>
            {
                await Navigation.PopModalAsync();
            };

            await Navigation.PushModalAsync(popup);
        }

        /// <summary>
        /// Pops whatever modal is on top of this page's navigation stack.
        /// </summary>
        async void btnDone_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
    }
}
