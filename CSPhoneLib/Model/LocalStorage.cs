/*
 * Stores the phone client's local data in one SQLite file under the user's application-data
 * folder: a version row, favorites, saved contacts with their phones, recent calls, and lists of
 * filtered numbers, monitored numbers and filtered groups. InitDatabase is the entry point: it
 * opens the file and upgrades it if needed, or builds a fresh schema, and the other methods assume
 * the tables it leaves behind. Apart from that setup, each public method takes one static lock and
 * opens its own short-lived connection. The private Load and InTransaction helpers do neither;
 * they rely on the caller for the lock and, for the latter, for the open connection and
 * transaction. Errors are logged and swallowed: loaders give null, the Get methods turn that into
 * an empty collection, and only AddMyContactNoDuplicate reports a failed write, by returning
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CSPhone.Common;
using CSPhone.Model;
using CSPhoneSettings;
using NLog;
using System.Data.SQLite;

namespace CSPhoneLib.Model
{
    /// <summary>
    /// Holds no instance state; all members are static, so the file path, connection string and
    /// lock are shared by every caller in the process.
    /// </summary>
    public class LocalStorage
    {
        /// <summary>
        /// Shared NLog logger; failures in this class are reported through it at Warn, Error or
        /// Fatal level instead of being thrown to callers.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Full path of the database file: the application-data folder, then the CompanyName and
        /// AppFullName labels from SettingsMain as two nested folders, then settings.db. It is
        /// fixed once, when the type first initializes, so a label changed later in the run does
        /// not move the file.
        /// </summary>
        private static String dbFileName = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), SettingsMain.Label[ "CompanyName" ], SettingsMain.Label[ "AppFullName" ], "settings.db" );
        /// <summary>
        /// Built from dbFileName, so this initializer must stay below it. Static fields initialize
        /// in textual order, and moving this line up would build the string while dbFileName is
        /// still null.
        /// </summary>
        private static String ConnectionString = new SQLiteConnectionStringBuilder { DataSource = dbFileName, Version = 3 }.ConnectionString;
        /// <summary>
        /// Lock object that serializes database access from this process. It does nothing for
        /// another process opening the same file; that case is left to SQLite's own file locking.
        /// </summary>
        private static object mutex = new object();
        /// <summary>
        /// Message text for an InitDatabase failure, assembled once from the AppFullName and Email
        /// labels when the type initializes.
        /// </summary>
        public static string FailureMessage = "Unable to initialize internal " + SettingsMain.Label[ "AppFullName" ] + " database.\nPlease report this problem to: " + SettingsMain.Label[ "Email" ];

        // ////////////////////////////////////////////////////////////////////////////////
        //
        // Initialize database
        //
        // ////////////////////////////////////////////////////////////////////////////////

        public static bool InitDatabase()
        {
            // The existing file is tried first. A new database is created only where there is
            // none: no file, or an empty one (opening a missing file leaves it empty). A file with
            // no readable version row, a failed upgrade, or a version newer than this build
            // supports is kept, and false is returned as when the creation fails.
            return OpenExistingDatabase() || ( ( !File.Exists( LocalStorage.dbFileName ) || new FileInfo( LocalStorage.dbFileName ).Length == 0 ) && CreateNewDatabase() );
        }

        /// <summary>
        /// Returns true only when the stored version equals the build's default DatabaseVersion, or
        /// is lower and UpgradeDB ran without throwing. Every other outcome returns false after
        /// logging: a missing file, a missing settings table, no version row, unparsable text or a
        /// newer version.
        /// </summary>
        public static bool OpenExistingDatabase()
        {
            // Sentinel meaning no version could be read. It is replaced only if the query below
            // yields a row, so a stored value that is itself the text "none" is treated like no
            // version at all.
            String existingVersion = "none";
            // The lock covers only the version read; UpgradeDB runs after it has been released.
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        // On an absent or empty file the open still succeeds. The query below then
                        // fails because the settings table does not exist.
                        conn.Open();
                        using( SQLiteCommand cmd = new SQLiteCommand( "SELECT setting_value FROM settings WHERE setting_name= @pName;", conn ) )
                        {
                            cmd.Parameters.Add( new SQLiteParameter( "@pName", SettingType.DatabaseVersion.ToString() ) );
                            // ExecuteScalar returns null when no row matches, so ToString throws.
                            // That exception, like a missing table or a locked file, lands in the
                            // catch below and leaves existingVersion as "none".
                            existingVersion = cmd.ExecuteScalar().ToString();
                        }

                        conn.Dispose();
                    }
                }
                catch( Exception ex )
                {
                    // Logged only as a warning, because InitDatabase may go on to create a new
                    // database when the file is absent or empty.
                    LocalStorage.logger.WarnException( "Unable to get existing database version: " + LocalStorage.dbFileName, ex );
                }
            }
            bool retVal = false;
            if( !existingVersion.Equals( "none" ) )
            {
                LocalStorage.logger.Info( "Found existing database of version \"{0}\": {1}", existingVersion, LocalStorage.dbFileName );
                // A plain string comparison, so the exact text matters. Stored "06" against
                // default "6" is not equal; both then parse to 6 below, 6 < 6 is false, and the
                // method reports "newer than supported" and returns false.
                if( existingVersion.Equals( SettingsContainer.GetDefaultSetting( SettingType.DatabaseVersion ) ) )
                {
                    retVal = true;
                }
                else
                {
                    try
                    {
                        // Int32.Parse throws on text that is not a whole number or is out of Int32
                        // range. The catch below turns that into a false return as well.
                        Int32 oldVersion = Int32.Parse( existingVersion );
                        Int32 newVersion = Int32.Parse( SettingsContainer.GetDefaultSetting( SettingType.DatabaseVersion ) );
                        if( oldVersion < newVersion )
                        {
                            // Applies each step between the two numbers in one transaction. For
                            // example, stored 4 with default 6 runs the version 5 and version 6
                            // steps. An exception from it skips the next line and leaves retVal
                            // false.
                            UpgradeDB( oldVersion, newVersion );
                            retVal = true;
                        }
                        else
                        {
                            // Thrown only to reach the shared catch below, which logs it and
                            // leaves retVal false; the file is not touched.
                            throw new Exception( String.Format( "Existing database version \"{0}\" is newer than supported \"{1}\"", existingVersion, SettingsContainer.GetDefaultSetting( SettingType.DatabaseVersion ) ) );
                        }
                    }
                    catch( Exception ex )
                    {
                        // Both upgrade failures and "newer than supported" end here with retVal
                        // still false. InitDatabase then keeps the file and fails.
                        logger.WarnException( String.Format( "Failed to upgrade existing database from version \"{0}\" to \"{1}\"", existingVersion, SettingsContainer.GetDefaultSetting( SettingType.DatabaseVersion ) ), ex );
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds the full current schema in a fresh file and stores the default DatabaseVersion.
        /// It does not go through UpgradeDB, so each table added by an upgrade step must also be
        /// created here, and a table dropped there must be left out, or new and upgraded databases
        /// will differ. CreateFile replaces whatever file is at the path, which is why InitDatabase
        /// calls this only when the file is missing or empty.
        /// </summary>
        public static bool CreateNewDatabase()
        {
            LocalStorage.logger.Info( "Creating new database of version \"{0}\": {1}", SettingsContainer.GetDefaultSetting( SettingType.DatabaseVersion ), LocalStorage.dbFileName );
            try
            {
                // trying to create directory
                Directory.CreateDirectory( Path.GetDirectoryName( LocalStorage.dbFileName ) );

                // trying to create the database file
                SQLiteConnection.CreateFile( LocalStorage.dbFileName );

                // All tables and the version row are written on this one connection, inside the
                // transaction below.
                using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                {
                    conn.Open();
                    String stmt;
                    // One transaction covers the whole schema. If any statement throws, the
                    // transaction is disposed without Commit and rolled back, so no half-built
                    // schema is kept, though the file created above stays at the path.
                    using( SQLiteTransaction transaction = conn.BeginTransaction() )
                    {
                        // TABLE 'settings' ============================================================
                        stmt = "CREATE TABLE settings ( " +
                               "setting_name TEXT NOT NULL, " +
                               "setting_value TEXT );";
                        // The settings table has no key or unique constraint. The version lookup
                        // relies on the single row inserted next.
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                        // Stores the version under the same name that OpenExistingDatabase
                        // queries, the enum member's ToString, with the build's default version as
                        // the value.
                        stmt = "INSERT INTO settings ( setting_name" +
                               " ,setting_value) " +
                               "VALUES (@pName, @pValue);";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.Parameters.Add( new SQLiteParameter( "@pName", SettingType.DatabaseVersion.ToString() ) );
                            cmd.Parameters.Add( new SQLiteParameter( "@pValue", SettingsContainer.GetDefaultSetting( SettingType.DatabaseVersion ) ) );
                            cmd.ExecuteNonQuery();
                        }

                        // TABLE 'favoriteContact' ============================================================
                        stmt = "CREATE TABLE favoriteContact ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "identity TEXT NOT NULL, " + "name TEXT NOT NULL, " + "favorder INTEGER NOT NULL"
                               + ");";
                        // favoriteContact holds one row per favorite. AddFavoriteInTransaction
                        // deletes any row with the same identity before inserting, which keeps
                        // identity unique in practice, and favorder is the value LoadFavorites
                        // sorts by.
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // TABLE 'myContact' ============================================================
                        stmt = "CREATE TABLE myContact ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "identity TEXT NOT NULL, " + "name TEXT NOT NULL " + ");";
                        // myContact holds a saved contact's name and identity. Its id is the key
                        // that myPhone rows point to.
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // TABLE 'myPhone' ============================================================
                        stmt =
                            "CREATE TABLE myPhone ( " +
                            "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                            "myContactID INTEGER NOT NULL, " +
                            "phoneType INTEGER NOT NULL, " +
                            "number TEXT NOT NULL, " +
                            "extension TEXT, " +
                            "FOREIGN KEY (myContactID) REFERENCES myContact(id) ON DELETE CASCADE);";
                        // Each myPhone row belongs to a myContact row through myContactID.
                        // RemoveMyContactInTransaction deletes phone rows itself, before the
                        // contact row.
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // TABLE 'recentcall' ============================================================
                        stmt = "CREATE TABLE recentCall ( " +
                               "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "name TEXT NOT NULL, " +
                               "number TEXT NOT NULL, " +
                               "incoming INTEGER NOT NULL, " +
                               "datetime INTEGER NOT NULL);";
                        // datetime holds DateTime.ToBinary values as 64-bit integers, and incoming
                        // holds 1 or 0. The duplicate check, the rename, the trimming and the sort
                        // all compare these integers, not parsed dates.
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // TABLE 'filteredPhone' ============================================================
                        stmt = "CREATE TABLE filteredPhone ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "number TEXT NOT NULL " + ");";
                        // filteredPhone and the two tables after it are plain lists of text
                        // values. Their Set methods replace the whole content each time.
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // TABLE 'filteredGroup' ============================================================
                        stmt = "CREATE TABLE filteredGroup ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " + "uniqueId TEXT NOT NULL " + ");";
                        // Holds the group uniqueId strings written by SetFilteredGroups.
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // TABLE 'monitoredPhone' ============================================================
                        stmt = "CREATE TABLE monitoredPhone ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "number TEXT NOT NULL " + ");";
                        // Holds the numbers written by SetMonitoredEnterprisePhones.
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // Commit comes after the last CREATE. Returning from inside the using
                        // blocks still disposes the transaction and the connection.
                        transaction.Commit();
                        return true;
                    }
                }
            }
            catch( Exception ex )
            {
                // Logged as fatal; the false return below is what InitDatabase passes on.
                logger.FatalException( "Failed to create database: " + dbFileName, ex );
            }
            return false;
        }

        /// <summary>
        /// Brings a database from oldVersion through each step that lies between the two numbers,
        /// all inside one transaction. Nothing is caught here. An exception leaves Commit
        /// unreached, disposing the transaction rolls back every step, including the version
        /// updates, and the exception goes to OpenExistingDatabase. For example, going from 1 to 6
        /// runs all five steps, and the row ends at "6". A new schema version needs a new guarded
        /// step here as well as its table in CreateNewDatabase.
        /// </summary>
        private static void UpgradeDB( int oldVersion, int newVersion )
        {
            LocalStorage.logger.Debug( "Upgrade existing database from version \"{0}\" to \"{1}\"", oldVersion, newVersion );
            String stmt;
            using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
            {
                conn.Open();
                using( SQLiteTransaction transaction = conn.BeginTransaction() )
                {
                    // to version 2
                    // TABLE 'myContact' ============================================================
                    // ADD 'myContact'
                    // ADD 'myPhone'
                    if( oldVersion < 2 && newVersion >= 2 )
                    {
                        // The version 2 step adds myContact and myPhone with the same definitions
                        // that CreateNewDatabase uses.
                        stmt = "CREATE TABLE myContact ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "identity TEXT NOT NULL, " + "name TEXT NOT NULL " + ");";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        stmt =
                            "CREATE TABLE myPhone ( " +
                            "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                            "myContactID INTEGER NOT NULL, " +
                            "phoneType INTEGER NOT NULL, " +
                            "number TEXT NOT NULL, " +
                            "extension TEXT, " +
                            "FOREIGN KEY (myContactID) REFERENCES myContact(id) ON DELETE CASCADE);";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                        // Each step writes its own number into the version row. Within the one
                        // transaction only the last write survives the commit, and a rollback
                        // restores the old value.
                        stmt = "update settings SET setting_value='2' where setting_name='DatabaseVersion'";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // to version 3
                    // TABLE 'filteredPhone' ============================================================
                    // ADD 'filteredPhone'
                    if( oldVersion < 3 && newVersion >= 3 )
                    {
                        // The version 3 step adds filteredPhone.
                        stmt = "CREATE TABLE filteredPhone ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "number TEXT NOT NULL " + ");";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        stmt = "update settings SET setting_value='3' where setting_name='DatabaseVersion'";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }


                    // to version 4
                    // TABLE 'favoritePhone' ============================================================
                    // DROP 'favoritePhone'
                    if( oldVersion < 4 && newVersion >= 4 )
                    {
                        // DROP TABLE without IF EXISTS raises an error when favoritePhone is
                        // absent. That error rolls back the whole upgrade, earlier steps included.
                        stmt = "DROP TABLE favoritePhone";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        stmt = "update settings SET setting_value='4' where setting_name='DatabaseVersion'";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // to version 5
                    // TABLE 'filteredGroup' ============================================================
                    // ADD 'filteredGroup'
                    if( oldVersion < 5 && newVersion >= 5 )
                    {
                        // The version 5 step adds filteredGroup.
                        stmt = "CREATE TABLE filteredGroup ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "uniqueId TEXT NOT NULL " + ");";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        stmt = "update settings SET setting_value='5' where setting_name='DatabaseVersion'";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // to version 6
                    // TABLE 'monitoredPhone' ============================================================
                    // ADD 'monitoredPhone'
                    if( oldVersion < 6 && newVersion >= 6 )
                    {
                        // The version 6 step adds monitoredPhone; it is the last step here.
                        stmt = "CREATE TABLE monitoredPhone ( " + "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                               "number TEXT NOT NULL " + ");";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }

                        stmt = "update settings SET setting_value='6' where setting_name='DatabaseVersion'";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn, transaction ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Reached only when every applicable step ran, and this single commit makes
                    // all of them visible together.
                    transaction.Commit();
                }
            }
        }


        // ////////////////////////////////////////////////////////////////////////////////
        //
        // CLEAN UP
        //
        // ////////////////////////////////////////////////////////////////////////////////

        public static void CleanUp()
        {
            // Trims the recent-call list and then compacts the file, under the lock so no other
            // method in this process writes meanwhile. Errors are logged and swallowed.
            lock( LocalStorage.mutex )
            {
                LocalStorage.logger.Trace( "Cleaning up database..." );
                try
                {
                    // t00 keeps the start of the whole run for the total logged at the end, while
                    // t0 is reset before each timed stage.
                    DateTime t0 = DateTime.Now;
                    DateTime t00 = t0;
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        t0 = DateTime.Now;
                        conn.Open();
                        LocalStorage.logger.Trace( "Database opened in {0} ms", DateTime.Now.Subtract( t0 ).TotalMilliseconds );

                        t0 = DateTime.Now;
                        // The same trimming that AddRecentCall runs after each insert, done here
                        // on the connection that is already open.
                        LocalStorage.LimitRecentCalls( conn );
                        LocalStorage.logger.Trace( "RecentCalls cleaned up in {0} ms", DateTime.Now.Subtract( t0 ).TotalMilliseconds );

                        t0 = DateTime.Now;
                        // VACUUM rebuilds the file to reclaim the space left by deleted rows.
                        // SQLite refuses it inside an open transaction, so it runs on this
                        // connection with no transaction started.
                        using( SQLiteCommand cmd = new SQLiteCommand( "VACUUM;", conn ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                        LocalStorage.logger.Trace( "Database vacuumed in {0} ms", DateTime.Now.Subtract( t0 ).TotalMilliseconds );
                    }
                    LocalStorage.logger.Debug( "Database cleaned up in {0} ms", DateTime.Now.Subtract( t00 ).TotalMilliseconds );
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot clean up database", ex );
                }
            }
        }

        // ////////////////////////////////////////////////////////////////////////////////
        //
        // FAVORITES
        //
        // ////////////////////////////////////////////////////////////////////////////////

        public static Dictionary<String, long> GetFavorites()
        {
            // Loads under the lock because LoadFavorites takes none itself. A failed load gives
            // null, which is returned as an empty dictionary, so callers cannot tell an error from
            // an empty table. The keys are identities and the values are their favorder numbers.
            lock( LocalStorage.mutex )
            {
                Dictionary<String, long> res = LoadFavorites();
                return res == null ? new Dictionary<String, long>() : res;
            }
        }

        /// <summary>
        /// Returns a new list on each call, built from the database. A failed load shows up as an
        /// empty list.
        /// </summary>
        public static List<ContactWrapper> GetMyContacts()
        {
            lock( LocalStorage.mutex )
            {
                List<ContactWrapper> res = LoadMyContacts();
                return res == null ? new List<ContactWrapper>() : res;
            }
        }


        // ////////////////////////////////////////////////////////////////////////////////
        //
        // RECENT CALLS
        //
        // ////////////////////////////////////////////////////////////////////////////////

        public static List<RecentCall> GetRecentCalls()
        {
            // Recent calls come back newest first, in the order LoadRecentCalls reads them; an
            // error gives an empty list.
            lock( LocalStorage.mutex )
            {
                List<RecentCall> res = LoadRecentCalls();
                return res == null ? new List<RecentCall>() : res;
            }
        }

        // ////////////////////////////////////////////////////////////////////////////////
        //
        // FILTERED PHONE
        //
        // ////////////////////////////////////////////////////////////////////////////////
        public static List<string> GetFilteredPhones()
        {
            // Null from the loader, which means an error, becomes an empty list here.
            lock( LocalStorage.mutex )
            {
                List<string> res = LoadFilteredEnterprisePhones();
                return res == null ? new List<string>() : res;
            }
        }
        /// <summary>
        /// Monitored numbers come back in whatever order SQLite returns them, because the query has
        /// no ORDER BY.
        /// </summary>
        public static List<string> GetMonitoredPhones()
        {
            lock( LocalStorage.mutex )
            {
                List<string> res = LoadMonitoredEnterprisePhones();
                return res == null ? new List<string>() : res;
            }
        }
        /// <summary>
        /// Group uniqueId values, also unordered; an error gives an empty list.
        /// </summary>
        public static List<string> GetFilteredGroups()
        {
            lock( LocalStorage.mutex )
            {
                List<string> res = LoadFilteredGroups();
                return res == null ? new List<string>() : res;
            }
        }

        /// <summary>
        /// Saves a favorite, or saves it again. The delete-then-insert in AddFavoriteInTransaction
        /// runs in one transaction, so a failure leaves the previous row in place.
        /// </summary>
        public static void AddFavorite(ContactWrapper contact)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        using( SQLiteTransaction transaction = conn.BeginTransaction() )
                        {
                            AddFavoriteInTransaction( contact, conn, transaction );
                            transaction.Commit();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot add Favorite to database", ex );
                }
            }
        }

        /// <summary>
        /// A contact counts as a duplicate when a stored contact has the same name and a phone
        /// equal to this contact's first phone. The normalized number is used if present, otherwise
        /// the raw number, which matches how numbers are stored. In that case nothing is written
        /// and false is returned, as when the contact cannot be written.
        /// </summary>
        public static Boolean AddMyContactNoDuplicate(ContactWrapper contact)
        {
            Boolean added = true;
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        // The lookup and the insert share one transaction under the lock, so no
                        // other call in this process can add the same contact between them.
                        using( SQLiteTransaction transaction = conn.BeginTransaction() )
                        {
                            // Matches on name and number only. The identity it selects is not
                            // read; the only question is whether any row comes back.
                            String stat = "SELECT identity FROM myContact JOIN myPhone ON (myContact.id = myPhone.myContactId ) WHERE name=@pName and number=@pNumber";
                            Boolean found;
                            using( SQLiteCommand cmd = new SQLiteCommand( stat, conn, transaction ) )
                            {
                                cmd.Parameters.Add( new SQLiteParameter( "@pName", contact.Name ) );
                                // contact.FirstPhone must not be null here. If it is, the
                                // exception is caught below and the method returns false without
                                // writing.
                                if( String.IsNullOrWhiteSpace( contact.FirstPhone.NormalizedNumber ) )
                                {
                                    cmd.Parameters.Add( new SQLiteParameter( "@pNumber", contact.FirstPhone.Number ) );
                                }
                                else
                                {
                                    cmd.Parameters.Add( new SQLiteParameter( "@pNumber", contact.FirstPhone.NormalizedNumber ) );
                                }
                                // ExecuteScalar gives null when no row matches, which is the
                                // not-found case.
                                found = cmd.ExecuteScalar() != null;
                            }
                            if( !found )
                            {
                                AddMyContactInTransaction( contact, conn, transaction );
                            }
                            else
                            {
                                added = false;
                            }
                            // Committed on both branches. On the duplicate branch nothing was
                            // written, so the commit just ends the transaction.
                            transaction.Commit();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot add MyContact to database", ex );
                    added = false;
                }
            }
            return added;
        }

        /// <summary>
        /// Saves a contact without the duplicate check. Any contact with the same identity is
        /// replaced, as AddMyContactInTransaction does.
        /// </summary>
        public static void AddMyContact(ContactWrapper contact)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        using( SQLiteTransaction transaction = conn.BeginTransaction() )
                        {
                            AddMyContactInTransaction( contact, conn, transaction );
                            transaction.Commit();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot add MyContact to database", ex );
                }
            }
        }

        /// <summary>
        /// Keeps identity unique among favorites: any old row for contact.Id is deleted, then one
        /// row with the current name, Id and FavoriteOrder is inserted. It must run inside the
        /// caller's transaction so that the delete and the insert commit together.
        /// </summary>
        private static void AddFavoriteInTransaction(ContactWrapper contact, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            String stat = "DELETE FROM favoriteContact WHERE identity=@pIdentity;";
            using( SQLiteCommand cmd = new SQLiteCommand( stat, connection, transaction ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pIdentity", contact.Id ) );
                cmd.ExecuteNonQuery();
            }

            stat = "INSERT INTO favoriteContact " +
                   "(name" +
                   ",identity" +
                   ",favorder" +
                   ") " + "VALUES (@pName, @pIdentity,@pFavorder);";
            using( SQLiteCommand cmd = new SQLiteCommand( stat, connection, transaction ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pName", contact.Name ) );
                cmd.Parameters.Add( new SQLiteParameter( "@pIdentity", contact.Id ) );
                cmd.Parameters.Add( new SQLiteParameter( "@pFavorder", contact.FavoriteOrder ) );
                cmd.ExecuteNonQuery();
            }

            stat = "SELECT last_insert_rowid()";
            using( SQLiteCommand cmd = new SQLiteCommand( stat, connection, transaction ) )
            {
                Int64 rowId = (Int64)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Replaces a saved contact by identity. It deletes the myContact row for contact.Id,
        /// inserts a new one, then adds one myPhone row per phone in contact.Phones, linked by the
        /// new row id. A contact with no phones gets only a myContact row, which LoadMyContacts
        /// still returns through its LEFT JOIN.
        /// </summary>
        private static void AddMyContactInTransaction(ContactWrapper contact, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            String stat = "DELETE FROM myContact WHERE identity=@pIdentity;";
            using( SQLiteCommand cmd = new SQLiteCommand( stat, connection, transaction ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pIdentity", contact.Id ) );
                cmd.ExecuteNonQuery();
            }

            stat = "INSERT INTO myContact (name" + ",identity" + ") " + "VALUES (@pName, @pIdentity);";
            using( SQLiteCommand cmd = new SQLiteCommand( stat, connection, transaction ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pName", contact.Name ) );
                cmd.Parameters.Add( new SQLiteParameter( "@pIdentity", contact.Id ) );
                cmd.ExecuteNonQuery();
            }
            Int64 rowId = 0;
            stat = "SELECT last_insert_rowid()";
            using( SQLiteCommand cmd = new SQLiteCommand( stat, connection, transaction ) )
            {
                // The new myContact id. It must be read on this same connection before any other
                // insert, because last_insert_rowid reports the latest insert on the connection.
                rowId = (Int64)cmd.ExecuteScalar();
            }

            // Phones are written in the enumeration order of the Phones dictionary's values.
            foreach( PhoneWrapper phone in contact.Phones.Values )
            {
                String stat2 = "INSERT INTO myPhone (myContactID" + ",phoneType" + ",number" + ",extension" + ") " +
                               "values(@pmyContactID,@pPhoneType,@pNumber,@pExtension);";
                using( SQLiteCommand cmd = new SQLiteCommand( stat2, connection, transaction ) )
                {
                    cmd.Parameters.Add( new SQLiteParameter( "@pmyContactID", rowId ) );
                    // Stores the enum as its integer value. LoadMyContacts casts it back through
                    // long, because SQLite returns integers as Int64.
                    cmd.Parameters.Add( new SQLiteParameter( "@pPhoneType", (int)phone.Type ) );
                    // Stores the normalized form when there is one, otherwise the raw number.
                    // AddMyContactNoDuplicate makes the same choice, so its lookup compares
                    // against numbers written here.
                    if( String.IsNullOrWhiteSpace( phone.NormalizedNumber ) )
                    {
                        cmd.Parameters.Add( new SQLiteParameter( "@pNumber", phone.Number ) );
                    }
                    else
                    {
                        cmd.Parameters.Add( new SQLiteParameter( "@pNumber", phone.NormalizedNumber ) );
                    }
                    // Ext may be null, in which case it is stored as NULL; LoadMyContacts checks
                    // for DBNull before setting Ext.
                    cmd.Parameters.Add( new SQLiteParameter( "@pExtension", phone.Ext ) );
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes the favorite row for contact.Id. If none exists, the delete affects nothing and
        /// no error is logged.
        /// </summary>
        public static void RemoveFavorite(ContactWrapper contact)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        using( SQLiteTransaction transaction = conn.BeginTransaction() )
                        {
                            RemoveFavoriteInTransaction( contact, conn, transaction );
                            transaction.Commit();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot remove Favorite from database", ex );
                }
            }
        }

        /// <summary>
        /// Removes a saved contact and its phones in one transaction. For contacts marked
        /// IsMyContact it also removes their favorite row.
        /// </summary>
        public static void RemoveMyContact(ContactWrapper contact)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        using( SQLiteTransaction transaction = conn.BeginTransaction() )
                        {
                            RemoveMyContactInTransaction( contact, conn, transaction );
                            transaction.Commit();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot remove MyContact from database", ex );
                }
            }
        }

        /// <summary>
        /// Used by RemoveFavorite and ReplaceFavorite inside their transactions. It removes every
        /// favorite row with this identity.
        /// </summary>
        private static void RemoveFavoriteInTransaction(ContactWrapper contact, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            String stat = "DELETE FROM favoriteContact WHERE identity=@pIdentity;";
            using( SQLiteCommand cmd = new SQLiteCommand( stat, connection, transaction ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pIdentity", contact.Id ) );
                cmd.ExecuteNonQuery();
            }
        }

        private static void RemoveMyContactInTransaction(ContactWrapper contact, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            // The favorite row is removed only when the wrapper is flagged IsMyContact, as the
            // wrappers built by LoadMyContacts are. For other wrappers the favorite stays.
            if( contact.IsMyContact )
            {
                String stat = "DELETE FROM favoriteContact WHERE identity=@pIdentity;";
                using( SQLiteCommand cmd = new SQLiteCommand( stat, connection, transaction ) )
                {
                    cmd.Parameters.Add( new SQLiteParameter( "@pIdentity", contact.Id ) );
                    cmd.ExecuteNonQuery();
                }
            }

            // Phones go first because they are found through the myContact row. Deleting that row
            // first would leave this subquery nothing to match, and the phone rows would remain.
            String stat2 = "DELETE FROM myPhone WHERE myContactID IN (SELECT id FROM myContact WHERE identity=@pIdentity);";
            using( SQLiteCommand cmd = new SQLiteCommand( stat2, connection, transaction ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pIdentity", contact.Id ) );
                cmd.ExecuteNonQuery();
            }

            // Removes every myContact row with this identity, last, once its phones are gone.
            String stat3 = "DELETE FROM myContact WHERE identity=@pIdentity;";
            using( SQLiteCommand cmd = new SQLiteCommand( stat3, connection, transaction ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pIdentity", contact.Id ) );
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Swaps one favorite for another atomically: the old row is removed and the new one
        /// written in one transaction, so if writing fails the old favorite is kept. If both
        /// wrappers share an identity, the add step's own delete makes the result the same as a
        /// plain AddFavorite.
        /// </summary>
        public static void ReplaceFavorite(ContactWrapper replaceCW, ContactWrapper cnew)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        using( SQLiteTransaction transaction = conn.BeginTransaction() )
                        {
                            RemoveFavoriteInTransaction( replaceCW, conn, transaction );
                            AddFavoriteInTransaction( cnew, conn, transaction );
                            transaction.Commit();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot replace Favorite in database", ex );
                }
            }
        }

        public static void ClearFavorites()
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        // A single statement on a connection in autocommit mode, so no explicit
                        // transaction is needed.
                        String stat = "DELETE FROM favoriteContact;";
                        using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot clear Favorites from database", ex );
                }
            }
        }

        public static void ClearRecentCalls()
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        // SQLite table names are not case-sensitive, so recentcall here is the
                        // recentCall table created in CreateNewDatabase.
                        String stat = "DELETE FROM recentcall;";
                        using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot clear RecentCalls from database", ex );
                }
            }
        }

        /// <summary>
        /// Replaces the whole filteredPhone list. The delete commits on its own connection before
        /// the inserts start, so if an insert fails the table is left empty rather than holding the
        /// old list. A null argument behaves the same way: the delete runs, numbers.Count throws,
        /// and the error is logged.
        /// </summary>
        public static void SetFilteredEnterprisePhones(List<string> numbers)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        String stat = "DELETE FROM filteredPhone;";
                        using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // An empty list just leaves the table cleared.
                    if( numbers.Count > 0 )
                    {
                        using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                        {
                            conn.Open();
                            using( SQLiteTransaction transaction = conn.BeginTransaction() )
                            {
                                String stat = "Insert into filteredPhone(number) values (@pNumber);";
                                foreach( String number in numbers )
                                {
                                    using( SQLiteCommand cmd = new SQLiteCommand( stat, conn, transaction ) )
                                    {
                                        // Null entries are stored as empty strings, because the
                                        // column is NOT NULL.
                                        cmd.Parameters.Add( new SQLiteParameter( "@pNumber", number ?? String.Empty ) );
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                // All inserts commit together, so a failure partway through writes
                                // none of them.
                                transaction.Commit();
                            }
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot save FilteredEnterprisePhones to database", ex );
                }
            }
        }
        /// <summary>
        /// Uses the same delete-then-insert pattern as SetFilteredEnterprisePhones, for
        /// monitoredPhone, and leaves the table empty in the same way when an insert fails.
        /// </summary>
        public static void SetMonitoredEnterprisePhones(List<string> numbers)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        String stat = "DELETE FROM monitoredPhone;";
                        using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    if( numbers.Count > 0 )
                    {
                        using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                        {
                            conn.Open();
                            using( SQLiteTransaction transaction = conn.BeginTransaction() )
                            {
                                String stat = "Insert into monitoredPhone(number) values (@pNumber);";
                                foreach( String number in numbers )
                                {
                                    using( SQLiteCommand cmd = new SQLiteCommand( stat, conn, transaction ) )
                                    {
                                        // A null number is written as an empty string to satisfy
                                        // the NOT NULL column.
                                        cmd.Parameters.Add( new SQLiteParameter( "@pNumber", number ?? String.Empty ) );
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                transaction.Commit();
                            }
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot save MonitoredEnterprisePhones to database", ex );
                }
            }
        }
        /// <summary>
        /// Replaces the filteredGroup list the same way. Null IDs become empty strings, and an
        /// empty list just clears the table.
        /// </summary>
        public static void SetFilteredGroups(List<string> uniqueIds)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        String stat = "DELETE FROM filteredGroup;";
                        using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                    if( uniqueIds.Count > 0 )
                    {
                        using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                        {
                            conn.Open();
                            using( SQLiteTransaction transaction = conn.BeginTransaction() )
                            {
                                String stat = "Insert into filteredGroup(uniqueId) values (@pUniqueId);";
                                foreach( String uniqueId in uniqueIds )
                                {
                                    using( SQLiteCommand cmd = new SQLiteCommand( stat, conn, transaction ) )
                                    {
                                        cmd.Parameters.Add( new SQLiteParameter( "@pUniqueId", uniqueId ?? String.Empty ) );
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                transaction.Commit();
                            }
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot save SetFilteredGroups to database", ex );
                }
            }
        }

        /// <summary>
        /// Reads the identity and favorder of each favorite into a dictionary. The whole load fails
        /// and returns null if two rows share an identity, because Dictionary.Add throws on a
        /// duplicate key, or if a favorder value is not an integer and the cast throws.
        /// </summary>
        private static Dictionary<String, long> LoadFavorites()
        {
            LocalStorage.logger.Trace( "Loading Favorites from database..." );
            DateTime t0 = DateTime.Now;
            Dictionary<String, long> favorder = new Dictionary<string, long>();
            try
            {
                using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                {
                    conn.Open();
                    String stmt = "SELECT identity, favorder " +
                                  " FROM favoriteContact ORDER BY favorder;";
                    using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn ) )
                    {
                        using( SQLiteDataReader reader = cmd.ExecuteReader() )
                        {
                            while( reader.Read() )
                            {
                                // favorder is cast to long because SQLite hands integer columns
                                // back as Int64.
                                favorder.Add( reader[ "identity" ].ToString(), (long)reader[ "favorder" ] );
                            }
                        }
                    }
                }
                LocalStorage.logger.Info( "Loaded {0} Favorites from database in {1} ms", favorder.Count, DateTime.Now.Subtract( t0 ).TotalMilliseconds );
                return favorder;
            }
            catch( Exception ex )
            {
                LocalStorage.logger.ErrorException( "Cannot load Favorites from database", ex );
                // Null rather than an empty dictionary marks the failure, and GetFavorites maps it
                // to empty.
                return null;
            }
        }
        /// <summary>
        /// Returns null on any error. Rows arrive sorted by name and identity and are grouped into
        /// one ContactWrapper per run of consecutive rows with the same identity.
        /// </summary>
        private static List<ContactWrapper> LoadMyContacts()
        {
            LocalStorage.logger.Trace( "Loading MyContacts from database..." );
            DateTime startTime = DateTime.Now;
            List<ContactWrapper> result = new List<ContactWrapper>();
            try
            {
                using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                {
                    conn.Open();
                    // The LEFT JOIN keeps contacts that have no phones; such a contact gives one
                    // row with NULL phone columns.
                    String stmt = "SELECT name" +
                                  ", identity" +
                                  ", phoneType" +
                                  ", number" +
                                  ", extension" +
                                  " FROM myContact LEFT JOIN myPhone ON (myContact.id = myPhone.myContactId) ORDER BY name, identity;";
                    using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn ) )
                    {
                        using( SQLiteDataReader reader = cmd.ExecuteReader() )
                        {
                            ContactWrapper contactW = null;
                            while( reader.Read() )
                            {
                                // A change of identity closes the current contact. Rows are
                                // sorted by identity within a name, so each identity's rows are
                                // consecutive and give one ContactWrapper.
                                if( contactW != null && reader[ "identity" ].ToString() != contactW.Id )
                                {
                                    result.Add( contactW );
                                    contactW = null;
                                }
                                if( contactW == null )
                                {
                                    // Each loaded contact gets the fixed group text "My Contacts".
                                    // IsMyContact is set so that RemoveMyContact also clears the
                                    // contact's favorite.
                                    contactW = new ContactWrapper( reader[ "name" ].ToString(), "My Contacts", reader[ "identity" ].ToString() );
                                    contactW.IsMyContact = true;
                                }
                                // A NULL phoneType means the row came from a contact without
                                // phones, so no phone is built for it.
                                if( reader[ "phoneType" ] != DBNull.Value )
                                {
                                    // The stored integer comes back as Int64, and casting through
                                    // long to PhoneType restores the enum value written by
                                    // AddMyContactInTransaction.
                                    PhoneType phoneType = (PhoneType)(long)reader[ "phoneType" ];
                                    PhoneWrapper phoneW = new PhoneWrapper( contactW, phoneType, reader[ "number" ].ToString() );
                                    if( reader[ "extension" ] != DBNull.Value )
                                    {
                                        phoneW.Ext = reader[ "extension" ].ToString();
                                    }
                                }
                            }
                            // The last contact has no later identity change to close it, so it is
                            // added after the loop; with no rows at all, contactW stays null and
                            // nothing is added.
                            if( contactW != null )
                            {
                                result.Add( contactW );
                            }
                        }
                    }
                }
                LocalStorage.logger.Info( "Loaded {0} MyContacts from database in {1} ms", result.Count, DateTime.Now.Subtract( startTime ).TotalMilliseconds );
                return result;
            }
            catch( Exception ex )
            {
                LocalStorage.logger.ErrorException( "Cannot load MyContacts from database", ex );
                // Any failure, including a bad cast of phoneType, discards the partly built list
                // and returns null.
                return null;
            }
        }

        /// <summary>
        /// Inserts a recent call unless a row already has exactly the same datetime value; name,
        /// number and direction are not compared. For example, of two calls logged with the same
        /// DateTime, only the first is kept. Unlike AddRecentCall, it does not trim the list
        /// afterwards.
        /// </summary>
        public static void AddRecentCallNoDuplicate(String name, String number, DateTime datetime, Boolean incoming)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        using( SQLiteTransaction transaction = conn.BeginTransaction() )
                        {
                            String stat = "SELECT datetime FROM recentcall WHERE datetime=@pDateTime;";
                            Boolean found;
                            using( SQLiteCommand cmd = new SQLiteCommand( stat, conn, transaction ) )
                            {
                                // The comparison is on the ToBinary encoding, which includes the
                                // DateTime kind. The same moment given once as local time and once
                                // as UTC therefore does not match.
                                cmd.Parameters.Add( new SQLiteParameter( "@pDateTime", datetime.ToBinary() ) );
                                found = cmd.ExecuteScalar() != null;
                            }
                            if( !found )
                            {
                                AddRecentCallInTransaction( name, number, datetime, incoming, conn, transaction );
                            }
                            // Committed whether or not a row was inserted.
                            transaction.Commit();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot add RecentCall to database", ex );
                }
            }
        }

        /// <summary>
        /// Inserts without a duplicate check, then trims the list on the same connection while
        /// still holding the lock. The insert is committed before trimming starts, so a failure in
        /// trimming does not undo the new row.
        /// </summary>
        public static void AddRecentCall(String name, String number, DateTime datetime, Boolean incoming)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        using( SQLiteTransaction transaction = conn.BeginTransaction() )
                        {
                            AddRecentCallInTransaction( name, number, datetime, incoming, conn, transaction );
                            transaction.Commit();
                        }
                        // Runs after Commit with no transaction open, so each statement in
                        // LimitRecentCalls commits on its own.
                        LimitRecentCalls( conn );
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot add RecentCall to database", ex );
                }
            }
        }

        /// <summary>
        /// Writes one row: incoming becomes 1 or 0 and the time is stored as its ToBinary value.
        /// The caller supplies the open connection and transaction.
        /// </summary>
        private static void AddRecentCallInTransaction(String name, String number, DateTime datetime, Boolean incoming, SQLiteConnection connection,
                                                       SQLiteTransaction transaction)
        {
            String stmt = "INSERT INTO recentcall " +
                          "(name" +
                          ",number" +
                          ",incoming" +
                          ",datetime" +
                          ") " +
                          "values (@pName,@pNumber,@pIncoming,@pDateTime);";
            using( SQLiteCommand cmd = new SQLiteCommand( stmt, connection, transaction ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pName", name ) );
                cmd.Parameters.Add( new SQLiteParameter( "@pNumber", number ) );
                cmd.Parameters.Add( new SQLiteParameter( "@pIncoming", incoming ? 1 : 0 ) );
                cmd.Parameters.Add( new SQLiteParameter( "@pDateTime", datetime.ToBinary() ) );
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Renames every row whose datetime equals the given value exactly, so the datetime value
        /// serves as the row's key. With no match, nothing changes and nothing is logged.
        /// </summary>
        public static void UpdateRecentCall(String name, DateTime datetime)
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        String stmt = "UPDATE recentcall set name = @pName where datetime=@pDateTime;";
                        using( SQLiteCommand cmd = new SQLiteCommand( stmt, conn ) )
                        {
                            cmd.Parameters.Add( new SQLiteParameter( "@pName", name ) );
                            cmd.Parameters.Add( new SQLiteParameter( "@pDateTime", datetime.ToBinary() ) );
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot update RecentCall in database", ex );
                }
            }
        }

        /// <summary>
        /// Public entry point for trimming. It opens its own connection under the lock;
        /// CleanUpRecentCalls does the same work and differs only in its error message.
        /// </summary>
        public static void LimitRecentCalls()
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        LimitRecentCalls( conn );
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot limit recent calls", ex );
                }
            }
        }

        /// <summary>
        /// Trims recentCall by count and by age. The caller must hold the lock and pass an open
        /// connection. Example: with MaxRecentListSize 3 and stored values 10, 20, 30, 40 and 50,
        /// the subquery keeps 50, 40 and 30, MIN gives 30, and the delete removes 10 and 20. Rows
        /// equal to the cutoff all stay, so ties can leave more rows than the limit.
        /// </summary>
        private static void LimitRecentCalls(SQLiteConnection connection)
        {
            Int64 oldestTimeToKeep = 0;
            String stmt2 = "SELECT MIN(datetime) " +
                           "FROM (SELECT datetime FROM recentCall ORDER BY datetime DESC LIMIT @pRecentSize) as recentdt;";
            using( SQLiteCommand cmd = new SQLiteCommand( stmt2, connection ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pRecentSize", SettingsContainer.GetSettingInt( SettingType.MaxRecentListSize, false ) ) );
                Object result = cmd.ExecuteScalar();
                // With an empty table MIN yields NULL, which arrives as DBNull, and the count
                // cutoff stays 0.
                if( result != DBNull.Value )
                {
                    oldestTimeToKeep = (Int64)result;
                }
            }

            // A row is removed if it fails either test: its value is below the count cutoff, or it
            // is older than the age cutoff.
            String stmt3 = "DELETE FROM recentCall WHERE datetime< @pDateTime " + " or dateTime<@pDateTime2;";
            using( SQLiteCommand cmd = new SQLiteCommand( stmt3, connection ) )
            {
                cmd.Parameters.Add( new SQLiteParameter( "@pDateTime", oldestTimeToKeep ) );
                // The age cutoff is the current local time minus MaxRecentDays days, in the same
                // ToBinary encoding as the stored values.
                cmd.Parameters.Add( new SQLiteParameter( "@pDateTime2", DateTime.Now.Subtract( TimeSpan.FromDays( SettingsContainer.GetSettingInt( SettingType.MaxRecentDays, false ) ) ).ToBinary() ) );
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Does the same trimming as LimitRecentCalls() under the lock, logging a different message
        /// on failure.
        /// </summary>
        public static void CleanUpRecentCalls()
        {
            lock( LocalStorage.mutex )
            {
                try
                {
                    using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                    {
                        conn.Open();
                        LimitRecentCalls( conn );
                    }
                }
                catch( Exception ex )
                {
                    LocalStorage.logger.ErrorException( "Cannot clean up RecentCalls in database", ex );
                }
            }
        }

        /// <summary>
        /// Reads every recent call into RecentCall objects, ordered by descending stored value. The
        /// caller holds the lock, and any error returns null.
        /// </summary>
        private static List<RecentCall> LoadRecentCalls()
        {
            LocalStorage.logger.Trace( "Loading RecentCalls from database..." );
            DateTime startTime = DateTime.Now;
            List<RecentCall> result = new List<RecentCall>();
            try
            {
                using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                {
                    conn.Open();
                    String stat = "SELECT name" +
                                  ", number" +
                                  ", incoming" +
                                  ", datetime" +
                                  " FROM recentCall ORDER BY datetime DESC;";
                    using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                    {
                        using( SQLiteDataReader reader = cmd.ExecuteReader() )
                        {
                            while( reader.Read() )
                            {
                                // FromBinary reverses the ToBinary encoding written by
                                // AddRecentCallInTransaction, restoring the DateTime kind as well.
                                DateTime datetime = DateTime.FromBinary( (long)reader[ "datetime" ] );
                                // incoming is true only for the stored value 1.
                                RecentCall rc = new RecentCall( reader[ "name" ].ToString(), datetime, reader[ "number" ].ToString(),
                                                                ( (long)reader[ "incoming" ] == 1 ) );
                                result.Add( rc );
                            }
                        }
                    }
                }
                LocalStorage.logger.Info( "Loaded {0} RecentCalls from database in {1} ms", result.Count, DateTime.Now.Subtract( startTime ).TotalMilliseconds );
                return result;
            }
            catch( Exception ex )
            {
                LocalStorage.logger.ErrorException( "Cannot load RecentCalls from database", ex );
                return null;
            }
        }
        /// <summary>
        /// Reads the filteredPhone numbers without ordering. The caller holds the lock, and an
        /// error returns null.
        /// </summary>
        private static List<string> LoadFilteredEnterprisePhones()
        {
            LocalStorage.logger.Trace( "Loading FilteredEnterprisePhones from database..." );
            DateTime startTime = DateTime.Now;
            List<string> result = new List<string>();
            try
            {
                using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                {
                    conn.Open();
                    String stat = "SELECT number FROM filteredPhone ;";
                    using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                    {
                        using( SQLiteDataReader reader = cmd.ExecuteReader() )
                        {
                            while( reader.Read() )
                            {
                                result.Add( reader[ "number" ].ToString() );
                            }
                        }
                    }
                }
                LocalStorage.logger.Info( "Loaded {0} FilteredEnterprisePhones from database in {1} ms", result.Count, DateTime.Now.Subtract( startTime ).TotalMilliseconds );
                return result;
            }
            catch( Exception ex )
            {
                LocalStorage.logger.ErrorException( "Cannot load FilteredEnterprisePhones from database", ex );
                return null;
            }
        }
        /// <summary>
        /// Reads the monitoredPhone numbers in the same way, unordered, and returns null on error.
        /// </summary>
        private static List<string> LoadMonitoredEnterprisePhones()
        {
            LocalStorage.logger.Trace( "Loading MonitoredEnterprisePhones from database..." );
            DateTime startTime = DateTime.Now;
            List<string> result = new List<string>();
            try
            {
                using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                {
                    conn.Open();
                    String stat = "SELECT number FROM monitoredPhone ;";
                    using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                    {
                        using( SQLiteDataReader reader = cmd.ExecuteReader() )
                        {
                            while( reader.Read() )
                            {
                                result.Add( reader[ "number" ].ToString() );
                            }
                        }
                    }
                }
                LocalStorage.logger.Info( "Loaded {0} MonitoredEnterprisePhones from database in {1} ms", result.Count, DateTime.Now.Subtract( startTime ).TotalMilliseconds );
                return result;
            }
            catch( Exception ex )
            {
                LocalStorage.logger.ErrorException( "Cannot load MonitoredEnterprisePhones from database", ex );
                return null;
            }
        }
        /// <summary>
        /// Reads the filteredGroup IDs, unordered, and returns null on error.
        /// </summary>
        private static List<string> LoadFilteredGroups()
        {
            LocalStorage.logger.Trace( "Loading FilteredGroups from database..." );
            DateTime startTime = DateTime.Now;
            List<string> result = new List<string>();
            try
            {
                using( SQLiteConnection conn = new SQLiteConnection( LocalStorage.ConnectionString, true ) )
                {
                    conn.Open();
                    // SQLite matches column names regardless of case, so uniqueid reads the
                    // uniqueId column. The reader then names the column as it is spelled in this
                    // query.
                    String stat = "SELECT uniqueid FROM filteredGroup;";
                    using( SQLiteCommand cmd = new SQLiteCommand( stat, conn ) )
                    {
                        using( SQLiteDataReader reader = cmd.ExecuteReader() )
                        {
                            while( reader.Read() )
                            {
                                result.Add( reader[ "uniqueid" ].ToString() );
                            }
                        }
                    }
                }
                LocalStorage.logger.Info( "Loaded {0} FilteredGroups from database in {1} ms", result.Count, DateTime.Now.Subtract( startTime ).TotalMilliseconds );
                return result;
            }
            catch( Exception ex )
            {
                LocalStorage.logger.ErrorException( "Cannot load FilteredGroups from database", ex );
                return null;
            }
        }
    }
}
