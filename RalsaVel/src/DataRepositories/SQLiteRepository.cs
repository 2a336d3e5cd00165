using RalsaVel.Models;
using System.Linq;
using SQLite;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace RalsaVel.DataRepositories
{
    public class SQLiteRepository
    {
        /// <summary>
        /// A shared lock that callers take around queries on either connection.
        /// </summary>
        public static readonly object DbLockObject = new object();

        public SQLiteConnection conn;
        public SQLiteConnection info_conn;

        /// <summary>
        /// The second argument asks SQLite-net to store DateTime values as ticks. Every table is
        /// created before any migration runs, and CreateTable leaves existing tables in place.
        /// </summary>
        public SQLiteRepository(string dbPath)
        {
            conn = new SQLiteConnection(dbPath, true);

            lock (DbLockObject)
            {
                conn.CreateTable<last_sync_time>();
                conn.CreateTable<user>();
                conn.CreateTable<survey>();
                conn.CreateTable<survey_question>();
                conn.CreateTable<survey_question_choice>();
                conn.CreateTable<survey_po>();
                conn.CreateTable<ralsavel_visit_survey>();
                conn.CreateTable<ralsavel_visit_survey_answer>();
                conn.CreateTable<download_sync>();
                conn.CreateTable<logger>();
                conn.CreateTable<app_settings>();
                conn.CreateTable<project_persisted_filters>();
                conn.CreateTable<ralsavel_visit_survey_part_zip>();
            }

            #region one time move of projects_for_asset_survey_map, use app_settings

            // A settings row with this key marks the move as done, so it runs at most once per
            // database.
            List<app_settings> s = null;
            lock (DbLockObject)
            {
                s = conn.Table<app_settings>().Where(c => c.key == "projects_for_asset_survey_map").ToList();
            }

            if (s.Count == 0)
            {
                //if projects_for_asset_survey_map exists, back it, purge this table and insert into new table projects_for_asset_survey_map
                //finally, write a row to app_settings
                List<sqlite_master> l = null;
                lock (DbLockObject)
                {
                    // Queried through sqlite_master rather than Table, which would fail on a
                    // missing table.
                    l = conn.Query<sqlite_master>("SELECT * FROM sqlite_master WHERE type='table' AND name='projects_for_asset_survey_map';");
                }
                if (l.Count > 0)
                {
                    List<projects_for_asset_survey_map> projects_for_asset_survey_map = null;
                    lock (DbLockObject)
                    {
                        // Rows are read into memory before the drop, because dropping loses them.
                        projects_for_asset_survey_map = conn.Table<projects_for_asset_survey_map>().ToList();
                    }
                    lock (DbLockObject)
                    {
                        // Drop and recreate rebuild the table from the current class mapping, so
                        // the primary key and unique constraint apply. Drop, recreate and refill are
                        // one transaction, so a stop part way keeps the old table and its rows.
                        conn.RunInTransaction(() =>
                        {
                            conn.DropTable<projects_for_asset_survey_map>();
                            conn.CreateTable<projects_for_asset_survey_map>();
                            // The key holds one row per project; of old rows with the same
                            // project_id, the last one is kept.
                            foreach (projects_for_asset_survey_map v in projects_for_asset_survey_map)
                            {
                                conn.InsertOrReplace(v);
                            }
                        });
                    }
                }

                // Written even when the old table was absent, so a fresh install never checks
                // again.
                var t = new app_settings
                {
                    key = "projects_for_asset_survey_map",
                    value = "done"
                };


                lock (DbLockObject)
                {
                    conn.Insert(t);
                }
            }

            #endregion

            lock (DbLockObject)
            {
                // Creates the table on fresh installs, where the block above created nothing; a
                // no-op after migration.
                conn.CreateTable<projects_for_asset_survey_map>();
                conn.CreateTable<customer_group_asset_property>();
                conn.CreateTable<location_asset_property>();
                conn.CreateTable<t_location_asset_property>();
                conn.CreateTable<project_asset_property_value_survey>();
                conn.CreateTable<new_asset>();
                conn.CreateTable<support_email>();
            }

        }

        /// <summary>
        /// Replaces any stored user; the password is encrypted before storage and the caller's
        /// object is modified in place.
        /// </summary>
        public void UpdateUser(user u)
        {
            // The swap runs under the shared lock, so a reader never finds the table empty.
            lock (DbLockObject)
            {
                conn.DeleteAll<user>();
                u.password = AppSingleton.Instance.EncryptString(u.password);
                conn.InsertSafe(u);
            }
        }

        /// <summary>
        /// Returns null when no user is stored; otherwise decrypts the password on the returned
        /// object.
        /// </summary>
        public user GetUser()
        {
            user u = null;

            lock (DbLockObject)
            {
                u = conn.Table<user>().FirstOrDefault();
            }
            if (u == null)
                return u;

            u.password = AppSingleton.Instance.DecryptString(u.password);
            return u;
        }

    }
}
