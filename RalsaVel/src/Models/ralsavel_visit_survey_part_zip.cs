using SQLite;

namespace RalsaVel.Models
{
    /// <summary>
    /// One zipped part of a visit survey upload; part orders the pieces for the same
    /// ralsavel_visit_survey_uuid.
    /// </summary>
    public class ralsavel_visit_survey_part_zip
    {
        [PrimaryKeyAttribute]
        [AutoIncrement]
        public int id { get; set; }
        public string ralsavel_visit_survey_uuid { get; set; }
        public int part { get; set; }
        public string zip_path { get; set; }

    } // end of class ralsavel_visit_survey_part_zip

}// end of namespace RalsaVel.Models
