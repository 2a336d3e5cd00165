using RalsaVel.Models;
using Xamarin.Forms;

namespace RalsaVel
{
    /// <summary>
    /// Changes one answer of an uploaded checklist.
    /// </summary>
    public partial class ChangeAnswerPage : ContentPage
    {
        public event AnswerUpdatedEventHandler OnAnswerUpdated;

        private MiniSurvey _mini_survey;
        private MiniSurveyAnswer _answer;

        public ChangeAnswerPage(MiniSurvey mini_survey, MiniSurveyAnswer answer)
        {
            _mini_survey = mini_survey;
            _answer = answer;
            Title = "Change Answer";
        }
    }
}
