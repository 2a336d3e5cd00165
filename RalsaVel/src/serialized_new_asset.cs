/*
 * Plain data holders with no logic: each record carries a list of answer records, and nothing here
 * checks or fills any property.
 */
using System.Collections.Generic;

namespace RalsaVel
{
    internal class serialized_new_asset
    {
        public string uuid { get; set; }
        public string email { get; set; }
        public long create_time { get; set; }
        public int customer_group_id { get; set; }
        public string platform { get; set; }
        /// <summary>
        /// Starts null until assigned, since no constructor creates the list.
        /// </summary>
        public List<serialized_new_asset_answer> answers { get; set; }
        /// <summary>
        /// Nullable, so an unset value reads as null rather than zero.
        /// </summary>
        public int? survey_po_id { get; set; }
    }

    internal class serialized_new_asset_answer
    {
        public string uuid { get; set; }
        public int line_no { get; set; }
        public string photo_path { get; set; }
        public int? photo_orientation { get; set; }
        public string answer_string { get; set; }
    }
}
