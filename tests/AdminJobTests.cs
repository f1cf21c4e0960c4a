/*
 * Exercises server administration through ServerRawSqlWrapper, DatabaseWrapper,
 * SqlBackupController and SqlHelpers against the server named by Server.Name. The tests cover
 * creating, opening, listing, dropping, detaching and attaching databases, managing logins, users
 * and roles, switching server options and taking backups. Tests that need a database or folder
 * take one from Server.NewDatabase or Server.NewFolder. Most work through a wrapper from
 * Connected() and check results both through the wrapper and on disk.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.SqlKit.Tests
{
  public class AdminJobTests
  {
    /// <summary>
    /// Returns a wrapper that is already connected to the test server; each caller disposes it
    /// through using.
    /// </summary>
    static ServerRawSqlWrapper Connected()
    {
      var server = new ServerRawSqlWrapper(Server.Name);
      server.Connect();
      return server;
    }

    [Fact]
    public void CreatesDatabasesInAFolderOrTheDefaultOne()
    {
      string folder = Server.NewFolder();
      using (var server = Connected())
      {
        // The default data path is expected to be the SQLKIT_DATA environment variable with a
        // trailing slash, and a database created without a folder is later found there.
        Assert.Equal(Environment.GetEnvironmentVariable("SQLKIT_DATA") + "/", server.GetDefaultDataPath().ToFileSystemPath());
        server.CreateDatabase("InFolder", new Url(folder));
        server.CreateDatabase("InDefault", null);
        Assert.True(File.Exists(Path.Combine(folder, "InFolder.mdf")));
        Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("SQLKIT_DATA"), "InDefault.mdf")));
        Assert.True(server.CheckDatabaseExists("InFolder"));
        Assert.True(server.CheckDatabaseExists("InDefault"));
        // Creating a database whose name is already taken throws, even with the same folder.
        Assert.Throws<SqlException>(() => server.CreateDatabase("InFolder", new Url(folder)));
        // Both names are fixed, so they are dropped here; left in place, they would make the next
        // run's CreateDatabase throw, as the previous assertion shows.
        server.DropDatabase("InFolder");
        server.DropDatabase("InDefault");
      }
    }

    [Fact]
    public void OpensADatabaseFromItsFile()
    {
      string folder = Server.NewFolder();
      Server.CreateDatabase("ByFile", folder);
      var mdf = new Url(Path.Combine(folder, "ByFile.mdf"));
      using (var wrapper = new DatabaseWrapper(Server.Name, mdf) { UserInstance = false })
      {
        // When opened by file, the wrapper's Name is the file path, while the connection reports
        // the logical database name ByFile.
        Assert.Equal(mdf.ToFileSystemPath(), wrapper.Name);
        wrapper.Connect();
        Assert.Equal("ByFile", wrapper.Connection.Database);
        Assert.True(wrapper.CheckTableExists("Items"));
      }
      // A file that does not exist makes TryConnect return false rather than throw.
      using (var wrapper = new DatabaseWrapper(new Url(Path.Combine(folder, "Missing.mdf"))) { UserInstance = false, ExecContext = new ExecContext() })
        Assert.False(wrapper.TryConnect());
    }

    [Fact]
    public void ListsChecksAndDropsDatabases()
    {
      string first = Server.NewDatabase(), second = Server.NewDatabase(), third = Server.NewDatabase();
      using (var server = Connected())
      {
        Assert.Contains(first, server.GetDatabaseList());
        Assert.Contains("master", server.GetDatabaseList());
        server.DropDatabase(first);
        Assert.False(server.CheckDatabaseExists(first));
        // A plain DROP DATABASE of the dropped name now fails with error number 3701, while
        // DropDatabaseIfExists below passes silently.
        Assert.Equal(3701, Assert.Throws<SqlException>(() => server.ExecuteSqlNonQuery("DROP DATABASE [" + first + "]")).Number);
        server.DropDatabaseIfExists(first);
        server.DropDatabaseIfExists(second);
        Assert.False(server.CheckDatabaseExists(second));
        Assert.Equal("master", server.Connection.Database);
      }
      // The static forms connect by server name on their own. DropDatabaseIfExists on an absent
      // database is quiet, but DropDatabase of third a second time throws.
      ServerRawSqlWrapper.DropDatabaseIfExists(Server.Name, first);
      ServerRawSqlWrapper.DropDatabase(Server.Name, third);
      Assert.Throws<SqlException>(() => ServerRawSqlWrapper.DropDatabase(Server.Name, third));
      using (var server = Connected())
        Assert.DoesNotContain(third, server.GetDatabaseList());
    }

    [Fact]
    public void DetachesAndAttachesDatabaseFiles()
    {
      string folder = Server.NewFolder();
      // Moved is seeded with the Items table and a row 'kept', so reading that row under the new
      // name Back proves the detached file itself was reattached.
      Server.CreateDatabase("Moved", folder, Server.ItemsTable + "\nINSERT INTO Items (Name) VALUES ('kept')");
      using (var server = Connected())
      {
        server.DetachDatabase("Moved");
        Assert.False(server.CheckDatabaseExists("Moved"));
        Assert.True(File.Exists(Path.Combine(folder, "Moved.mdf")));
        server.AttachDatabase("Back", new[] { Path.Combine(folder, "Moved.mdf") });
        Assert.Equal("kept", server.ExecuteSqlScalar("SELECT Name FROM [Back].dbo.Items"));
      }
    }

    [Fact]
    public void ManagesLoginsUsersAndRoles()
    {
      string db = Server.NewDatabase();
      using (var server = Connected())
      {
        Assert.False(server.CheckLoginExists(@"SQLKIT\O'Neil"));
        // A quote in the name tests escaping, and the repeated call shows that acquiring an
        // existing login does not throw; the same holds for AcquireUser below.
        server.AcquireLogin(@"SQLKIT\O'Neil");
        server.AcquireLogin(@"SQLKIT\O'Neil");
        Assert.True(server.CheckLoginExists(@"SQLKIT\O'Neil"));
        Assert.False(server.CheckUserExists(db, @"SQLKIT\O'Neil"));
        server.AcquireUser(db, @"SQLKIT\O'Neil");
        server.AcquireUser(db, @"SQLKIT\O'Neil");
        Assert.True(server.CheckUserExists(db, @"SQLKIT\O'Neil"));
        server.AddUserToRole(db, @"SQLKIT\O'Neil", "db_datareader");
        Assert.Equal(1, server.ExecuteSqlScalar(@"USE [" + db + "]\nSELECT IS_ROLEMEMBER('db_datareader', 'SQLKIT\\O''Neil')"));
        // Only db_datareader was granted, so membership in db_datawriter is 0.
        Assert.Equal(0, server.ExecuteSqlScalar(@"SELECT IS_ROLEMEMBER('db_datawriter', 'SQLKIT\\O''Neil')"));
        // Creating a user for a login that was never created throws.
        Assert.Throws<SqlException>(() => server.CreateUser(db, @"SQLKIT\nobody"));
      }
    }

    [Fact]
    public void ReadsAndSetsServerOptions()
    {
      using (var server = Connected())
      {
        server.ClrEnabled = true;
        server.UserInstancesEnabled = true;
        Assert.True(server.ClrEnabled);
        Assert.True(server.UserInstancesEnabled);
        // After sp_configure alone, with no RECONFIGURE, ClrEnabled is expected to still read
        // true; only setting the property changes it.
        server.ExecuteSqlNonQuery("sp_configure 'clr enabled', 0");
        Assert.True(server.ClrEnabled);
        server.ClrEnabled = false;
        server.UserInstancesEnabled = false;
        Assert.False(server.ClrEnabled);
        Assert.False(server.UserInstancesEnabled);
      }
      // Reading an option before Connect throws SqlKitException.
      Assert.Throws<SqlKitException>(() => new ServerRawSqlWrapper(Server.Name).ClrEnabled);
    }

    [Fact]
    public void BacksUpDatabases()
    {
      string db = Server.NewDatabase();
      string folder = Server.NewFolder();
      // SqlBackupController writes a data backup named after the database and a second file with
      // Log appended, both checked next.
      new SqlBackupController { DatabaseName = db, ServerName = Server.Name, BackupPath = new Url(folder) }.BackupDatabase();
      Assert.True(File.Exists(Path.Combine(folder, db + ".bak")));
      Assert.True(File.Exists(Path.Combine(folder, db + "Log.bak")));
      using (var connection = new SqlConnection(Server.ConnectionString(db)))
      {
        connection.Open();
        // SqlHelpers.BackupDatabase instead writes one file into the dated folder, named after the
        // database plus an underscore, fourteen digits and .bak, as the pattern below requires.
        SqlHelpers.BackupDatabase(connection, db, Path.Combine(folder, "dated"));
      }
      var dated = Directory.GetFiles(Path.Combine(folder, "dated")).Single();
      Assert.Matches(db + @"_\d{14}\.bak$", dated);
      using (var server = Connected())
      {
        // The backup file attaches as a database named Restored that still holds the Items table.
        server.AttachDatabase("Restored", new[] { dated });
        Assert.True(server.CheckTableExists("Restored", "Items"));
      }
    }

    [Fact]
    public void ChecksAndManagesDatabaseUsersAndLogins()
    {
      string db = Server.NewDatabase();
      using (var server = Connected())
      {
        server.AcquireLogin(@"SQLKIT\reader");
        server.AcquireUser(db, @"SQLKIT\reader");
      }
      using (var connection = new SqlConnection(Server.ConnectionString(db)))
      {
        connection.Open();
        Assert.True(SqlHelpers.DoesDatabaseExist(connection, db));
        Assert.False(SqlHelpers.DoesDatabaseExist(connection, "NoSuchDb"));
        // Login lookup ignores case: sqlkit\Reader finds the login SQLKIT\reader.
        Assert.True(SqlHelpers.DoesLoginExist(connection, @"sqlkit\Reader"));
        Assert.False(SqlHelpers.DoesLoginExist(connection, @"SQLKIT\nobody"));
        Assert.True(SqlHelpers.DoesUserExist(connection, @"SQLKIT\reader"));
        Assert.True(SqlHelpers.DoesDatabaseUserExist(connection, db, @"SQLKIT\reader"));
        Assert.Contains(@"SQLKIT\reader", SqlHelpers.GetDatabaseUsers(connection));
        SqlHelpers.DropDatabaseUser(connection, @"SQLKIT\reader");
        Assert.False(SqlHelpers.DoesUserExist(connection, @"SQLKIT\reader"));
        Assert.False(SqlHelpers.DoesDatabaseUserExist(connection, db, @"SQLKIT\reader"));
        // Dropping the user a second time throws, since it no longer exists.
        Assert.Throws<SqlException>(() => SqlHelpers.DropDatabaseUser(connection, @"SQLKIT\reader"));
      }
    }
  }
}
