/*
 * Transfer shape for one filled-in survey: its uuid and user email, survey identity, start and end
 * times and coordinates, device, battery, app and time-zone details, and its answers.
 */
using System.Collections.Generic;

namespace RalsaVel.Models
{
    public class serialized_survey
    {
        public string uuid { get; set; }
        public string email { get; set; }
        public int survey_po_id { get; set; }
        public long survey_id { get; set; }
        public string survey_name { get; set; }
        /// <summary>
        /// Times are held as long numbers rather than DateTime. The start time is always present,
        /// while the end time and end coordinates may be null.
        /// </summary>
        public long start_datetime { get; set; }
        public decimal? start_lat { get; set; }
        public decimal? start_lon { get; set; }
        public long? end_datetime { get; set; }
        public decimal? end_lat { get; set; }
        public decimal? end_lon { get; set; }
        public string platform { get; set; }
        /// <summary>
        /// location_id, asset_line_no and new_asset_uuid are all optional.
        /// </summary>
        public int? location_id { get; set; }
        public int? asset_line_no { get; set; }
        public string new_asset_uuid { get; set; }
        public string app_version { get; set; }
        public string time_zone { get; set; }
        public int battery_level { get; set; }
        public string battery_state { get; set; }
        public string power_source { get; set; }
        public string model { get; set; }
        public string manfacturer { get; set; }
        public string device_name { get; set; }
        public string device_version { get; set; }
        public string device_version_number { get; set; }
        public string idiom { get; set; }
        /// <summary>
        /// The answers travel as a public field of ralsavel_visit_survey_answer items, not as a
        /// property.
        /// </summary>
        public List<ralsavel_visit_survey_answer> answers;
    }
}
