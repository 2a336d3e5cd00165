namespace RalsaVel.Models
{
    /// <summary>
    /// Pairs a visit survey with the access token to send alongside it.
    /// </summary>
    public class ralsavel_visit_survey_with_token
    {
        public ralsavel_visit_survey survey { get; set; }
        public string access_token { get; set; }

    } // end of class ralsavel_visit_survey_with_token

}// end of namespace RalsaVel.Models
