/*
 * Stores one last-sync time per string key, both as a millisecond number and as a UTC date string.
 */
using SQLite;


namespace RalsaVel.Models
{
    [Table("last_sync_time")]

    public class last_sync_time
    {
        [PrimaryKeyAttribute]
        public string key { get; set; }

        public long last_sync_ms { get; set; }

        public string utc_date_str { get; set; }

    }// end of class last_sync_time


}// RalsaVel.Models
