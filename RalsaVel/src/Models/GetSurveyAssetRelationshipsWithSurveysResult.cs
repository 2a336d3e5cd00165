/*
 * Holds the same four lists as GetSurveyAssetRelationshipsResult plus a Surveys list of survey
 * rows. All are created empty, so absent data reads as an empty list.
 */
using System.Collections.Generic;

namespace RalsaVel.Models
{
    public class GetSurveyAssetRelationshipsWithSurveysResult
    {
        public List<projects_for_asset_survey_map> ProjectsForAssetSurveyMap = new List<projects_for_asset_survey_map>();
        public List<customer_group_asset_property> CustomerGroupAssetProperties = new List<customer_group_asset_property>();
        public List<location_asset_property> LocationAssetProperties = new List<location_asset_property>();
        public List<project_asset_property_value_survey> ProjectAssetProjectValueSurveyMappings = new List<project_asset_property_value_survey>();
        /// <summary>
        /// The fields are public and writable, so a caller or deserializer can replace any list,
        /// including with null.
        /// </summary>
        public List<survey> Surveys = new List<survey>();

        public GetSurveyAssetRelationshipsWithSurveysResult()
        {
            //do nothing
        }

    }// end of class GetSurveyAssetRelationshipsWithSurveysResult
}// end of namespace RalsaVel.Models
