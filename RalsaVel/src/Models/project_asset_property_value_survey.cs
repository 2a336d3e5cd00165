/*
 * SQLite row holding one asset property value for a project and survey. It is keyed by id and
 * carries a modification time, a millisecond modification stamp and a deleted flag.
 */
using SQLite;
using System;

namespace RalsaVel.Models
{
    [Table("project_asset_property_value_survey")]
    public class project_asset_property_value_survey
    {
        [PrimaryKey]
        public int id { get; set; }
        public int project_id { get; set; }
        public int customer_group_asset_property_line_no { get; set;} 
        public string value { get; set; }
        public int survey_id { get; set; }
        public DateTime? modified_time { get; set; }
        public long last_mod_on_ms { get; set; }
        public bool is_deleted { get; set; }
    }
}
