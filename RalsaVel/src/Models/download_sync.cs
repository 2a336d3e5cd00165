/*
 * Records one download sync run in SQLite: its uuid, start and end times as numbers, status,
 * outcome and message. The two DateTime fields are kept only in memory.
 */
using SQLite;
using System;

namespace RalsaVel.Models
{
    [Table("download_sync")]
    public class download_sync
    {
        /// <summary>
        /// Copies every property, including the two [Ignore] ones, so the copy keeps values that a
        /// database read would not supply.
        /// </summary>
        public download_sync Copy()
        {
            return new download_sync
            {
                uuid = uuid,
                start_time = start_time,
                end_time = end_time,
                current_status = current_status,
                result = result,
                message = message,
                start_datetime = start_datetime,
                end_datetime = end_datetime

            };
        }

        public download_sync()
        {
            //default ctor
        }

        /// <summary>
        /// uuid has no AutoIncrement, so the caller must set it before insert.
        /// </summary>
        [PrimaryKeyAttribute]
        public Guid uuid { get; set; }
        public long? start_time { get; set; }
        public long? end_time { get; set; }
        public download_sync_status current_status { get; set; }
        public bool result { get; set; }
        public string message { get; set; }

        [Ignore]
        public DateTime? start_datetime { get; set; }
        [Ignore]
        public DateTime? end_datetime { get; set; }




    }// end of class download_sync
}// end of namespace RalsaVel.Models
