using RalsaVel.Models;
using SkiaSharp;
using Xamarin.Forms;

namespace RalsaVel
{
    /// <summary>
    /// The checklist screen: one visit's questions in order.
    /// </summary>
    public partial class SurveyPage : ContentPage
    {
        public const int MAX_IMG_DIM = 800;
        public const int MAX_IMG_VIEW_DIM = 400;
        public const int ROTATE_DIM = 60;

        private SurveyMenuItemPage _menu;
        private ralsavel_visit_survey _visit_survey;
        private survey _survey;
        private survey_po _survey_po;

        public SurveyPage(SurveyMenuItemPage menu, ralsavel_visit_survey visit_survey, survey survey, survey_po survey_po)
        {
            _menu = menu;
            _visit_survey = visit_survey;
            _survey = survey;
            _survey_po = survey_po;
            Title = survey?.name;
        }

        public static SKBitmap Rotate(SKBitmap bmp, int degrees)
        {
            return SketchPage.Rotate(bmp, degrees);
        }
    }
}
