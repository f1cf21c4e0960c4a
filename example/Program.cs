/*
 * Creates a database named from the current time on the local SQLEXPRESS instance, adds a People
 * table, inserts each command-line argument as a row, prints the rows as one XML document, and
 * drops the database in a finally block so it is removed even when a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using TELTATRO.SqlKit;

namespace Example
{
  /// <summary>
  /// Stores the names given on the command line in a new database on .\SQLEXPRESS, prints them
  /// back as XML, and drops the database again.
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      // With no names the program returns 2 before any connection is opened.
      if (args.Length == 0)
      {
        Console.Error.WriteLine("usage: Example.exe NAME...");
        return 2;
      }
      const string serverName = @".\SQLEXPRESS";
      string databaseName = "Example" + DateTime.Now.ToString("yyyyMMddHHmmss");
      using (var server = new ServerRawSqlWrapper(serverName))
      {
        server.Connect();
        server.CreateDatabase(databaseName, null);
        try
        {
          server.ExecuteSqlNonQuery("USE [" + databaseName + "]\nGO\nCREATE TABLE [People] ([Id] INT IDENTITY(1,1) PRIMARY KEY, [Name] NVARCHAR(100) NOT NULL)");
          // SqlInsert takes a connection string rather than the open server wrapper, so one for
          // the new database with Windows authentication is built here.
          var connectionString = new SqlConnectionStringBuilder { DataSource = serverName, InitialCatalog = databaseName, IntegratedSecurity = true }.ToString();
          foreach (var name in args)
            SqlHelpers.SqlInsert(connectionString, "People", new Dictionary<string, object> { { "Name", name } });
          using (var database = new DatabaseWrapper(serverName, databaseName))
          {
            database.Connect();
            Console.WriteLine(database.GetAsXmlDocument("SELECT Id, Name FROM People ORDER BY Id", "People", "Person").OuterXml);
          }
        }
        finally
        {
          server.DropDatabase(databaseName);
        }
      }
      return 0;
    }
  }
}
