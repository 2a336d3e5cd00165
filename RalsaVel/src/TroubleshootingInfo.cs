using System.Collections.Generic;
using RalsaVel.Models;

namespace RalsaVel
{
    /// <summary>
    /// What the support e-mail carries as JSON: the device, the settings, the sync times and the
    /// last twenty download failures, log entries and surveys.
    /// </summary>
    public class TroubleshootingInfo
    {
        public AppDeviceInfo DeviceInfo { get; set; }
        public List<app_settings> AppSettings { get; set; }
        public List<last_sync_time> LastSyncTimes { get; set; }
        public List<download_sync> LastTwentyDownloadSyncFailures { get; set; }
        public List<logger> LastTwentyLogs { get; set; }
        public List<ralsavel_visit_survey> LastTwentySurveys { get; set; }
    }
}
