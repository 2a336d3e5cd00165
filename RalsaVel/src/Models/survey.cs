/*
 * SQLite row describing one survey definition: its name and description, question count, photo
 * resolution, visibility flags for each kind of order, arrival and departure markers, and whether
 * location changes are allowed.
 */
using SQLite;
using System.Collections.Generic;

namespace RalsaVel.Models
{
    [Table("survey")]
    public class survey
    {
        /// <summary>
        /// The key is a nullable long and is marked both PrimaryKey and Unique.
        /// </summary>
        [PrimaryKey, Unique]
        public long? id { get; set; }
        public string name { get; set; }
        public long last_mod_on_ms { get; set; }
        public string description { get; set; }
        public int? question_count { get; set; }
        public bool high_res_photos { get; set; }
        public bool visible_to_all_construction_orders { get; set; }
        public bool visible_to_all_maintenance_orders { get; set; }
        public bool visible_to_all_survey_app_pos { get; set; }
        public bool visible_to_all_signage_orders { get; set; }
        public bool survey_app { get; set; }
        public string short_name { get; set; }
        public bool ralsavel_show_if_program_has_no_surveys { get; set; }
        public bool arrival_survey { get; set; }
        public bool departure_survey { get; set; }
        public bool allow_location_modifications { get; set; }
        /// <summary>
        /// [Ignore] keeps the question list out of the table. It is not loaded with the row and
        /// stays null until code assigns it.
        /// </summary>
        [Ignore]
        public IEnumerable<survey_question> survey_question { get; set; } = null;
    }
}
