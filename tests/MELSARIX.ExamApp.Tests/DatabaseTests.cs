/*
 * Checks that constructing a DbConfiguration on a folder leaves the SQLite database there with
 * both expected migrations applied. Each test gets an empty temporary folder, and Dispose deletes
 * it. One test starts from no database. The other first builds a database at the first migration
 * only, then expects DbConfiguration to upgrade it. Both read the schema back through raw SQL and
 * share one set of checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MELSARIX.ExamApp.Mobile.Context;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace MELSARIX.ExamApp.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own empty
        /// folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("replaydb").FullName;
        private string DatabasePath => Path.Combine(folder, DbConfiguration.DatabaseFileName);

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Opens a new connection on each call and returns the first column of every row as a
        /// string.
        /// </summary>
        private List<string> Query(string sql)
        {
            var values = new List<string>();
            using var connection = new SqliteConnection($"Data Source={DatabasePath}");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            while (reader.Read()) values.Add(reader.GetString(0));
            return values;
        }

        private void AssertFullyMigrated()
        {
            // ORDER BY makes the comparison independent of the order rows were written; the
            // timestamp prefixes sort the IDs chronologically.
            Assert.Equal(new[] { "20200807074547_InitialCreate", "20210317101137_UpdateModelProperties" },
                Query("SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId"));
            Assert.Contains("ExamModuleID", Query("SELECT name FROM pragma_table_info('Protocols')"));
            // Superset only requires these columns to be present, so extra columns do not fail the
            // check.
            Assert.Superset(new HashSet<string> { "FileSynchronized", "Resync" }, new HashSet<string>(Query("SELECT name FROM pragma_table_info('OralExamFiles')")));
            Assert.Superset(new HashSet<string> { "AccessUntil", "PlayedCount" }, new HashSet<string>(Query("SELECT name FROM pragma_table_info('Exams')")));
        }

        [Fact]
        public void NewConfiguration_CreatesTheDatabaseWithBothMigrations()
        {
            new DbConfiguration(folder);

            AssertFullyMigrated();
        }

        [Fact]
        public void NewConfiguration_UpgradesADatabaseThatHoldsOnlyInitialCreate()
        {
            var options = new DbContextOptionsBuilder<DatabaseContext>().UseSqlite($"Filename={DatabasePath}").Options;
            using (var context = new DatabaseContext(options))
            {
                // Migrating to a named target applies migrations only up to that one, leaving the
                // older schema.
                context.GetService<IMigrator>().Migrate("20200807074547_InitialCreate");
            }
            // Proves the later column is missing beforehand, so the final checks show
            // DbConfiguration did the upgrade.
            Assert.DoesNotContain("PlayedCount", Query("SELECT name FROM pragma_table_info('Exams')"));

            new DbConfiguration(folder);

            AssertFullyMigrated();
        }
    }
}
