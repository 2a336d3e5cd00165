/*
 * SQLite row for one question of a survey, linked by survey_id and numbered by seq_num. It carries
 * the question's text, type, rich text or base-64 image, photo flags, default answer and jump
 * targets.
 */
using SQLite;
using System.Collections.Generic;

namespace RalsaVel.Models
{
    [Table("survey_question")]
    public class survey_question
    {
        [PrimaryKey, Unique]
        public long? id { get; set; }
        public long survey_id { get; set; }
        public int seq_num { get; set; }
        public string name { get; set; }
        public string text { get; set; }
        public string type { get; set; }
        /// <summary>
        /// required, decimals and the jump fields are stored as text rather than as bool or number
        /// types.
        /// </summary>
        public string required { get; set; }

        public string jump_to { get; set; }

        public string format { get; set; }

        public string rich_text { get; set; }
        public string rich_text_mode { get; set; }
        public string base_64_image { get; set; }
        public string base_64_picture_ext { get; set; }
        public bool take_picture_question { get; set; }
        
        public string fill_in_choice { get; set; }
        public string decimals { get; set; }
        public string jump_to_yes { get; set; }
        public string jump_to_no { get; set; }
        public string default_answer { get; set; }
        public bool high_res_photo { get; set; }
        /// <summary>
        /// Choices are not a column. The list stays null until code assigns it, for example from
        /// survey_question_choice rows with this question's id.
        /// </summary>
        [Ignore]
        public IEnumerable<survey_question_choice> survey_question_choice { get; set; } = null;
    }
}
