/*
 * Defines the SQLite table of property definitions for a customer group, each identified by its
 * line_no within customer_group_id.
 */
using SQLite;
using System;

namespace RalsaVel.Models
{
    [Table("customer_group_asset_property")]
    public class customer_group_asset_property 
    {
        /// <summary>
        /// AutoIncrement lets SQLite assign id on insert, so a new object's id is 0 until it is
        /// inserted.
        /// </summary>
        [PrimaryKeyAttribute]
        [AutoIncrement]
        public int id { get; set; }
        public int customer_group_id { get; set; }
        public int line_no { get; set; }
        public string name { get; set; }
        public int? property_type_id { get; set; }
        public string choices { get; set; }
        public bool required_to_save { get; set; }
        public DateTime modified_time { get; set; }
        public long? last_mod_on_ms { get; set; }
        public string default_value { get; set; }
        /// <summary>
        /// Deletion is a stored flag, so rows marked deleted stay in the table.
        /// </summary>
        public bool is_deleted { get; set; }

        public customer_group_asset_property()
        {

        }


    }// end of class customer_group_asset_property

}// end of namespace RalsaVel.Models
