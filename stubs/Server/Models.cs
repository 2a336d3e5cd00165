// Stand-in for the backend web API: the rows it keeps and sends. Member names are the app's
// (RalsaVel/src/Models), because the app reads and writes the JSON by C# member name.
namespace RalsaVel.Server
{
    public class user
    {
        public string email { get; set; }
        public string password { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    public class survey
    {
        public long id { get; set; }
        public string name { get; set; }
        public long last_mod_on_ms { get; set; }
        /// <summary>Comma-separated project ids the survey is listed for (StartSurvey reads it so).</summary>
        public string description { get; set; }
        public int? question_count { get; set; }
        public bool high_res_photos { get; set; }
        public bool visible_to_all_construction_orders { get; set; }
        public bool visible_to_all_maintenance_orders { get; set; }
        public bool visible_to_all_survey_app_pos { get; set; }
        public bool visible_to_all_signage_orders { get; set; }
        public bool ralsavel_show_if_program_has_no_surveys { get; set; }
        public bool arrival_survey { get; set; }
        public bool departure_survey { get; set; }
        public bool allow_location_modifications { get; set; }
        public List<survey_question> survey_question { get; set; } = new();
    }

    public class survey_question
    {
        public long id { get; set; }
        public long survey_id { get; set; }
        public int seq_num { get; set; }
        public string name { get; set; }
        public string text { get; set; }
        public string type { get; set; }
        public string required { get; set; }
        public string jump_to { get; set; }
        public string format { get; set; }
        public bool take_picture_question { get; set; }
        public string decimals { get; set; }
        public string jump_to_yes { get; set; }
        public string jump_to_no { get; set; }
        public string default_answer { get; set; }
        public bool high_res_photo { get; set; }
        public List<survey_question_choice> survey_question_choice { get; set; } = new();
    }

    public class survey_question_choice
    {
        public long id { get; set; }
        public long survey_question_id { get; set; }
        public string text { get; set; }
        public string jump_to { get; set; }
    }

    /// <summary>A site (a PO line).</summary>
    public class survey_po
    {
        public int id { get; set; }
        public int po_id { get; set; }
        public int po_line_no { get; set; }
        public int order_number { get; set; }
        public int order_id { get; set; }
        public int so_line_no { get; set; }
        public string code_key { get; set; }
        public int vendor_id { get; set; }
        public string vendor_number { get; set; }
        public string vendor_name { get; set; }
        public string install_address1 { get; set; }
        public string install_address2 { get; set; }
        public string install_city { get; set; }
        public string install_state { get; set; }
        public string install_zip { get; set; }
        public string formatted_address { get; set; }
        public string instructions { get; set; }
        public string cust_ref { get; set; }
        public string familiar_name { get; set; }
        public long? location_no { get; set; }
        public int project_id { get; set; }
        public string program_name { get; set; }
        public string customer_group_name { get; set; }
        public decimal? lat { get; set; }
        public decimal? lon { get; set; }
        public string project_manager_name { get; set; }
        public string project_manager_email { get; set; }
        public string project_manager_phone { get; set; }
        public int company_id { get; set; }
        public int customer_group_id { get; set; }
        public int? location_id { get; set; }
        public DateTime modified_time { get; set; }
        public long last_mod_on_ms { get; set; }
        public string ralsavel_description { get; set; }
        public bool is_closed { get; set; }
    }

    public class projects_for_asset_survey_map
    {
        public int project_id { get; set; }
        public long? default_survey_id { get; set; }
    }

    public class customer_group_asset_property
    {
        public int id { get; set; }
        public int customer_group_id { get; set; }
        public int line_no { get; set; }
        public string name { get; set; }
        /// <summary>1 integer, 2 decimal, 3 checkbox, 4 choice, 5 text, 6 multi-line text, 7 date and time, 8 date, 9 currency, 10 multi-choice, 11 image (NewAssetPage.PropertyType).</summary>
        public int? property_type_id { get; set; }
        /// <summary>Choices separated by ';'.</summary>
        public string choices { get; set; }
        public bool required_to_save { get; set; }
        public DateTime modified_time { get; set; }
        public long? last_mod_on_ms { get; set; }
        public string default_value { get; set; }
        public bool is_deleted { get; set; }
    }

    /// <summary>One property value of one asset (location_asset_line_no) at a location.</summary>
    public class location_asset_property
    {
        public int id { get; set; }
        public int location_id { get; set; }
        public int location_asset_line_no { get; set; }
        public int customer_group_asset_property_line_no { get; set; }
        public string value { get; set; }
        public DateTime? modified_time { get; set; }
        public long last_mod_on_ms { get; set; }
        public bool is_deleted { get; set; }
        public int seq_num { get; set; }
        public int customer_group_id { get; set; }
    }

    /// <summary>A new asset of the project whose property line_no has this value calls for this survey.</summary>
    public class project_asset_property_value_survey
    {
        public int id { get; set; }
        public int project_id { get; set; }
        public int customer_group_asset_property_line_no { get; set; }
        public string value { get; set; }
        public int survey_id { get; set; }
        public DateTime? modified_time { get; set; }
        public long last_mod_on_ms { get; set; }
        public bool is_deleted { get; set; }
    }

    public class ralsavel_initial_data_load
    {
        public int id { get; set; }
        public DateTime dt { get; set; }
        public string json_data_path { get; set; }
        public long data_size { get; set; }
        public string filename { get; set; }
    }

    /// <summary>What seed.json holds.</summary>
    public class Seed
    {
        public List<user> users { get; set; } = new();
        public List<survey> surveys { get; set; } = new();
        public List<survey_po> survey_po { get; set; } = new();
        public List<projects_for_asset_survey_map> projects_for_asset_survey_map { get; set; } = new();
        public List<customer_group_asset_property> customer_group_asset_property { get; set; } = new();
        public List<location_asset_property> location_asset_property { get; set; } = new();
        public List<project_asset_property_value_survey> project_asset_property_value_survey { get; set; } = new();
    }

    // ---- What the app uploads (the JSON inside its zips) and what the history calls return ----

    /// <summary>The visit JSON in UploadVisitSurveyZip's zip (QuickUtil / SurveyPage write it).</summary>
    public class serialized_survey
    {
        public string uuid { get; set; }
        public string email { get; set; }
        public int survey_po_id { get; set; }
        public long survey_id { get; set; }
        public string survey_name { get; set; }
        public long start_datetime { get; set; }
        public long? end_datetime { get; set; }
        public int? location_id { get; set; }
        public int? asset_line_no { get; set; }
        public string new_asset_uuid { get; set; }
        public List<visit_answer> answers { get; set; } = new();
    }

    /// <summary>An uploaded answer (ralsavel_visit_survey_answer) and the adjustments made to it since.</summary>
    public class visit_answer
    {
        public string uuid { get; set; }
        public long survey_question_id { get; set; }
        public int seq_num { get; set; }
        public string question_text { get; set; }
        public string answer_string { get; set; }
        public decimal? lat { get; set; }
        public decimal? lon { get; set; }
        public double? heading_magnetic_north { get; set; }
        public string photo_path { get; set; }
        public string adjusted_answer { get; set; }
        public decimal? adjusted_lat { get; set; }
        public decimal? adjusted_lon { get; set; }
    }

    /// <summary>The new asset JSON in UploadNewAssetZip's zip (NewAssetPage writes it).</summary>
    public class serialized_new_asset
    {
        public int customer_group_id { get; set; }
        public int? survey_po_id { get; set; }
        public List<serialized_new_asset_answer> answers { get; set; } = new();
    }

    public class serialized_new_asset_answer
    {
        public string uuid { get; set; }
        public int line_no { get; set; }
        public string photo_path { get; set; }
        public string answer_string { get; set; }
    }

    /// <summary>Body of the three AdjustVisitSurveyAnswer* calls (AdjustAnswerParams and its siblings).</summary>
    public class AdjustParams
    {
        public Guid uuid { get; set; }
        public string answerString { get; set; }
        public string base64Image { get; set; }
        public decimal? adjustedLat { get; set; }
        public decimal? adjustedLon { get; set; }
    }
}
