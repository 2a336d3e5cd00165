 /*
  * Numbers the stages of a download sync with explicit values; no member has the value 2.
  */
 using Newtonsoft.Json;
using SQLite;

namespace RalsaVel.Models
{
    public enum download_sync_status
    {
        STARTING = 1,
        UPDATING_POS = 3,
        UPDATING_SURVEYS = 4,
        COMPLETED = 5,
        COMPLETED_WITH_ERROR = 6,
        UPDATING_SURVEYS_ASSET_MAPPINGS = 7
    }
}
