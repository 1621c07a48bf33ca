/*
 * Runs LocalStorage against a real SQLite file in the temporary config folder. Results are checked
 * both through LocalStorage and through raw SQL on the same file. Each test gets a new instance:
 * the constructor creates the database, and Dispose deletes the whole folder, so no rows carry
 * over between tests. Sql opens and closes its own connection on each call.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using CSPhone.Common;
using CSPhone.Model;
using CSPhoneLib.Model;
using Xunit;

namespace CSPhone.Tests
{
    public class LocalStorageTests : IDisposable
    {
        // LocalStorage keeps its file under ApplicationData: TestEnvironment points it at a temporary folder.
        private static readonly string folder = TestEnvironment.ConfigFolder;

        public LocalStorageTests()
        {
            // A failed InitDatabase fails every test here before its body runs.
            Assert.True(LocalStorage.InitDatabase());
        }

        public void Dispose()
        {
            // Deletes the folder recursively, so the next test's InitDatabase builds the schema
            // from nothing.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Holds the user table names sorted and comma-joined, the exact string Tables returns.
        /// </summary>
        private const string Schema = "favoriteContact,filteredGroup,filteredPhone,monitoredPhone,myContact,myPhone,recentCall,settings";

        /// <summary>Runs SQL on the database file; returns the first column of the last statement's first row.</summary>
        private static object Sql(string sql)
        {
            // Searches subfolders because the file's folder under ApplicationData is not fixed
            // here. Single fails if settings.db is missing or there is more than one.
            string file = Directory.GetFiles(folder, "settings.db", SearchOption.AllDirectories).Single();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + file))
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        private static object Tables()
        {
            // The inner ORDER BY sorts the names before group_concat joins them. Names starting
            // with "sqlite" are left out, which drops SQLite's own tables.
            return Sql("SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%' ORDER BY name);");
        }

        [Fact]
        public void InitDatabaseCreatesTheSchema()
        {
            Assert.Equal(Schema, Tables());
            // After InitDatabase, the file it created must open again.
            Assert.True(LocalStorage.OpenExistingDatabase());
        }

        [Fact]
        public void OlderDatabaseIsUpgradedAndANewerOneKeptWithItsContacts()
        {
            ContactWrapper ann = new ContactWrapper("Ann", "My Contacts", "ann-1");
            new PhoneWrapper(ann, PhoneType.Mobile, "5551234567");
            Assert.True(LocalStorage.AddMyContactNoDuplicate(ann));
            // Back to the version 3 layout: favoritePhone still there, no filteredGroup or monitoredPhone.
            Sql("DROP TABLE filteredGroup; DROP TABLE monitoredPhone; CREATE TABLE favoritePhone (id INTEGER PRIMARY KEY);" +
                "UPDATE settings SET setting_value='3' WHERE setting_name='DatabaseVersion';");
            // Confirms the downgrade was written before InitDatabase runs on it.
            Assert.Equal("3", Sql("SELECT setting_value FROM settings WHERE setting_name='DatabaseVersion';"));

            // InitDatabase is expected to bring a version 3 file up to version 6. The schema is
            // restored and Ann's row is kept.
            Assert.True(LocalStorage.InitDatabase());
            Assert.Equal(Schema, Tables());
            Assert.Equal("6", Sql("SELECT setting_value FROM settings WHERE setting_name='DatabaseVersion';"));
            Assert.Equal("Ann", LocalStorage.GetMyContacts().Single().Name);

            // A version this build does not know fails the start and is not created anew over.
            Sql("UPDATE settings SET setting_value='7' WHERE setting_name='DatabaseVersion';");
            // With version 7, InitDatabase is expected to fail and leave the file as it is, so Ann
            // is still there.
            Assert.False(LocalStorage.InitDatabase());
            Assert.Equal("Ann", LocalStorage.GetMyContacts().Single().Name);
        }

        [Fact]
        public void MonitoredAndHiddenPhonesSurviveARestart()
        {
            // As MainWindow's options and monitoring pad, then the next start's cache.
            using (UiThread ui = new UiThread())
            {
                using (AContactCache cache = new AContactCache(ui))
                {
                    // p102 is monitored here and dropped by the later call, so only the last list
                    // of monitored phones should remain.
                    cache.SetMonitoredPhones(new List<string> { "p102", "p103" });
                    cache.SetFilteredPhones(new List<string> { "p101" });
                    cache.SetMonitoredPhones(new List<string> { "p103" });
                }
                using (AContactCache next = new AContactCache(ui))
                {
                    // A new cache is expected to read both lists from storage, not from the
                    // disposed one.
                    Assert.Equal(new[] { "p103" }, next.MonitoredPhones);
                    Assert.Equal(new[] { "p101" }, next.FilteredPhones);
                }
            }
        }

        [Fact]
        public void MyContactIsAddedListedRefusedAsDuplicateAndRemoved()
        {
            ContactWrapper ann = new ContactWrapper("Ann", "My Contacts", "ann-1");
            new PhoneWrapper(ann, PhoneType.Mobile, "+1 (555) 123-4567");
            // The stored number below shows "+1 (555) 123-4567" kept as "5551234567", without the
            // leading 1 and the punctuation.
            Assert.True(LocalStorage.AddMyContactNoDuplicate(ann));

            ContactWrapper stored = LocalStorage.GetMyContacts().Single();
            Assert.Equal("ann-1", stored.Id);
            Assert.True(stored.IsMyContact);
            Assert.Equal("5551234567", stored.Phones[PhoneType.Mobile].Number);

            // Same name and number under another identity is a duplicate.
            ContactWrapper again = new ContactWrapper("Ann", "My Contacts", "ann-2");
            new PhoneWrapper(again, PhoneType.Home, "555.123.4567");
            // The duplicate check is expected to ignore the id, the phone type and the
            // punctuation.
            Assert.False(LocalStorage.AddMyContactNoDuplicate(again));

            LocalStorage.RemoveMyContact(stored);
            Assert.Empty(LocalStorage.GetMyContacts());
        }

        [Fact]
        public void RecentCallsComeNewestFirstAndAreTrimmed()
        {
            LocalStorage.ClearRecentCalls();
            // MaxRecentListSize is set to 2. The finally block resets it to 100 even when an
            // assertion fails.
            SettingsContainer.SetSettingInt(SettingType.MaxRecentListSize, 2);
            try
            {
                DateTime now = DateTime.Now;
                LocalStorage.AddRecentCall("Old", "5550000001", now.AddHours(-3), true);
                LocalStorage.AddRecentCall("Newest", "5550000002", now.AddHours(-1), false);
                LocalStorage.AddRecentCall("Middle", "5550000003", now.AddHours(-2), true);
                // Older than MaxRecentDays (31).
                LocalStorage.AddRecentCall("Stale", "5550000004", now.AddDays(-40), true);

                // The calls were added out of order and come back newest first. "Old" is cut by
                // the size limit of 2, and "Stale" by its age.
                Assert.Equal(new[] { "Newest", "Middle" }, LocalStorage.GetRecentCalls().Select(c => c.Name));
                Assert.False(LocalStorage.GetRecentCalls()[0].IsIncoming);
            }
            finally
            {
                SettingsContainer.SetSettingInt(SettingType.MaxRecentListSize, 100);
            }
        }

        [Fact]
        public void FavoritesAreAddedAndCleared()
        {
            ContactWrapper bob = new ContactWrapper("Bob", "Company", "bob") { FavoriteOrder = 2 };
            ContactWrapper eve = new ContactWrapper("Eve", "Company", "eve") { FavoriteOrder = 1 };
            LocalStorage.AddFavorite(bob);
            LocalStorage.AddFavorite(eve);
            // Adding again replaces the row instead of adding a second one.
            LocalStorage.AddFavorite(bob);

            // The favorites are ordered by FavoriteOrder: eve has 1 and bob has 2. The keys are
            // the contact ids.
            Assert.Equal(new[] { "eve", "bob" }, LocalStorage.GetFavorites().Keys);

            LocalStorage.ClearFavorites();
            Assert.Empty(LocalStorage.GetFavorites());
        }
    }
}
