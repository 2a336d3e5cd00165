/*
 * Shows the paused checklists stored in the local SQLite database and lets the user resume or
 * discard one. Each time the page appears it reloads, under the shared database lock, the records
 * with no end time that are not cancelled and are marked paused. Tapping a row looks up the survey
 * and survey_po it points to. If both exist, the survey flow replaces the app's main page;
 * otherwise the user may cancel the checklist, which deletes its answer photos.
 */
using RalsaVel.Models;
using RalsaVel.Service;
using System.Collections.Generic;
using System.Linq;
using RalsaVel.DataRepositories;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PausedSurveysPage : ContentPage
    {
        /// <summary>
        /// Bound as the list's items source, so removing an entry here removes its row on screen.
        /// </summary>
        private ObservableCollection<ralsavel_visit_survey> Surveys;
        /// <summary>
        /// Set on disappearing and never cleared here; afterwards loading still runs but the list
        /// stays hidden.
        /// </summary>
        private bool _disappeared = false;
        
        public PausedSurveysPage()
        {
            InitializeComponent();

            // A service URL containing the dev marker labels the page as a test system.
            if (WebServiceConstants.URL.Contains("sample-sql-dev"))
            {
                Title = "TEST SYSTEM - PAUSED CHECKLISTS";
            }
            else
            {
                Title = "Paused Checklists";
            }
        }

        private async void ContentPage_Appearing(object sender, System.EventArgs e)
        {
            LoadSurveys();
        }

        private void ContentPage_Disappearing(object sender, System.EventArgs e)
        {
            _disappeared = true;
        }

        private async void LoadSurveys()
        {
            lock (SQLiteRepository.DbLockObject)
            {
                // A paused record with an end time set, for example, is left out.
                Surveys = new ObservableCollection<ralsavel_visit_survey>(AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey>().Where(c => c.end_datetime == null && c.is_cancelled == false && c.is_paused == true).ToList());
            }

            aiLoading.IsRunning = false;
            aiLoading.IsVisible = false;
            if (!_disappeared)
            {
                lstSurveys.IsVisible = true;
                lstSurveys.ItemsSource = Surveys;
            }
        }

        private async void lstSurveys_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = (ralsavel_visit_survey)e.Item;

            lstSurveys.SelectedItem = null;

            survey_po surveyPo = null;
            survey survey = null;
            lock (SQLiteRepository.DbLockObject)
            {
                // FirstOrDefault yields null when the id matches no row, which the check below
                // relies on.
                surveyPo = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Where(c => c.id == item.survey_po_id).FirstOrDefault();
                survey = AppSingleton.Instance.SQLiteDB.conn.Table<survey>().Where(c => c.id == item.survey_id).FirstOrDefault();
            }

            //If the PM has closed this checklist since these answers were given, cancel the checklist
            if (surveyPo == null || survey == null)
            {
                var option = await DisplayAlert("Whoops!", "This checklist is no longer available. It may have been closed by a Stratus Project Manager. There are two options: (1) Cancel the survey and discard your answers and photos. (2) Leave it alone until you can contact the PM to reopen the checklist. When they reopen it, you will be able to resume your progress.", "Cancel Checklist", "Leave It");

                if (option) //User selected cancel checklist option
                {
                    //mark this survey as cancelled
                    item.is_cancelled = true;
                    item.is_paused = false;
                    // Clearing is_paused as well keeps the record out of the paused query on the
                    // next load.
                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(item);

                    //Remove any photos
                    List<ralsavel_visit_survey_answer> surveyAnswers = null;
                    lock (SQLiteRepository.DbLockObject)
                    {
                        surveyAnswers = AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey_answer>().Where(c => c.ralsavel_visit_survey_uuid == item.uuid).ToList();
                    }

                    foreach (var surveyAnswer in surveyAnswers)
                    {
                        // Answers without a photo path have no file to delete.
                        if (!string.IsNullOrEmpty(surveyAnswer.photo_path))
                        {
                            AppSingleton.Instance.DeleteFile(surveyAnswer.photo_path);
                        }
                    }

                    //remove this survey from the list
                    Surveys.Remove(item);
                }
            }
            else
            {
                App.Instance.SurveyInProgress = true;
                // survey is non-null here because the missing case was handled above, and its name
                // becomes the page title.
                App.Instance.SetMainPage(new NavigationPage(new MainFlyoutPage(new SurveyMenuItemPage(item.uuid), new SurveyPage(new SurveyMenuItemPage(item.uuid), item, survey, surveyPo), survey.name, "slideout.png")));
            }
        }
    }
}
