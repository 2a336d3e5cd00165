/*
 * Extension methods that make SQLite write calls wait on the shared lock
 * SQLiteRepository.DbLockObject. Two calls made through these wrappers, from any threads,
 * therefore never run at once. Each method returns whatever count the wrapped library call
 * returns.
 */
using RalsaVel.DataRepositories;
using System;
using System.Collections.Generic;

namespace RalsaVel
{
    public static class ExtensionMethods
    {
        public static int ExecuteSafe(this SQLite.SQLiteConnection conn, string query, params Object[] args) 
        {
            // The lock is released when the block exits, whether the statement returns normally or
            // throws.
            lock (SQLiteRepository.DbLockObject)
            {
                return conn.Execute(query, args);
            }
        }

        public static int UpdateSafe(this SQLite.SQLiteConnection conn, Object o)
        {
            lock (SQLiteRepository.DbLockObject)
            {
                return conn.Update(o);
            }
        }

        public static int InsertSafe(this SQLite.SQLiteConnection conn, Object o)
        {
            lock (SQLiteRepository.DbLockObject)
            {
                return conn.Insert(o);
            }
        }

        public static int DeleteSafe(this SQLite.SQLiteConnection conn, Object o)
        {
            lock (SQLiteRepository.DbLockObject)
            {
                return conn.Delete(o);
            }
        }

        public static int InsertAllSafe<T>(this SQLite.SQLiteConnection conn, IEnumerable<T> objects, bool runInTransaction = true)
        {
            // The lock is held for the whole batch, so no other wrapped write can slip in between
            // rows; runInTransaction is passed straight through.
            lock (SQLiteRepository.DbLockObject)
            {
                return conn.InsertAll(objects, runInTransaction);
            }
        }
    }
}
