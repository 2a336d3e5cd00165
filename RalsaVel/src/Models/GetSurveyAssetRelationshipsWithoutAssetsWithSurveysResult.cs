/*
 * Combines the three asset-free relationship lists with a Surveys list. All four start empty, so
 * consumers can iterate them without null checks unless something assigns null.
 */
using System.Collections.Generic;

namespace RalsaVel.Models
{
    public class GetSurveyAssetRelationshipsWithoutAssetsWithSurveysResult
    {
        public List<projects_for_asset_survey_map> ProjectsForAssetSurveyMap = new List<projects_for_asset_survey_map>();
        public List<customer_group_asset_property> CustomerGroupAssetProperties = new List<customer_group_asset_property>();
        public List<project_asset_property_value_survey> ProjectAssetProjectValueSurveyMappings = new List<project_asset_property_value_survey>();

        public List<survey> Surveys = new List<survey>();
        public GetSurveyAssetRelationshipsWithoutAssetsWithSurveysResult()
        {
            //do nothing
        }



    }// end of class GetSurveyAssetRelationshipsWithoutAssetsWithSurveysResult
}// end of namespace RalsaVel.Models
