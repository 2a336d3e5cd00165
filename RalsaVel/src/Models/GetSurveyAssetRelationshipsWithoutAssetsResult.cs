/*
 * A relationship result without the location asset property list. It holds only survey maps,
 * customer group asset properties and value-survey mappings, each started as an empty list.
 */
using System.Collections.Generic;

namespace RalsaVel.Models
{
    public class GetSurveyAssetRelationshipsWithoutAssetsResult
    {
        public List<projects_for_asset_survey_map> ProjectsForAssetSurveyMap = new List<projects_for_asset_survey_map>();
        public List<customer_group_asset_property> CustomerGroupAssetProperties = new List<customer_group_asset_property>();
        public List<project_asset_property_value_survey> ProjectAssetProjectValueSurveyMappings = new List<project_asset_property_value_survey>();
        public GetSurveyAssetRelationshipsWithoutAssetsResult()
        {
            //do nothing
        }



    }// end of class GetSurveyAssetRelationshipsWithoutAssetsResult
}// end of namespace RalsaVel.Models
