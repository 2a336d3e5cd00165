/*
 * SQLite row linking a project to an optional default survey id, keyed by project_id, so each
 * project has at most one row.
 */
using SQLite;

namespace RalsaVel.Models
{
    [Table("projects_for_asset_survey_map")]
    public class projects_for_asset_survey_map
    {
        [PrimaryKey, Unique]
        public int project_id { get; set; }
        public long? default_survey_id { get; set; }
    }
}
