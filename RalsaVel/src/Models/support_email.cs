/*
 * Models for a support request. A SQLite row keyed by uuid holds survey timing and end position,
 * device and app details, the user's issue, urgency and contact choices, a zip path, an error
 * message and upload byte counters. A wrapper pairs such a row with an access token, and a further
 * class declares no members.
 */
using SQLite;

namespace RalsaVel.Models
{
    [Table("support_email")]
    public class support_email
    {
        [PrimaryKey]
        public string uuid { get; set; }
        public int? survey_po_id { get; set; }
        public long? start_datetime { get; set; }
        public long? end_datetime { get; set; }
        public decimal? end_lat { get; set; }
        public decimal? end_lon { get; set; }
        /// <summary>
        /// ws_end_ts is nullable like the other timestamps and is stored as a long rather than a
        /// DateTime.
        /// </summary>
        public long? ws_end_ts { get; set; }
        public string zip_path { get; set; }
        public string error_message { get; set; }
        public string platform { get; set; }
        public string app_version { get; set; }
        public string time_zone { get; set; }
        public int battery_level { get; set; }
        public string battery_state { get; set; }
        public string power_source { get; set; }
        public string model { get; set; }
        public string manufacturer { get; set; }
        public string device_name { get; set; }
        public string device_version { get; set; }
        public string device_version_number { get; set; }
        public string idiom { get; set; }
        public string issue { get; set; }
        public string urgency { get; set; }
        public string email { get; set; }
        public string phone_number { get; set; }
        public string contact_preference { get; set; }
        public string question { get; set; }
        /// <summary>
        /// All three byte counters start at zero for a new row; total_bytes_expected_to_send sits
        /// beside the two sent counts.
        /// </summary>
        public long bytes_sent { get; set; } = 0;
        public long total_bytes_sent { get; set; } = 0;
        public long total_bytes_expected_to_send { get; set; } = 0;
    }

    /// <summary>
    /// Pairs a support_email row with an access token string so both can be passed on as one
    /// object.
    /// </summary>
    public class support_email_with_token
    {
        public support_email se { get; set; }
        public string access_token { get; set; }
    }

    public class po_added_or_deleted_props
    {

    }
}
