/*
 * SQLite row keeping one saved filter as JSON text per project, keyed by project_id.
 */
using SQLite;

namespace RalsaVel.Models
{
    [Table("project_persisted_filters")]
    public class project_persisted_filters
    {
        [PrimaryKey, Unique]
        public int project_id { get; set; }
        public string filter_json { get; set; }
    }
}
