/*
 * Holds one answer in two layers, the recorded values and adjusted_ counterparts for the answer
 * text, coordinates and photo orientation, so both can be kept side by side.
 */
using System;
using Xamarin.Forms;

namespace RalsaVel.Models
{
    public class MiniSurveyAnswer
    {
        public Guid uuid { get; set; }
        public long survey_question_id { get; set; }
        public int seq_num { get; set; }
        public string question_text { get; set; }
        public string answer_string { get; set; }
        public bool is_choice { get; set; }
        public bool is_photo_question { get; set; }
        public string base_64_image { get; set; }
        public int? photo_orientation { get; set; }
        /// <summary>
        /// ImageSource is a Xamarin.Forms type, which ties this model to the UI library. It sits
        /// next to base_64_image rather than replacing it.
        /// </summary>
        public ImageSource image_source { get; set; }
        public decimal? lat { get; set; }
        public decimal? lon { get; set; }
        public string adjusted_photo_path { get; set; }
        public string adjusted_answer { get; set; }
        public decimal? adjusted_lat { get; set; }
        public decimal? adjusted_lon { get; set; }
        public int? adjusted_photo_orientation { get; set; }


    }// end of class MiniSurveyAnswer
}// end of namespace RalsaVel.Models
