/*
 * Creates SQLite files directly and opens them with SQLiteRepository to check what its constructor
 * does to the schema. A file holding the old keyless projects_for_asset_survey_map table gets its
 * rows moved into a keyed table. A "done" marker in app_settings keeps that move from running
 * again. A fresh file gets the tables and the marker.
 */
using System;
using System.IO;
using System.Linq;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using SQLite;
using Xunit;

namespace RalsaVel.Tests
{
    public class SQLiteRepositoryTests
    {
        static string NewDatabasePath()
        {
            // A unique file name per call, so tests never share a database.
            return Path.Combine(Path.GetTempPath(), "ralsavel-test-" + Guid.NewGuid().ToString("N") + ".db3");
        }

        [Fact]
        public void OldAssetSurveyMapIsMovedOnceIntoKeyedTable()
        {
            var path = NewDatabasePath();
            using (var old = new SQLiteConnection(path))
            {
                old.Execute("CREATE TABLE projects_for_asset_survey_map (project_id integer, default_survey_id integer)");
                old.Execute("INSERT INTO projects_for_asset_survey_map VALUES (?, ?)", 7, 70);
                old.Execute("INSERT INTO projects_for_asset_survey_map VALUES (?, ?)", 8, 80);
                // The old table had no key, so a project could be listed twice.
                old.Execute("INSERT INTO projects_for_asset_survey_map VALUES (?, ?)", 7, 71);
            }

            var repo = new SQLiteRepository(path);

            var rows = repo.conn.Table<projects_for_asset_survey_map>().OrderBy(c => c.project_id).ToList();
            // The duplicate project 7 is reduced to one row.
            Assert.Equal(new[] { 7, 8 }, rows.Select(r => r.project_id));
            // For project 7 the later row (71) is the one kept.
            Assert.Equal(71, rows[0].default_survey_id);
            Assert.Equal(80, rows[1].default_survey_id);
            // A second row for project 7 is rejected, so project_id is now a unique key.
            Assert.Throws<SQLiteException>(() => repo.conn.Insert(new projects_for_asset_survey_map { project_id = 7 }));
            Assert.Equal("done", repo.conn.Find<app_settings>("projects_for_asset_survey_map").value);

            // The marker stops a second move, which would fail on the rows now in the table.
            repo.conn.Execute("INSERT INTO projects_for_asset_survey_map VALUES (?, ?)", 9, 90);
            var again = new SQLiteRepository(path);
            // All three rows are still there, so the second repository left the table alone.
            Assert.Equal(3, again.conn.Table<projects_for_asset_survey_map>().Count());
        }

        [Fact]
        public void FreshDatabaseGetsTablesAndMarker()
        {
            var repo = new SQLiteRepository(NewDatabasePath());

            // The marker is written even with no old table to move.
            Assert.Equal("done", repo.conn.Find<app_settings>("projects_for_asset_survey_map").value);
            Assert.Equal(0, repo.conn.Table<survey_po>().Count());
            Assert.Equal(0, repo.conn.Table<projects_for_asset_survey_map>().Count());
        }
    }
}
