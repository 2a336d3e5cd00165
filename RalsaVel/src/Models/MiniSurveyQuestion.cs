/*
 * Describes one survey question with its choices.
 */
using System.Collections.Generic;

namespace RalsaVel.Models
{
    public class MiniSurveyQuestion
    {
        public long id { get; set; }
        public long? survey_id { get; set; }
        public int? seq_num { get; set; }
        public string text { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The required, decimals and fill_in_choice values are strings, not bool or int, so
        /// callers must interpret them. survey_question_choice has no initializer and is null until
        /// set.
        /// </summary>
        public string required { get; set; }
        public string format { get; set; }
        public bool take_picture_question { get; set; }
        public string fill_in_choice { get; set; }
        public string decimals { get; set; }
        public string default_answer { get; set; }
        public bool high_res_photo { get; set; }
        public List<MiniSurveyQuestionChoice> survey_question_choice { get; set; }

    }// end of class MiniSurveyQuestion
}// end of namespace RalsaVel.Models
