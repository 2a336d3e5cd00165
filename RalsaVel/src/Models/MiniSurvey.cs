/*
 * Summarises one visit survey: its identity, name, optional start and end times, platform, a
 * location-edit flag and its answers. The answers list has no initializer, so it starts null, not
 * empty.
 */
using System;
using System.Collections.Generic;

namespace RalsaVel.Models
{
    public class MiniSurvey
    {
        public Guid ralsavel_visit_survey_uuid { get; set; }
        public string survey_name { get; set; }
        public DateTime? start_datetime { get; set; }
        public DateTime? end_datetime { get; set; }
        public string platform { get; set; }
        public bool allow_location_modifications { get; set; }
        public List<MiniSurveyAnswer> answers { get; set; }
    }// end of class MiniSurvey
}// end of namespace RalsaVel.Models
