using SQLite;
using System;

namespace RalsaVel.Models
{  
    /// <summary>
    /// Has no Table or primary key attribute, so if stored, SQLite-net uses the class name as the
    /// table name.
    /// </summary>
    public class ralsavel_initial_data_load
    {
        public int id { get; set; }
        public DateTime dt { get; set; }
        public string json_data_path { get; set; }
        public long data_size { get; set; }
        public string filename { get; set; }

    } // end of class ralsavel_initial_data_load

} // end of namespace RalsaVel.Models
