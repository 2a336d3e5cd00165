/*
 * Keeps one last-sync timestamp per key in the last_sync_time table, as milliseconds since 1970
 * plus a readable UTC string. Reading an unknown key inserts a row holding 0 and returns 0. The
 * setters convert a DateTime to milliseconds and then insert or update the row for that key.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using RalsaVel.Models;
using System.Linq;
using RalsaVel.DataRepositories;

namespace RalsaVel.Util
{
    public class LastSyncTimeUtil
    {
        /// <summary>
        /// Has no await, so it runs to completion synchronously before the task is returned.
        /// </summary>
        public async static Task<long> GetLastSyncTimeForType(String key)
        {
            last_sync_time obj = null;
            // Only the lookup runs under the shared database lock; the insert or update that
            // follows runs outside it.
            lock (SQLiteRepository.DbLockObject)
            {
                obj = AppSingleton.Instance.SQLiteDB.conn.Table<last_sync_time>().Where(c => c.key == key).FirstOrDefault();
            }
            if (obj == null)
            {
                obj = new last_sync_time() { key = key, last_sync_ms = 0L, 
                    utc_date_str = DateTimeUtil.convertMillisToUTCDatetime(0).ToString() };
                AppSingleton.Instance.SQLiteDB.conn.InsertSafe(obj);
            }
            return obj.last_sync_ms;
        }

        /// <summary>
        /// Declared async void with no await, so it finishes synchronously and callers get nothing
        /// to wait on.
        /// </summary>
        public async static void SetLastSyncTimeForType(String key, long ms)
        {
            last_sync_time obj = null;
            lock (SQLiteRepository.DbLockObject)
            {
                obj = AppSingleton.Instance.SQLiteDB.conn.Table<last_sync_time>().Where(c => c.key == key).FirstOrDefault();
            }
            if (obj == null)
            {
                obj = new last_sync_time() { key = key, last_sync_ms = ms, 
                    utc_date_str = DateTimeUtil.convertMillisToUTCDatetime(ms).ToString() };
                AppSingleton.Instance.SQLiteDB.conn.InsertSafe(obj);
            } else
            {
                obj.last_sync_ms = ms;
                obj.utc_date_str = DateTimeUtil.convertMillisToUTCDatetime(ms).ToString();
                AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(obj);
            }
        }

        public static void SetLastSyncTimeForLocalDateTime(String key, DateTime dt)
        {
            // Converts the local time to UTC first, so the stored count is measured from the UTC
            // epoch.
            SetLastSyncTimeForType(key, DateTimeUtil.GetMillisSinceEpochForUTCDateTime(dt.ToUniversalTime()));
        }

        public static void SetLastSyncTimeForUTCDateTime(String key, DateTime dt)
        {
            SetLastSyncTimeForType(key, DateTimeUtil.GetMillisSinceEpochForUTCDateTime(dt));
        }

    }
}
