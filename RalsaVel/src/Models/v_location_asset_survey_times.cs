/*
 * Row shape giving, for a location and asset line number, the time it was last surveyed, or null.
 */
using System;

namespace RalsaVel.Models
{
    public class v_location_asset_survey_times
    {
        public int location_id { get; set; }
        public int location_asset_line_no { get; set; }
        public DateTime? last_surveyed_on { get; set; }
    }
}
