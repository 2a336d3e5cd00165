/*
 * SQLite row for one answer choice of a survey question, linked by survey_question_id, with its
 * text and a jump_to string.
 */
using SQLite;

namespace RalsaVel.Models
{
    [Table("survey_question_choice")]
    public class survey_question_choice
    {
        [PrimaryKey, Unique]
        public long? id { get; set; }
        public long survey_question_id { get; set; }
        public string text { get; set; }
        
        public string jump_to { get; set; }

    }
}
