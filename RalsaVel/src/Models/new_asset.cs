/*
 * Queues a new asset upload: a zip path, creation time, a web service sync time, the last error
 * and byte counters for progress.
 */
using SQLite;


namespace RalsaVel.Models
{
    [Table("new_asset")]
    public class new_asset
    {
        /// <summary>
        /// uuid is a string primary key with no auto-generation, so the caller supplies it.
        /// </summary>
        [PrimaryKeyAttribute]
        public string uuid { get; set; }
        public int customer_group_id { get; set; }
        public string zip_path { get; set; }
        public long create_time { get; set; }
        public long? ws_sync_on { get; set; }
        public string error_message { get; set; }
        public long bytes_sent { get; set; }
        public long total_bytes_sent { get; set; }
        public long total_bytes_expected_to_send { get; set; }


        public int? survey_po_id { get; set; }


    }// end of class new_asset


}// end of namespace RalsaVel.Models
