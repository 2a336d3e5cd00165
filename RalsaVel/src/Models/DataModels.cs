/*
 * Row shapes for the local SQLite store: a user record keyed by email, and a class whose columns
 * match SQLite's own sqlite_master catalog table.
 */
using Newtonsoft.Json;
using SQLite;

namespace RalsaVel.Models
{
    [Table("user")]
    public class user
    {
        /// <summary>
        /// Email is the primary key, so the table holds at most one row per email address.
        /// </summary>
        [PrimaryKey]
        public string email { get; set; }
        public string password { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    public class sqlite_master
    {
        public string type { get; set; }
        public string name { get; set; }
        public string tbl_name { get; set; }
        public int rootpage { get; set; }
        public string sql { get; set; }
    }
}
