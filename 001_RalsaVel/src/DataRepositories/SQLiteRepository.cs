using SQLite;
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
    }
}
