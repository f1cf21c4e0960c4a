using System;
using System.Data.SqlClient;
using System.IO;
using TELTATRO.CoreKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.SqlKit.Tests
{
  /// <summary>
  /// The SQL Server stand-in that stubs/with-sqlserver starts, and databases made on it for a test.
  /// </summary>
  static class Server
  {
    public const string Name = @".\SQLEXPRESS";
    public const string ItemsTable = "CREATE TABLE [Items] ([Id] INT IDENTITY(1,1) PRIMARY KEY, [Name] NVARCHAR(50) NOT NULL, [Price] DECIMAL(10,2), [Added] DATETIME)";

    public static string SaPassword { get { return Environment.GetEnvironmentVariable("SQLKIT_SA_PASSWORD"); } }

    public static string Host { get { return Environment.MachineName + @"\SQLEXPRESS"; } }

    /// <summary>
    /// Creates a database in the default data folder, runs the script in it, and returns its name.
    /// </summary>
    public static string NewDatabase(string script = ItemsTable)
    {
      string name = "Db" + Guid.NewGuid().ToString("N").Substring(0, 8);
      CreateDatabase(name, null, script);
      return name;
    }

    /// <summary>
    /// Creates the database in the folder (null: the default data folder) and runs the script in it.
    /// </summary>
    public static void CreateDatabase(string name, string folder, string script = ItemsTable)
    {
      using (var server = new ServerRawSqlWrapper(Name))
      {
        server.Connect();
        server.CreateDatabase(name, folder == null ? null : new Url(folder));
        server.ExecuteSqlNonQuery("USE [" + name + "]\nGO\n" + script);
      }
    }

    public static string NewFolder()
    {
      return Path.Combine(Path.GetTempPath(), "sqlkit-" + Guid.NewGuid().ToString("N"));
    }

    public static string ConnectionString(string database)
    {
      return new SqlConnectionStringBuilder { DataSource = Name, InitialCatalog = database, IntegratedSecurity = true }.ToString();
    }

    public static object Scalar(string database, string sql)
    {
      using (var connection = new SqlConnection(ConnectionString(database)))
      using (var cmd = new SqlCommand(sql, connection))
      {
        connection.Open();
        return cmd.ExecuteScalar();
      }
    }
  }
}
