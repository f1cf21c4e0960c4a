/*
 * Tests finding the local SQL Server Express instance, the remembered instance choice in the
 * per-user shared registry key, opening a database named in a settings XML file, and attaching a
 * detached database's files. The tests rely on the Server helper to create databases on the local
 * instance. ForgetChosenInstance clears the shared key before and after use, so a name stored by
 * one test does not change what DetermineLocalExpressName or DetermineLocalServerName return in
 * another.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.SqlKit.Tests
{
  public class DiscoveryJobTests
  {
    /// <summary>
    /// Passing false to DeleteSubKeyTree means a missing key is not an error, so this can run even
    /// when nothing is stored.
    /// </summary>
    static void ForgetChosenInstance()
    {
      Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\TELTATRO\Shared", false);
    }

    [Fact]
    public void ListsTheInstalledServers()
    {
      var enumerator = new ServerEnumerator { ListLocalInstalled = true };
      // Running twice and still expecting a single entry checks that a second Run does not append
      // duplicates.
      enumerator.Run();
      enumerator.Run();
      Assert.Equal(new[] { Server.Host }, enumerator.Servers);
      Assert.Equal(SqlServerLocation.Local, enumerator.ServerInfos.Single().ServerLocation);
      // Without ListLocalInstalled set, Run is expected to report no servers here.
      var none = new ServerEnumerator();
      none.Run();
      Assert.Empty(none.Servers);
    }

    [Fact]
    public void FindsLocalInstancesAndRemembersTheChosenOne()
    {
      ForgetChosenInstance();
      var instance = SqlHelpers.GetSqlServerLocalInstances().Single();
      Assert.Equal(Server.Host, instance.ServerName);
      Assert.Equal("MSSQL$SQLEXPRESS", instance.SystemID);
      Assert.Equal(SqlServerSystemInfo.SqlServerEditions.Express, instance.Edition);
      Assert.Equal(Server.Host, SqlHelpers.DetermineLocalExpressName());
      // Finding the instance is expected to store its name under SqlExpress/LocalInstance as a
      // side effect.
      Assert.Equal(Server.Host, Registry.SharedTorbeTra.GetString("SqlExpress/LocalInstance", null));
      // A stored name takes precedence over discovery, for both the Express lookup and the general
      // server lookup.
      Registry.SharedTorbeTra.Set("SqlExpress/LocalInstance", "CHOSEN");
      Assert.Equal("CHOSEN", SqlHelpers.DetermineLocalExpressName());
      Assert.Equal("CHOSEN", SqlHelpers.DetermineLocalServerName());
      ForgetChosenInstance();
      Assert.Equal(Server.Host, SqlHelpers.DetermineLocalServerName());
      Assert.True(SqlHelpers.IsSqlServerExpressAvailable());
      // Only the Express instance exists here, so the non-Express check is expected to be false.
      Assert.False(SqlHelpers.IsSqlServerAvailable());
      // DisableAllSQLServers is global, so the finally block resets it. Otherwise every later test
      // would see no SQL Server available.
      GlobalVariables.DisableAllSQLServers = true;
      try
      {
        Assert.False(SqlHelpers.IsSqlServerExpressAvailable());
      }
      finally
      {
        GlobalVariables.DisableAllSQLServers = false;
        ForgetChosenInstance();
      }
    }

    [Fact]
    public void OpensTheDatabaseNamedInASettingsDocument()
    {
      string folder = Server.NewFolder();
      Server.CreateDatabase("Settings", folder);
      string file = Path.Combine(folder, "settings.xml");
      // The Database attribute is a bare file name. The wrapper is expected to resolve it against
      // the folder holding the XML file.
      File.WriteAllText(file, "<Settings Database=\"Settings.mdf\" />");
      var doc = new XmlDocument();
      doc.Load(file);
      using (var wrapper = new DatabaseWrapper(doc) { UserInstance = false })
      {
        Assert.Equal(Path.Combine(folder, "Settings.mdf"), wrapper.Name);
        Assert.Equal(Server.Host, wrapper.ServerName);
        wrapper.Connect();
        Assert.True(wrapper.CheckTableExists("Items"));
      }
    }

    [Fact]
    public void AttachesTheFilesOfAFolder()
    {
      string folder = Server.NewFolder();
      Server.CreateDatabase("Shop", folder, Server.ItemsTable + "\nINSERT INTO Items (Name) VALUES ('kept')");
      using (var server = new ServerRawSqlWrapper(Server.Name))
      {
        server.Connect();
        // Detaching leaves Shop.mdf in the folder without a database using it, so Attach below
        // starts from bare files.
        server.DetachDatabase("Shop");
      }
      File.WriteAllText(Path.Combine(folder, "Shop_Log.ldf"), "");
      var mdf = new Url(Path.Combine(folder, "Shop.mdf"));
      // A relative file location is rejected with ArgumentOutOfRangeException.
      Assert.Throws<ArgumentOutOfRangeException>(() => DatabaseWrapper.Attach("Shop", new Url("relative.mdf")));
      using (var wrapper = DatabaseWrapper.Attach("Shop", mdf))
      {
        wrapper.Connect();
        Assert.Equal("<NewDataSet><Items><Name>kept</Name></Items></NewDataSet>", wrapper.GetAsXmlDocument("SELECT Name FROM Items", "Items").OuterXml);
      }
      // A second Attach of the same files is expected to succeed, and ToString gives "name on
      // host", for example "Shop on MACHINE\SQLEXPRESS".
      using (var again = DatabaseWrapper.Attach("Shop", mdf))
        Assert.Equal("Shop on " + Server.Host, again.ToString());
    }
  }
}
