namespace RalsaVel.Models
{
    /// <summary>
    /// One selectable choice of a question.
    /// </summary>
    public class MiniSurveyQuestionChoice
    {
        public long id { get; set; }
        public string text { get; set; }
    }// end of class MiniSurveyQuestionChoice
}// end of namespace RalsaVel.Models
