/*
 * Tests SqlHelpers functions that need no server: typed reads from row dictionaries, DBNull
 * handling, mapping service IDs to server names, deciding whether a server name is local, and
 * translating wildcards to LIKE patterns. They also test the ExecuteDataTable extension, using a
 * RealProxy-based fake command in place of a real provider, and the localized text that
 * StringManager returns for library errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using TELTATRO.SqlKit.Extensions;
using Xunit;

namespace TELTATRO.SqlKit.Tests
{
  public class ValueTests
  {
    [Fact]
    public void ConvertsValuesAndNames()
    {
      // Row "n" holds DBNull, so the tests below can check each getter's empty result: null for
      // strings and DateTime.MinValue for dates.
      var row = new Dictionary<string, object> { { "s", "x" }, { "b", true }, { "d", 1.5 }, { "t", new DateTime(2020, 1, 2) }, { "g", Guid.Empty }, { "n", DBNull.Value } };
      Assert.Equal("x", SqlHelpers.GetValueString(row, "s"));
      Assert.Null(SqlHelpers.GetValueString(row, "n"));
      Assert.True(SqlHelpers.GetValueBool(row, "b", false));
      Assert.Equal(1.5, SqlHelpers.GetValueDouble(row, "d", 0));
      Assert.Equal(new DateTime(2020, 1, 2), SqlHelpers.GetValueDateTime(row, "t"));
      Assert.Equal(DateTime.MinValue, SqlHelpers.GetValueDateTime(row, "n"));
      Assert.Equal(Guid.Empty, SqlHelpers.GetValueGuid(row, "g"));
      Assert.Null(SqlHelpers.GetSafeDBValue(DBNull.Value));
      // For DBNull, the generic overload returns the supplied default, 3 here.
      Assert.Equal(3, SqlHelpers.GetSafeDBValue<int>(DBNull.Value, 3));
      // With the flag true, null becomes DBNull. With the flag false, the fallback argument 0 is
      // returned.
      Assert.Equal(DBNull.Value, SqlHelpers.ToSafeDBValue(null, true, 0));
      Assert.Equal(0, SqlHelpers.ToSafeDBValue(null, false, 0));
      // "MSSQL$name" maps to machine\name, and "MSSQLSERVER" maps to the bare machine name. Any
      // other ID gives null.
      Assert.Equal(Environment.MachineName + @"\SQLEXPRESS", SqlHelpers.GetServerNameFromSystemID("MSSQL$SQLEXPRESS"));
      Assert.Equal(Environment.MachineName, SqlHelpers.GetServerNameFromSystemID("MSSQLSERVER"));
      Assert.Null(SqlHelpers.GetServerNameFromSystemID("OTHER"));
    }

    [Fact]
    public void GetValueIntTakesIntDecimalAndByteOnly()
    {
      Assert.Equal(5, SqlHelpers.GetValueInt(5, -1));
      // A decimal is truncated, not rounded: 42.9m gives 42.
      Assert.Equal(42, SqlHelpers.GetValueInt(42.9m, -1));
      Assert.Equal(7, SqlHelpers.GetValueInt((byte)7, -1));
      // A long is not converted. It falls back to -1 like any other unsupported type.
      Assert.Equal(-1, SqlHelpers.GetValueInt(5L, -1));
      Assert.Equal(-1, SqlHelpers.GetValueInt(DBNull.Value, -1));
      // 1e12m exceeds int.MaxValue (2,147,483,647), so the conversion throws instead of falling
      // back.
      Assert.Throws<OverflowException>(() => SqlHelpers.GetValueInt(1e12m, -1));
    }

    [Fact]
    public void IsLocalKnowsTheFormsOfThisMachine()
    {
      // The local forms covered are the "." prefix, localhost, the loopback address, the machine
      // name in any case, and the machine name followed by a domain suffix.
      Assert.True(SqlHelpers.IsLocal(@".\SQLEXPRESS"));
      Assert.True(SqlHelpers.IsLocal("localhost"));
      Assert.True(SqlHelpers.IsLocal("127.0.0.1"));
      Assert.True(SqlHelpers.IsLocal(Environment.MachineName.ToLower() + @"\SQLEXPRESS"));
      Assert.True(SqlHelpers.IsLocal(Environment.MachineName + ".corp.example"));
      // A name that only contains the machine name inside a longer word is not local.
      Assert.False(SqlHelpers.IsLocal("otherhost-" + Environment.MachineName + "x"));
      Assert.Equal(SqlServerLocation.Local, new SqlServerInfo(@".\SQLEXPRESS").ServerLocation);
      Assert.Equal(SqlServerLocation.Network, new SqlServerInfo(@"faraway\SQLEXPRESS").ServerLocation);
    }

    [Fact]
    public void WildcardToSqlLikeFoldsRunsOfAsterisks()
    {
      // Each run of asterisks becomes a single %: "**" and the trailing "*" each give one %.
      Assert.Equal("ab%c%", SqlHelpers.WildcardToSqlLike("ab**c*"));
      // Underscore and question mark are passed through unchanged.
      Assert.Equal("a_b?", SqlHelpers.WildcardToSqlLike("a_b?"));
    }

    /// <summary>
    /// A command of the type given (IDbCommand, or a DbCommand whose connection has no provider
    /// factory); its reader reads the table given.
    /// </summary>
    class ReaderCommand : RealProxy, IRemotingTypeInfo
    {
      /// <summary>
      /// Readers are built from this table. It is null for the connection proxy made in Invoke.
      /// </summary>
      readonly DataTable mTable;

      public ReaderCommand(Type type, DataTable table)
        : base(type)
      {
        mTable = table;
      }

      public string TypeName { get; set; }

      /// <summary>
      /// Allows the transparent proxy to be cast to any type that the proxied type is assignable
      /// to, for example a DbCommand proxy to IDbCommand.
      /// </summary>
      public bool CanCastTo(Type type, object o)
      {
        return type.IsAssignableFrom(GetProxiedType());
      }

      /// <summary>
      /// Every call on the proxy arrives here. Any method ending in ExecuteReader gets a new reader
      /// over mTable, get_Connection gets a DbConnection proxy whose members all return null, and
      /// every other call returns null.
      /// </summary>
      public override IMessage Invoke(IMessage msg)
      {
        var call = (IMethodCallMessage)msg;
        object result = call.MethodName.EndsWith("ExecuteReader") ? mTable.CreateDataReader()
          : call.MethodName == "get_Connection" ? new ReaderCommand(typeof(DbConnection), null).GetTransparentProxy() : null;
        return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
      }
    }

    [Fact]
    public void LoadsAnyReaderWithoutConstraints()
    {
      var source = new DataTable("t");
      source.Columns.Add("id", typeof(int));
      source.Columns.Add("name", typeof(string));
      source.PrimaryKey = new[] { source.Columns["id"] };
      source.Rows.Add(1, "Ann");
      // The source has a primary key and a null name, so the test can check that the key is not
      // copied and that null reads back as DBNull.
      source.Rows.Add(2, null);
      var command = (IDbCommand)new ReaderCommand(typeof(IDbCommand), source).GetTransparentProxy();
      var table = command.ExecuteDataTable("Named");
      Assert.Equal("Named", table.TableName);
      Assert.Equal(2, table.Rows.Count);
      Assert.Equal(typeof(int), table.Columns["id"].DataType);
      Assert.Empty(table.PrimaryKey);
      Assert.Equal("Ann", table.Rows[0]["name"]);
      Assert.Equal(DBNull.Value, table.Rows[1]["name"]);
      // Adding a second row with id 1 succeeds, which shows no unique constraint came across from
      // the reader.
      table.Rows.Add(1, "again");
      // This takes the DbCommand path with a connection that has no provider factory. The rows
      // still load, and no table name is given.
      var noFactory = (DbCommand)new ReaderCommand(typeof(DbCommand), source).GetTransparentProxy();
      Assert.Equal(2, noFactory.ExecuteDataTable().Rows.Count);
    }

    [Fact]
    public void LibraryErrorsCarryTheirMessages()
    {
      using (var wrapper = new ServerRawSqlWrapper(@".\SQLEXPRESS"))
      {
        // Executing before Connect throws SqlKitException with the message "Not connected".
        var e = Assert.Throws<SqlKitException>(() => wrapper.ExecuteSqlScalar("SELECT 1"));
        Assert.Equal("Not connected", e.Message);
      }
      // With the languages "de fr" and no matching entry for SqlHelpers id 3, the passed default
      // "text" is returned.
      Assert.Equal("text", CoreKit.StringManager.Get(new CoreKit.StringList("de fr", ' ', false), typeof(SqlHelpers), 3, "text"));
      var culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
      System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
      try
      {
        Assert.Equal("Nicht verbunden", CoreKit.StringManager.Get(typeof(ValueTests), 3, "Not connected"));
        Assert.Equal("not in the table", CoreKit.StringManager.GetSL(typeof(ValueTests), 4, "not in the table"));
      }
      finally
      {
        // The UI culture belongs to the thread, so it is restored in finally to keep later tests
        // in their original culture.
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
      }
      Assert.Equal("Not connected", CoreKit.StringManager.Get(typeof(ValueTests), 3, "Not connected"));
      // An explicit list "fr de" gives the German text whatever the thread's culture is.
      Assert.Equal("Nicht verbunden", CoreKit.StringManager.Get(new CoreKit.StringList("fr de", ' ', false), typeof(ValueTests), 3, "Not connected"));
    }
  }
}
