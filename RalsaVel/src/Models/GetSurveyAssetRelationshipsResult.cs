/*
 * Groups four lists of relationship rows into one result object. Each list is created empty at
 * construction, so a reader sees an empty list rather than null unless a field is reassigned.
 */
using System.Collections.Generic;

namespace RalsaVel.Models
{
    public class GetSurveyAssetRelationshipsResult
    {
        /// <summary>
        /// These are public fields, not properties.
        /// </summary>
        public List<projects_for_asset_survey_map> ProjectsForAssetSurveyMap = new List<projects_for_asset_survey_map>();
        public List<customer_group_asset_property> CustomerGroupAssetProperties = new List<customer_group_asset_property>();
        public List<location_asset_property> LocationAssetProperties = new List<location_asset_property>();
        public List<project_asset_property_value_survey> ProjectAssetProjectValueSurveyMappings = new List<project_asset_property_value_survey>();

        public GetSurveyAssetRelationshipsResult()
        {
            //do nothing
        }


        
    }
}
