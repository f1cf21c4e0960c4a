/*
 * Exercises the data side of the library: DatabaseWrapper connections, table checks, DataTable
 * inserts, XML results, transactions and scripts, login and edition checks, the SqlHelpers insert,
 * select, update and delete helpers, and the reader wrappers. Tests that need a database get their
 * own from Server.NewDatabase and expect it to hold an Items table with an identity Id and Name,
 * Price and Added columns. Outcomes are often read back through Server.Scalar, apart from the
 * object under test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.SqlKit.Tests
{
  public class DataJobTests
  {
    [Fact]
    public void ConnectsWithWindowsAndSqlLoginAndCloses()
    {
      string db = Server.NewDatabase();
      using (var windows = new DatabaseWrapper(Server.Name, db))
      {
        // ConnectIfNeeded returns true only when it opened the connection, so the second call, on
        // an open connection, returns false.
        Assert.True(windows.ConnectIfNeeded());
        Assert.True(windows.IsOpen);
        Assert.False(windows.ConnectIfNeeded());
        // ToString gives the database and the server name, which is expected here to be
        // .\SQLEXPRESS.
        Assert.Equal(db + @" on .\SQLEXPRESS", windows.ToString());
        windows.Close();
        Assert.False(windows.IsOpen);
      }
      using (var sql = new DatabaseWrapper(Server.Name, db, "sa", Server.SaPassword))
      {
        Assert.False(sql.LoginSecure);
        Assert.Equal(ConnectionState.Open, sql.OpenConnection().State);
        sql.Disconnect();
        Assert.False(sql.IsOpen);
      }
      var context = new ExecContext();
      using (var missing = new DatabaseWrapper(context, Server.Name, "NoSuchDb"))
      {
        // With an ExecContext, a failed connect returns false and leaves the SqlException in
        // LastException, here number 4060 for the missing database; TryOpenConnection likewise
        // gives null instead of throwing.
        Assert.False(missing.TryConnect());
        Assert.Equal(4060, ((SqlException)context.LastException).Number);
        Assert.Null(missing.TryOpenConnection());
      }
    }

    [Fact]
    public void ChecksThatUserTablesExist()
    {
      string db = Server.NewDatabase();
      using (var wrapper = new DatabaseWrapper(Server.Name, db))
      {
        // Table checks need an open connection and throw SqlKitException before Connect.
        Assert.Throws<SqlKitException>(() => wrapper.CheckTableExists("Items"));
        wrapper.Connect();
        Assert.True(wrapper.CheckTableExists("Items"));
        Assert.False(wrapper.CheckTableExists("Other"));
      }
      using (var server = new ServerRawSqlWrapper(Server.Name))
      {
        server.Connect();
        // The server-level check looks inside the named database yet leaves the connection on
        // master.
        Assert.True(server.CheckTableExists(db, "Items"));
        Assert.False(server.CheckTableExists(db, "Other"));
        Assert.Equal("master", server.Connection.Database);
      }
    }

    /// <summary>
    /// Builds a DataTable named Codes, matching the target table, with one row per code, such as 2
    /// giving Code 2 and Name n2; SqlInsert below is given no other table name.
    /// </summary>
    static DataTable Codes(params int[] codes)
    {
      var table = new DataTable("Codes");
      table.Columns.Add("Code", typeof(int));
      table.Columns.Add("Name", typeof(string));
      foreach (var code in codes)
        table.Rows.Add(code, "n" + code);
      return table;
    }

    [Fact]
    public void InsertsADataTableAllOrNothing()
    {
      string db = Server.NewDatabase("CREATE TABLE [Codes] ([Code] INT PRIMARY KEY, [Name] NVARCHAR(20))");
      using (var wrapper = new DatabaseWrapper(Server.Name, db))
      {
        wrapper.Connect();
        // An empty DataTable inserts nothing and returns 0.
        Assert.Equal(0, wrapper.SqlInsert(Codes()));
        Assert.Equal(2, wrapper.SqlInsert(Codes(1, 2)));
        // Code 1 is already present, so this batch fails on its second row. The count of 2 read
        // afterwards shows that code 3 was not kept either.
        Assert.Throws<SqlException>(() => wrapper.SqlInsert(Codes(3, 1)));
      }
      Assert.Equal(2, Server.Scalar(db, "SELECT COUNT(*) FROM Codes"));
    }

    [Fact]
    public void ReturnsRowsAsXml()
    {
      string db = Server.NewDatabase();
      SqlHelpers.SqlInsert(Server.ConnectionString(db), "Items", new Dictionary<string, object> { { "Name", "Ann" }, { "Price", 2.5m } });
      SqlHelpers.SqlInsert(Server.ConnectionString(db), "Items", new Dictionary<string, object> { { "Name", "Bob" } });
      using (var wrapper = new DatabaseWrapper(Server.Name, db))
      {
        wrapper.Connect();
        var all = wrapper.GetAsXmlDocument("SELECT Name, Price FROM Items ORDER BY Id", "Item");
        // Bob's Price is NULL, so his Price element is left out, and Ann's 2.5 comes back as 2.50,
        // with two decimal places.
        Assert.Equal("<NewDataSet><Item><Name>Ann</Name><Price>2.50</Price></Item><Item><Name>Bob</Name></Item></NewDataSet>", all.OuterXml);
        // With two names, the first names the root element and the second each row; with one name,
        // the root is NewDataSet.
        var named = wrapper.GetAsXmlDocument("SELECT Name FROM Items ORDER BY Id", "Items", "Item");
        Assert.Equal("<Items><Item><Name>Ann</Name></Item><Item><Name>Bob</Name></Item></Items>", named.OuterXml);
        Assert.Equal("<Item><Name>Bob</Name></Item>", wrapper.GetSingleAsXmlDocument("SELECT Name FROM Items WHERE Id = 2", "Item").OuterXml);
        // No matching row gives a document with no root element rather than null.
        Assert.Null(wrapper.GetSingleAsXmlDocument("SELECT Name FROM Items WHERE Id = 9", "Item").DocumentElement);
        using (var cmd = wrapper.CreateCommand("SELECT Name FROM Items WHERE Name = @name"))
        {
          wrapper.AddWithValue(cmd, "@name", "Bob", SqlDbType.NVarChar);
          Assert.Equal("<Rows><Row><Name>Bob</Name></Row></Rows>", wrapper.GetAsXmlDocument(cmd, "Rows", "Row").OuterXml);
        }
      }
    }

    [Fact]
    public void TransactionsCommitOrRollBack()
    {
      string db = Server.NewDatabase();
      using (var wrapper = new DatabaseWrapper(Server.Name, db))
      {
        // BeginTransaction returns null before Connect.
        Assert.Null(wrapper.BeginTransaction());
        wrapper.Connect();
        Action<string> insert = name =>
        {
          using (var cmd = wrapper.CreateCommand("INSERT INTO Items (Name, Price) VALUES (@name, @price)"))
          {
            wrapper.AddWithValue(cmd, "@name", name);
            // SafeUpdateValue(null) ends up as NULL in the column, as the Price IS NULL count at
            // the end confirms.
            wrapper.AddWithValue(cmd, "@price", wrapper.SafeUpdateValue(null));
            cmd.ExecuteNonQuery();
          }
        };
        wrapper.BeginTransaction();
        // A second BeginTransaction while one is open throws ApplicationException.
        Assert.Throws<ApplicationException>(() => wrapper.BeginTransaction());
        insert("gone");
        wrapper.RollBackTransaction();
        wrapper.BeginTransaction();
        insert("kept");
        wrapper.CommitTransaction();
        // Committing again with no open transaction does not throw.
        wrapper.CommitTransaction();
      }
      // Only the committed row survives; the rolled-back 'gone' insert left nothing.
      Assert.Equal("kept", Server.Scalar(db, "SELECT Name FROM Items"));
      Assert.Equal(1, Server.Scalar(db, "SELECT COUNT(*) FROM Items WHERE Price IS NULL"));
    }

    [Fact]
    public void ClearsTableData()
    {
      string db = Server.NewDatabase();
      SqlHelpers.SqlInsert(Server.ConnectionString(db), "Items", new Dictionary<string, object> { { "Name", "Ann" } });
      using (var wrapper = new DatabaseWrapper(Server.Name, db))
      {
        wrapper.Connect();
        wrapper.ClearTableData("Items");
      }
      Assert.Equal(0, Server.Scalar(db, "SELECT COUNT(*) FROM Items"));
    }

    [Fact]
    public void RunsScriptsOnTheServer()
    {
      string db = Server.NewDatabase();
      string script = Path.GetTempFileName();
      // The %%%DATABASE_NAME%%% placeholder is filled with the database name passed to
      // ExecuteSqlNonQuery, and GO splits the file into batches; the count of 2 read later
      // includes this file's row.
      File.WriteAllText(script, "USE [%%%DATABASE_NAME%%%]\nGO\nINSERT INTO Items (Name) VALUES (N'from file')\nGO\n");
      using (var server = new ServerRawSqlWrapper(new SqlConnectionStringBuilder { DataSource = Server.Name, UserID = "sa", Password = Server.SaPassword }))
      {
        Assert.False(server.IntegratedSecurity);
        server.Connect();
        server.ExecuteSqlNonQuery(new Url(script), db);
        Assert.Equal(1, server.ExecuteSqlNonQuery("INSERT INTO [" + db + "].dbo.Items (Name) VALUES ('text')"));
        // A script of batches without row counts, here a CREATE and a DROP split by GO, returns
        // -1.
        Assert.Equal(-1, server.ExecuteSqlNonQuery("CREATE TABLE [Other] ([A] INT)\nGO\nDROP TABLE [Other]"));
        Assert.Equal(2, server.ExecuteSqlScalar("SELECT COUNT(*) FROM [" + db + "].dbo.Items"));
      }
      var context = new ExecContext();
      // Port 1 with a one-second timeout is expected to be unreachable, so TryConnect returns
      // false and records the exception in the context.
      using (var nowhere = new ServerRawSqlWrapper("localhost,1") { Timeout = 1, ExecContext = context })
        Assert.False(nowhere.TryConnect());
      Assert.NotNull(context.LastException);
    }

    [Fact]
    public void VerifiesSqlLogins()
    {
      Assert.True(ServerRawSqlWrapper.VerifyLogin(Server.Name, "sa", Server.SaPassword));
      Assert.False(ServerRawSqlWrapper.VerifyLogin(Server.Name, "sa", "wrong"));
    }

    [Fact]
    public void AsksTheServerItsEditionAndVersion()
    {
      // The edition check works both with null credentials and with sa; TryIsSqlExpress turns an
      // unknown instance into false rather than an exception.
      Assert.True(SqlHelpers.IsSqlExpress(Server.Name, null, null));
      Assert.True(SqlHelpers.IsSqlExpress(Server.Name, "sa", Server.SaPassword));
      Assert.False(SqlHelpers.TryIsSqlExpress(@".\NOSUCHINSTANCE", null, null));
      Assert.False(SqlHelpers.IsSql2000(Server.Name));
    }

    static DataTable Prices(string name, decimal price)
    {
      var table = new DataTable();
      table.Columns.Add("Name", typeof(string));
      table.Columns.Add("Price", typeof(decimal));
      table.Rows.Add(name, price);
      return table;
    }

    [Fact]
    public void SelectsInsertsUpdatesAndDeletesRows()
    {
      string db = Server.NewDatabase();
      string cs = Server.ConnectionString(db);
      Func<string, Dictionary<string, object>> who = name => new Dictionary<string, object> { { "who", name } };
      // The dictionary forms return the new row's identity, and the DataTable forms return the
      // number of rows. Ann gets Id 1 and returns 1, Bob's DataTable insert returns 1 row, Cy
      // returns Id 3, Dee returns 1 row and Eve takes Id 5.
      Assert.Equal(1, SqlHelpers.SqlInsert(cs, "Items", new Dictionary<string, object> { { "Name", "Ann" }, { "Price", 1m }, { "Added", null } }));
      Assert.Equal(1, SqlHelpers.SqlInsert(cs, Prices("Bob", 2m), "Items"));
      using (var connection = new SqlConnection(cs))
      {
        connection.Open();
        Assert.Equal(3, SqlHelpers.SqlInsert(connection, "Items", new Dictionary<string, object> { { "Name", "Cy" }, { "Price", 3m } }));
        Assert.Equal(1, SqlHelpers.SqlInsert(connection, Prices("Dee", 4m), "Items"));
        var batch = Prices("Eve", 5m);
        batch.TableName = "Items";
        SqlHelpers.Insert(batch, connection);
        // Rows with Price at least 3 are Cy 3, Dee 4 and Eve 5; ordered by Price descending and
        // limited to 2, Eve and Dee remain.
        var top = SqlHelpers.SqlSelect(connection, "Items", "Name", "Price >= @min", new Dictionary<string, object> { { "min", 3m } }, "2", "Price DESC");
        Assert.Equal(new[] { "Eve", "Dee" }, top.ConvertAll(r => SqlHelpers.GetValueString(r, "Name")));
        // The update reports 1 changed row. As the later reads show, it sets Ann's Price to 9,
        // while the null Name entry leaves her name as it was.
        Assert.Equal(1, SqlHelpers.SqlUpdate(connection, "Items", new Dictionary<string, object> { { "Price", 9m }, { "Name", null } }, null, "Name = @who", who("Ann")));
        Assert.Equal(1, SqlHelpers.SqlDelete(connection, "Items", null, "Name = @who", who("Cy")));
      }
      var update = Prices("unused", 5m);
      // Only the listed columns are taken from the DataTable row: Price 5 is written to Dee, Name
      // 'unused' is not, and the absent Missing column does not cause an error.
      Assert.Equal(1, SqlHelpers.SqlUpdate(cs, "Items", update, null, "Name = @who", who("Dee"), new[] { "Price", "Missing" }));
      Assert.Equal(1, SqlHelpers.SqlUpdate(cs, "Items", new Dictionary<string, object> { { "Price", 7m } }, null, "Name = @who", who("Bob")));
      // Dee and Eve now both cost 5, so 2 rows go, leaving Ann at 9 and Bob at 7.
      Assert.Equal(2, SqlHelpers.SqlDelete(cs, "Items", null, "Price = @who", new Dictionary<string, object> { { "who", 5m } }));
      var left = SqlHelpers.SqlSelect(cs, "Items", "*", null, null);
      Assert.Equal(2, left.Count);
      Assert.Equal(9m, left[0]["Price"]);
      Assert.Equal("Ann", left[0]["Name"]);
      Assert.Equal(DBNull.Value, left[0]["Added"]);
      Assert.Equal(7m, SqlHelpers.SqlSelect(cs, "Items", "Price", "Name = @who", who("Bob"))[0]["Price"]);
      // The id returned is the inserted row's, not that of a row its trigger inserts elsewhere.
      Server.Scalar(db, "CREATE TABLE [Log] ([Id] INT IDENTITY(1,1) PRIMARY KEY, [Note] NVARCHAR(20))");
      Server.Scalar(db, "CREATE TRIGGER [ItemsAdded] ON [Items] AFTER INSERT AS INSERT INTO [Log] ([Note]) VALUES ('added')");
      // Fay gets Id 6, because Ids 1 to 5 were already used even though three of those rows were
      // deleted, while the trigger's row in Log gets Id 1.
      Assert.Equal(6, SqlHelpers.SqlInsert(cs, "Items", new Dictionary<string, object> { { "Name", "Fay" } }));
      using (var connection = new SqlConnection(cs))
      {
        connection.Open();
        // The connection form likewise returns Gus's own Id 7, not the 2 that the trigger's row
        // takes in Log.
        Assert.Equal(7, SqlHelpers.SqlInsert(connection, "Items", new Dictionary<string, object> { { "Name", "Gus" } }));
      }
    }

    [Fact]
    public void ReaderWrappersGiveDefaultsForNulls()
    {
      string db = Server.NewDatabase();
      // The time has whole seconds, so the value read back is expected to equal it exactly.
      var added = new DateTime(2021, 3, 4, 5, 6, 7);
      SqlHelpers.SqlInsert(Server.ConnectionString(db), "Items", new Dictionary<string, object> { { "Name", "Ann" }, { "Added", added } });
      using (var connection = new SqlConnection(Server.ConnectionString(db)))
      using (var cmd = new SqlCommand("SELECT Id, Name, Added, NULL, NULL, NULL FROM Items", connection))
      {
        connection.Open();
        using (var reader = cmd.ExecuteReader())
        {
          Assert.True(reader.Read());
          var sql = new SqlDataReaderWrapper(reader);
          var db2 = new DbDataReaderWrapper(reader);
          Assert.Equal(1, sql.GetInt(0));
          Assert.Equal("Ann", db2.GetString(1));
          Assert.Equal(added, sql.GetDateTime(2));
          // Columns 3 to 5 are NULL, so each getter gives its type's default, 0, null or
          // DateTime.MinValue, unless a fallback such as -1 or "none" is passed.
          Assert.Equal(0, db2.GetInt(3));
          Assert.Equal(-1, sql.GetInt(3, -1));
          Assert.Null(sql.GetString(4));
          Assert.Equal("none", db2.GetString(4, "none"));
          Assert.Equal(DateTime.MinValue, db2.GetDateTime(5));
        }
      }
    }
  }
}
