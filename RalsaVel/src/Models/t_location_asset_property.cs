/*
 * Has the same columns as location_asset_property but lives in its own t_location_asset_property
 * table, so rows here are held apart from the main table.
 */
using SQLite;
using System;

namespace RalsaVel.Models
{
    [Table("t_location_asset_property")]
    public class t_location_asset_property
    {
        /// <summary>
        /// Has its own AutoIncrement id, so ids here are independent of the main table's ids.
        /// </summary>
        [PrimaryKeyAttribute]
        [AutoIncrement]
        public int id { get; set; }
        public int location_id { get; set; }
        public int location_asset_line_no { get; set; }
        public int customer_group_asset_property_line_no { get; set; }
        public string value { get; set; }
        public DateTime? modified_time { get; set; }
        public long last_mod_on_ms { get; set; }
        public bool is_deleted { get; set; }
        public int seq_num { get; set; }
        public int customer_group_id { get; set; }

    }// end of class t_location_asset_property

}// end of namespace RalsaVel.Models
