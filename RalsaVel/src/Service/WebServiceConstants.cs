/*
 * Holds the web service base address and the relative path of each call. A request address is the
 * base followed by one path. The base ends with a slash and no path starts with one, so plain
 * concatenation joins them with a single separator.
 */
namespace RalsaVel.Service
{
    public class WebServiceConstants
    {
        /// <summary>
        /// All members are static, so no instance is needed to read them.
        /// </summary>
        public WebServiceConstants()
        {
        }
        /// <summary>
        /// These are public static fields rather than const or readonly, so any code can reassign
        /// them at runtime and every later use sees the new value.
        /// </summary>
        public static string URL = "https://surveys.survey-backend.example/";

        public static string METHOD_REGISTER = "api/accounts/create";
        /// <summary>
        /// [UNAME] is literal text in the path, and nothing here replaces it. The string is a
        /// template that needs a user name put in its place before use.
        /// </summary>
        public static string METHOD_GET_NAME_FOR_USER = "api/accounts/user/[UNAME]/name";
        public static string METHOD_GET_ALL_SURVEYS = "api/surveys";
        public static string METHOD_GET_SURVEY_BY_IDS = "api/surveys/GetByIds";
        public static string METHOD_GET_PAST_SURVEYS = "api/surveys/GetPastSurveys";
        public static string METHOD_DOWNLOAD_MINI_SURVEY = "api/surveys/DownloadMiniSurvey";
        public static string METHOD_GET_SURVEY_QUESTION = "api/surveys/GetSurveyQuestion";
        public static string METHOD_GET_ALL_SURVEY_IDS = "api/surveys/GetAllSurveyIds";
        public static string METHOD_DOWNLOAD_SURVEY = "api/surveys/DownloadSurvey";
        public static string METHOD_GET_ALL_POS_FOR_TIMESTAMP = "api/pos/GetAllPOSForTimestamp";
        public static string METHOD_HIDE_PO = "api/pos/HidePOFromSurveyApp";
        public static string METHOD_GET_SURVEY_ASSET_RELATIONSHIPS_FOR_TIMESTAMP = "api/pos/GetSurveyAssetRelationshipsForTimestamp";
        public static string METHOD_GET_SURVEY_ASSET_RELATIONSHIPS_WITHOUT_ASSETS_FOR_TIMESTAMP = "api/pos/GetSurveyAssetRelationshipsWithoutAssetsForTimestamp";
        public static string METHOD_GET_LOCATION_ASSET_PHOTO = "api/surveys/GetLocationAssetPhoto";
        public static string METHOD_GET_LOCATION_ASSET_LAST_SURVEYED_TIMES = "api/surveys/GetLastAssetSurveyTimesForLocationId";
        public static string METHOD_GET_FTP_CREDENTIALS = "api/pos/GetFTPCredentials";
        public static string METHOD_GET_LAST_PO_SNAPSHOT = "api/pos/GetLastPOSnapshot";
        public static string METHOD_GET_SURVEY_PO_IDS = "api/pos/GetAllSurveyPOIds";
        public static string METHOD_GET_MULTIPLE_SURVEY_POS = "api/pos/GetMultipleSurveyPOs";
        public static string METHOD_GET_ASSET_PROPERTIES_FOR_LOCATION = "api/pos/GetAllAssetPropertiesForLocation";
        public static string METHOD_REQUEST_PASSWORD = "api/accounts/RequestPassword";
        public static string METHOD_GET_ALL_MAP_POINTS = "api/surveys/GetAllMapPoints";

     }// end of class WebServiceConstants

}// end of namespace RalsaVel.Service
