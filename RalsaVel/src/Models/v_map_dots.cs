/*
 * Row shape for one survey result dot: survey and technician, end time, two coordinate pairs,
 * compass heading, image link, app and platform, order, project, program, customer group, location
 * and sign details.
 */
using System;

namespace RalsaVel.Models
{
    public class v_map_dots
    {
        public string survey_name { get; set; }
        public string technician { get; set; }
        public DateTime? end_datetime { get; set; }
        /// <summary>
        /// orig_lat and orig_lon are kept beside lat and lon, so both coordinate pairs travel with
        /// each dot.
        /// </summary>
        public decimal? orig_lat { get; set; }
        public decimal? orig_lon { get; set; }
        public decimal? lat { get; set; }
        public decimal? lon { get; set; }
        public double? compass_heading { get; set; }
        public string image_url { get; set; }
        public Guid uuid { get; set; }
        public string app_version { get; set; }
        public string platform { get; set; }
        public int order_number { get; set; }
        public int? project_id { get; set; }
        public string program_name { get; set; }
        public int? customer_group_id { get; set; }
        public long? location_no { get; set; }
        public string sign_no_formatted { get; set; }
        public string sign_type { get; set; }
    }
}
