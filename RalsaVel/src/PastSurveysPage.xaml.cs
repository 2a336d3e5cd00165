/*
 * Shows a searchable list of past checklists fetched from DownloadService and opens a summary page
 * for the tapped one. Each Appearing starts a fresh download, and _disappeared keeps a download
 * that finishes after the page has left from revealing the list. AllSurveys holds the full
 * download. Surveys is the filtered copy bound to the list, and both search and clear rebuild it
 * from AllSurveys.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalsaVel.Service;
using RalsaVel.Models;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace RalsaVel
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class PastSurveysPage : ContentPage
    {
        /// <summary>
        /// Full result of the last download; filtering reads it but never changes it.
        /// </summary>
        List<PastSurvey> AllSurveys;
        ObservableCollection<PastSurvey> Surveys;
        bool _disappeared = false;
        public PastSurveysPage ()
        {
            InitializeComponent ();
            // The title flags the test system when the service URL contains that host name.
            if (WebServiceConstants.URL.Contains("gardavo-sql-dev"))
            {
                Title = "TEST SYSTEM - Recent CHECKLISTS";
            }
            else
            {
                Title = "Recent Checklists";
            }
            if (lblClear.GestureRecognizers.Count == 0)
            {
                var tapper = new TapGestureRecognizer();
                tapper.Tapped += async (s, e) => {
                    txtSearch.Text = "";
                    Surveys.Clear();
                    Surveys = new ObservableCollection<PastSurvey>(AllSurveys);
                    // The field now points to a new collection, so the list must be rebound to it.
                    lstSurveys.ItemsSource = Surveys;
                };
                lblClear.GestureRecognizers.Add(tapper);
            }
        }

        async void ContentPage_Appearing(object sender, EventArgs e)
        {
            _disappeared = false;
            LoadSurveys();
        }

        void ContentPage_Disappearing(object sender, EventArgs e)
        {
            _disappeared = true;
        }

        async void LoadSurveys()
        {
            try
            {
                AllSurveys = await DownloadService.GetInstance().GetPastSurveys();
                Surveys = new ObservableCollection<PastSurvey>(AllSurveys);
                aiLoading.IsRunning = false;
                aiLoading.IsVisible = false;
                // If the user left during the download, the data is stored but the list stays
                // hidden.
                if (!_disappeared)
                {
                    grdSearch.IsVisible = true;
                    lstSurveys.IsVisible = true;
                    lstSurveys.ItemsSource = Surveys;
                }
            }
            catch (Exception ex)
            {
                if (await DisplayAlert("Whoops!", "There was an issue getting your past checklists. It may be an internet connection issue. Do you want to try again?", "Try Again", "Nevermind"))
                {
                    // Each retry starts a new load, and a further failure asks again.
                    LoadSurveys();
                }
                else
                {
                    await Navigation.PopAsync();
                }
            }
        }

        async void lstSurveys_ItemTapped (object sender, ItemTappedEventArgs e)
        {
            var thisSurvey = (PastSurvey)e.Item;
            // Clears the selection highlight before moving to the summary page.
            lstSurveys.SelectedItem = null;
            MiniSurveyPage summary = new MiniSurveyPage(thisSurvey);
            await Navigation.PushAsync(summary);
        }

        void txtSearch_BufferedTextChanged(object sender, EventArgs e)
        {
            var txt = txtSearch.Text;
            Surveys.Clear();
            // Empty text restores the full list by rebinding a fresh copy, like the clear tap.
            if (string.IsNullOrEmpty(txt))
            {
                Surveys = new ObservableCollection<PastSurvey>(AllSurveys);
                lstSurveys.ItemsSource = Surveys;
                return;
            }
            // Case-insensitive substring match, so "abc" matches a SearchString of "xABCy".
            foreach (var s in AllSurveys.Where(c => c.SearchString.IndexOf(txt, StringComparison.OrdinalIgnoreCase) > -1))
            {
                Surveys.Add(s);
            }

        }
    }
}
