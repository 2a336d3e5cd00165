/*
 * Keeps application settings as string key and value rows in SQLite, with readers that turn a
 * stored string into a DateTime, int, long or double and a writer that updates a row or else
 * inserts it. Each typed reader returns null when the key is missing, blank or unparseable, so
 * callers can't tell those cases apart. All of them use the shared connection on
 * AppSingleton.Instance.SQLiteDB.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalsaVel.Models
{
    [Table("app_settings")]
    public class app_settings
    {

        /// <summary>
        /// key is the primary key, so a lookup matches at most one row and list[0] is that row.
        /// </summary>
        [PrimaryKeyAttribute]
        public string key { get; set; }
        public string value { get; set; }


        public static string GetValue(string key)
        {
            string valueToReturn = null;
            List<app_settings> list = AppSingleton.Instance.SQLiteDB.conn.Table<app_settings>().Where(c => c.key == key).ToList();
            if (list.Count > 0)
            {
                valueToReturn = list[0].value;
            }
            return valueToReturn;
        }

        public static DateTime? GetDateTimeValue(string key)
        {
            string value = null;
            List<app_settings> list = null;
            // The lock covers only the query. Parsing below runs after the lock is released.
            lock (DataRepositories.SQLiteRepository.DbLockObject)
            {
                list = AppSingleton.Instance.SQLiteDB.conn.Table<app_settings>().Where(c => c.key == key).ToList();
            }
            
            if (list.Count > 0)
            {
                value = list[0].value;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            else
            {
                DateTime dt;
                // TryParse uses the current culture, so a string stored under another culture's
                // format can fail here and yield null.
                if(DateTime.TryParse(value, out dt))
                {
                    return dt;
                }
                else
                {
                    return null;
                }

            }
        }


        public static int? GetIntValue(string key)
        {
            string value = null;
            List<app_settings> list = null;
            lock (DataRepositories.SQLiteRepository.DbLockObject)
            {
                list = AppSingleton.Instance.SQLiteDB.conn.Table<app_settings>().Where(c => c.key == key).ToList();
            }
            if (list.Count > 0)
            {
                value = list[0].value;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            else
            {
                int i;
                // For example, "42" gives 42 and "4.2" gives null. "3000000000" overflows int and
                // gives null, though GetLongValue would return it.
                if (int.TryParse(value, out i))
                {
                    return i;
                }
                else
                {
                    return null;
                }

            }
        }

        public static long? GetLongValue(string key)
        {
            string value = null;
            List<app_settings> list = null;
            lock (DataRepositories.SQLiteRepository.DbLockObject)
            {
                list = AppSingleton.Instance.SQLiteDB.conn.Table<app_settings>().Where(c => c.key == key).ToList();
            }
            if (list.Count > 0)
            {
                value = list[0].value;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            else
            {
                long l;
                if (long.TryParse(value, out l))
                {
                    return l;
                }
                else
                {
                    return null;
                }

            }
        }


        public static double? GetDoubleValue(string key)
        {
            string value = null;
            List<app_settings> list = null;
            lock (DataRepositories.SQLiteRepository.DbLockObject)
            {
                list = AppSingleton.Instance.SQLiteDB.conn.Table<app_settings>().Where(c => c.key == key).ToList();
            }
            if (list.Count > 0)
            {
                value = list[0].value;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            else
            {
                double d;
                // Parsing follows the current culture's decimal separator.
                if (double.TryParse(value, out d))
                {
                    return d;
                }
                else
                {
                    return null;
                }

            }
        }


        public static void SetValue(string key, object value)
        {
            // value.ToString() is called directly, so a null value throws. Numbers and DateTime
            // values are stored in the current culture's format, which the readers parse back with
            // that same culture.
            app_settings tempValue = new app_settings { key = key, value = value.ToString() };
            // An update that touches no row means the key is new, so the row is inserted instead.
            if (AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(tempValue) == 0)
            {
                AppSingleton.Instance.SQLiteDB.conn.InsertSafe(tempValue);
            }
        }


    }// end of class app_settings
}// end of namespace RalsaVel.Models
