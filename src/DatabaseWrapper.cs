using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.SqlKit.Extensions;

namespace TELTATRO.SqlKit
{
  public class DatabaseWrapper : Controller, IDatabaseWrapper, IDisposable
  {
    protected DbConnection mConnection;
    public virtual string Name
    {
      get
      {
        // With no name set, the name becomes the file system path of the source, or the current
        // time text when there is no source, and is then kept.
        if (string.IsNullOrEmpty(mDatabaseName))
          mDatabaseName = mSourceUrl == null ? DateTime.Now.ToString() : SourceUrl.ToFileSystemPath();
        return mDatabaseName;
      }
      set { mDatabaseName = value; }
    }

    /// <summary>
    /// The path to the source file of the database.
    /// </summary>
    IUrl mSourceUrl;
    string mDatabaseName;
    public bool LoginSecure { get { return mLoginSecure; } set { mLoginSecure = value; } }
    /// <summary>
    /// Causes database searches to perform a full count as well as fetching, assuming the search supports that operation.
    /// </summary>
    public bool ComputeFullCount { get { return mComputeFullCount; } set { mComputeFullCount = value; } }
    /// <summary>
    /// After an operation, this holds the last full count of results.
    /// </summary>
    public int LastFullCount { get { return mLastFullCount; } set { mLastFullCount = value; } }
    /// <summary>
    /// Determines if this database is to be connected via the user instance system.
    /// </summary>
    public bool UserInstance { get { return mUserInstance; } set { mUserInstance = value; } }
    /// <summary>
    /// When connecting this sets the MultipleActiveResultSets property of the reader.
    /// </summary>
    public bool MultipleActiveResultSets { get { return mMultipleActiveResultSets; } set { mMultipleActiveResultSets = value; } }
    /// <summary>
    /// When true turns on logging of events.
    /// </summary>
    public bool LogEvents { get { return mLogEvents; } set { mLogEvents = value; } }
    /// <summary>
    /// The total number of results to return from a search operation.
    /// </summary>
    public int MaxSearchCount { get { return mMaxSearchCount; } set { mMaxSearchCount = value; } }
    // By default, it is secure.
    bool mLoginSecure = true;
    /// <summary>
    /// The password to use when LoginSecure is false.
    /// </summary>
    public string Password { get { return mPassword; } set { mPassword = value; } }
    string mPassword;
    string mServerName = @".\SQLEXPRESS";
    /// <summary>
    /// The name of the server that the database should be obtained from.
    /// </summary>
    public string ServerName { get { return mServerName; } set { mServerName = value; } }
    /// <summary>
    /// Returns the URL that was used to construct this wrapper.
    /// </summary>
    public IUrl SourceUrl { get { return mSourceUrl; } }
    int mTimeout = 5;
    /// <summary>
    /// The timeout in seconds for any server related operation.
    /// Defaults to 5 seconds.
    /// </summary>
    public int Timeout { get { return mTimeout; } set { mTimeout = value; } }
    /// <summary>
    /// The user name to use when LoginSecure is false.
    /// </summary>
    public string User { get { return mUser; } set { mUser = value; } }
    string mUser;
    bool mUserInstance = true;
    int mMaxSearchCount = 50;
    /// <summary>
    /// Holds a list of command that should only be disposed when this
    /// object is destructed.
    /// </summary>
    protected List<DbCommand> CommandsToDispose { get { return mCommandsToDispose; } }
    protected List<DbCommand> mCommandsToDispose = new List<DbCommand>();
    /// <summary>
    /// Contains the database pooling setting.
    /// </summary>
    public bool Pooling { get { return mPooling; } set { mPooling = value; } }
    protected int CommandTimeout { get { return mCommandTimeout; } set { mCommandTimeout = value; } }
    
    bool mPooling = true;
    int mCommandTimeout = 100;

    /// <summary>
    /// Holds the transaction that is in progress for this wrapper.
    /// </summary>
    public DbTransaction Transaction { get { return mTransaction; } set { mTransaction = value; } }
    DbTransaction mTransaction;
		bool mMultipleActiveResultSets;
		bool mComputeFullCount;
    int mLastFullCount;
    bool mLogEvents;

    /// <summary>
    /// True when a connection exists and is open.
    /// </summary>
    public bool IsOpen
    {
      // A connection that is connecting, broken or closed counts as not open.
      get { return mConnection != null && mConnection.State == ConnectionState.Open; }
    }

    public DatabaseWrapper(string server, IUrl mdb)
    {
      mSourceUrl = mdb;
      mTransaction = null;
      mServerName = server;
    }

    public DatabaseWrapper(IUrl mdb)
    {
      mSourceUrl = mdb;
      mTransaction = null;
    }

	  public DatabaseWrapper(XmlDocument doc)
	  {
	    var dbfilename = XmlNodeWrapper.GetAttributeString(doc.DocumentElement, "Database");
      var docUrl = new Url(doc.BaseURI);
      if (dbfilename != null)
      {
        mSourceUrl = new Url(docUrl.ToFolder(), dbfilename);
        mDatabaseName = mSourceUrl.ToFileSystemPath();
      }
    // The first local instance found is used; with none the constructor throws.
    var instances = SqlHelpers.GetSqlServerLocalInstances();
    if (instances.Count < 1)
      throw new ApplicationException(S.Get(2, "No SQL Express instances were found on this computer."));
    mServerName = instances[0].ServerName;
	    mTransaction = null;
	  }

    public DatabaseWrapper(string sname, string dbname)
    {
      mServerName = sname;
      mDatabaseName = dbname;
      mTransaction = null;
    }

    public DatabaseWrapper(string sname, string dbname, string username,  string password)
    {
      mServerName = sname;
      mDatabaseName = dbname;
      mUser = username;
      mPassword = password;
      // Both a user name and a password must be non-empty to switch to SQL login; otherwise
      // integrated security stays on.
      if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        mLoginSecure = false;
      mTransaction = null;
    }

    public DatabaseWrapper(ExecContext execContext, string server, string database, string username, string password): this(server, database, username, password)
    {
      ExecContext = execContext;
    }

    public DatabaseWrapper(ExecContext exe, string sname, string dbname)
    {
      ExecContext = exe;
      mServerName = sname;
      mDatabaseName = dbname;
      mTransaction = null;
    }

    /// <summary>
    /// The finalizer leaves the connection and the transaction alone: they are managed objects
    /// that may already be finalized.
    /// </summary>
    ~DatabaseWrapper()
    {
      Dispose(false);
    }

    public DbConnection Connection { get { return mConnection; } }

    /// <summary>
    /// 
    /// Converts a null to DBNull, else it just returns the object.
    /// 
    /// Useful for passing null values into UPDATE statements.
    /// </summary>
    public object SafeUpdateValue(object x)
    {
      if (x == null)
        return DBNull.Value;
      return x;
    }

    /// <summary>
    /// 
    /// Should only be called right after an insert.
    /// Gets the identity value of the most recent insert.
    /// 
    /// </summary>
    protected virtual int GetLastIdentity()
    {
      int id = -1;
      // Locking on Connection throws when no connection exists, so a connection must have been
      // created first.
      lock (Connection)
      {
        using (DbCommand cmd = CreateCommand())
        {
          cmd.Connection = mConnection;
          cmd.CommandType = CommandType.Text;
          // @@IDENTITY returns the last identity in the session from any table, including rows
          // inserted by triggers.
          cmd.CommandText = "SELECT @@IDENTITY";
          // A null result, as when nothing was inserted, gives 0, not the -1 set above.
          id = SqlHelpers.GetValueInt(cmd.ExecuteScalar(), 0);
        }
      }
      return id;
    }

    /// <summary>
    /// 
    /// Returns a very simple string containing the name of the database and the server 
    /// this wrapper reflects.
    /// 
    /// </summary>
    public override string ToString()
    {
      return string.Format("{0} on {1}", Name, ServerName);
    }

    /// <summary>
    /// Runs a simple SQL command to check to see if a table in this database exists.
    /// </summary>
    public bool CheckTableExists(string tableName)
    {
      if (!IsOpen)
        throw new SqlKitException(S.Get(3, "Not connected"));

      bool result = false;

      using (DbCommand cmd = CreateCommand())
      {
        // The database name goes into a bracketed identifier, so any ] is doubled to keep the
        // bracket closed; the table name goes in as a parameter.
        cmd.CommandText = string.Format(smCheckTableExistsScript, this.Name.Replace("]", "]]"));
        AddWithValue(cmd, "@name", tableName);
        // ExecuteScalar returns null when no row matches, so any returned row means the user table
        // exists.
        result = cmd.ExecuteScalar() != null;
      }
      return result;
    }

    static readonly string smCheckTableExistsScript = "SELECT 1 FROM [{0}].dbo.sysobjects WHERE name=@name AND xtype = 'U'";

    public virtual XmlDocument Download(int firstId, int lastId)
    {
      throw new NotSupportedException();
    }

    public virtual int Empty()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Performs the search operation on the database using a filter.
    /// By default, throws an exception because it is not supported.
    /// </summary>
    public virtual XmlDocument Search(string filter)
    {
      throw new NotSupportedException();
    }

    public virtual int Upload(XmlDocument doc)
    {
      throw new NotSupportedException();
    }

    #region Utility

    /// <summary>
    /// 
    /// Performs a batch insert using a simple SQL command insert statement vs.
    /// using bcp.
    /// 
    /// Maintains the integrity of the table it is inserting into, but allows the
    /// use of a non-MS SQL database file format (ie. SQLite.)
    /// 
    /// </summary>
    public int SqlInsert(DataTable dataTable)
    {
      // A null or empty table inserts nothing and opens no transaction.
      if (dataTable == null || dataTable.Rows.Count == 0)
        return 0;
      
      var columnNames = dataTable.Columns.Cast<DataColumn>().Select(col => col.ColumnName).ToList();
      var insertedRowCount = 0;
      string tableName = dataTable.TableName.Replace("]", "]]");

      lock (Connection)
      {
        // A transaction of its own is begun here, so a transaction already open through
        // BeginTransaction makes this call fail on providers without parallel transactions.
        using (var transaction = mConnection.BeginTransaction())
        {
          try
          {
            foreach (DataRow row in dataTable.Rows)
            {
              using (var command = mConnection.CreateCommand())
              {
                command.Transaction = transaction;
                
                // Build the SQL command correctly.
                string colNames = string.Join(", ", columnNames.Select(col => "[" + col.Replace("]", "]]") + "]"));
                // Parameters are named by column position, so any column name gives a valid
                // parameter name.
                string paramNames = string.Join(", ", columnNames.Select((col, index) => "@p" + index));
                command.CommandText = $"INSERT INTO [{tableName}] ({colNames}) VALUES ({paramNames});";

                // Add parameters for each value.
                foreach (var columnName in columnNames)
                {
                  var dbParam = command.CreateParameter();
                  dbParam.ParameterName = "@p" + columnNames.IndexOf(columnName);
                  // A DataRow gives DBNull rather than null for empty fields, so the null check
                  // rarely applies.
                  dbParam.Value = row[columnName] ?? DBNull.Value;
                  command.Parameters.Add(dbParam);
                }

                // The insert count adds each row's affected count, so triggers or NOCOUNT settings
                // can make it differ from the row count.
                insertedRowCount += command.ExecuteNonQuery();
              }
            }
            transaction.Commit();  // Commit only if all inserts succeed.
          }
          catch
          {
            // Any failed row rolls back all rows inserted so far, and the error is rethrown.
            transaction.Rollback();
            throw;
          }
        }
      }
      return insertedRowCount;
    }

    public virtual void AddWithValue(DbCommand cmd, string param, object val)
    {
      if (val == null) // For inserts need to clip the a null value to DBNull.Value.
        val = DBNull.Value;
      if (cmd is SqlCommand)
        (cmd as SqlCommand).Parameters.AddWithValue(param, val);
      else
      {
        DbParameter p = cmd.CreateParameter();
        p.ParameterName = param;
        p.Value = val;
        cmd.Parameters.Add(p);
      }
    }

    public virtual void AddWithValue(DbCommand cmd, string param, object val, SqlDbType sqlDbType)
    {
      if (cmd is SqlCommand)
      {
        if (val == null) // For inserts need to clip the a null value to DBNull.Value.
          val = DBNull.Value;
        // A SqlParameter with its type set explicitly avoids type inference from the value, for
        // example for null values.
        var p = new SqlParameter(param, val);
        p.SqlDbType = sqlDbType;
        (cmd as SqlCommand).Parameters.Add(p);
      }
      else
        AddWithValue(cmd, param, val);
    }

    public DbCommand CreateCommand()
    {
      DbCommand cmd = mConnection.CreateCommand();
      // Every command joins the wrapper's current transaction; SQL Server rejects commands without
      // it while a transaction is open.
      cmd.Transaction = Transaction;
      if (cmd is SqlCommand)
        cmd.CommandTimeout = CommandTimeout;
      return cmd;
    }

    public DbCommand CreateCommand(string commandText)
    {
      DbCommand cmd = CreateCommand();
      cmd.CommandText = commandText;
      cmd.Connection = mConnection;
      cmd.Transaction = Transaction;
      return cmd;
    }

    public DbCommand CreateCommand(string commandText, DbConnection connection)
    {
      DbCommand cmd = connection.CreateCommand();
      cmd.CommandText = commandText;
      cmd.Transaction = Transaction;
      if (cmd is SqlCommand)
        cmd.CommandTimeout = CommandTimeout;
      return cmd;
    }

    /// <summary>
    /// 
    /// Executes the specified command data reader assuming that only a single row is being
    /// returned.
    /// 
    /// </summary>
    public XmlDocument GetSingleAsXmlDocument(string cmdtext, string tableName)
    {
      lock (Connection)
      {
        using (var cmd = CreateCommand(cmdtext, mConnection))
          return GetSingleAsXmlDocument(cmd, tableName);
      }
    }

    public XmlDocument GetSingleAsXmlDocument(DbCommand cmd, string tableName)
    {
      lock (Connection)
      {
        return XmlDocumentWrapper.LoadSingleFromTable(cmd.ExecuteDataTable(tableName));
      }
    }

    public XmlDocument GetAsXmlDocument(string cmdtext, string tableName)
    {
      lock (Connection)
      {
        using (var cmd = CreateCommand(cmdtext, mConnection))
          return GetAsXmlDocument(cmd, tableName);
      }
    }

    public XmlDocument GetAsXmlDocument(DbCommand cmd, string tableName)
    {
      lock (Connection)
      {
        return XmlDocumentWrapper.LoadFromTable(cmd.ExecuteDataTable(tableName));
      }
    }

    public XmlDocument GetAsXmlDocument(string cmdtext, string documentName, string rowName)
    {
      lock (Connection)
      {
        using (var cmd = CreateCommand(cmdtext, mConnection))
          return GetAsXmlDocument(cmd, documentName, rowName);
      }
    }

    public XmlDocument GetAsXmlDocument(DbCommand cmd, string documentName, string rowName)
    {
      lock(Connection)
      {
        // Here rowName is the table name and documentName names the root of the XML document.
        return XmlDocumentWrapper.LoadFromTable(IDbCommandExtensions.ExecuteDataTable(cmd, rowName), documentName);
      }
    }

    #endregion

    public virtual void Close()
    {
      // The list is not cleared, so a later Close disposes the same commands again.
      foreach (DbCommand cmd in mCommandsToDispose)
        cmd.Dispose();
      if (mConnection != null)
      {
        try
        {
          // Errors on close are swallowed, and the field stays set if Close throws.
          mConnection.Close(); // But it doesn't always get destroyed at the right time.
          mConnection = null;
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// 
    /// Special method that attaches a MDF file to the current SQL Express instance.
    /// 
    /// </summary>
    public static DatabaseWrapper Attach(string dbName, IUrl mdf)
    {
      if (!mdf.IsLocalFile)
        throw new ArgumentOutOfRangeException(nameof(mdf), string.Format(S.Get(4, "Attempt to attach non-local file {0} failed."), mdf.ToFileSystemPath()));
      var instances = SqlHelpers.GetSqlServerLocalInstances();
      if (instances.Count < 1)
        throw new ApplicationException(S.Get(5, "No instances of SQL Server could be found for attaching the database"));
      var inst = instances[0];
      var wrapper = new ServerRawSqlWrapper(inst.ServerName);
      wrapper.Connect();
      // The files are attached only when no database of that name exists on the first local
      // instance.
      if (!wrapper.GetDatabaseList().Contains(dbName))
      {
        // All log, data and secondary data files in the folder of the given file are attached
        // together, not just that file.
        var list = FileSystem.Shared.CollectFiles(mdf.ToFolder(), "*.ldf;*.mdf;*.ndf");
        var slist = new StringList();
        foreach (IUrl item in list)
        {
          slist.Add(item.ToFileSystemPath());
        }
        wrapper.AttachDatabase(dbName, slist);
      }
      return new DatabaseWrapper(wrapper.ServerName, dbName);

    }

    public bool ConnectIfNeeded()
    {
      if (!IsOpen)
      {
        Connect();
        return true;
      }
      return false;
    }

    #region OpenDatabase

    public virtual void Connect()
    {
      // An open connection is kept; a closed one is reopened rather than rebuilt, so later
      // property changes do not apply until it is replaced.
      if (IsOpen)
        return;
      if (mConnection == null)
      {
        mConnection = CreateConnection();
      }
      if (mConnection.State == ConnectionState.Closed)
        mConnection.Open();
    }

    public virtual void Disconnect()
    {
      if (mConnection != null && mConnection.State == ConnectionState.Open)
      {
        mConnection.Close();
      }
    }

    public virtual DbConnection CreateConnection()
    {
      SqlConnectionStringBuilder connectionString;
      if (this.SourceUrl != null)
      {
        connectionString = new SqlConnectionStringBuilder();
        // Only an mdf source is attached as a file on ServerName; any other source path is used as
        // the data source itself.
        if (mSourceUrl.HasExtensionIn("mdf"))
        {
          connectionString.DataSource = ServerName;
          connectionString.IntegratedSecurity = LoginSecure;
          connectionString.UserInstance = this.UserInstance;
          connectionString.AttachDBFilename = SourceUrl.ToFileSystemPath();
          connectionString.Pooling = mPooling;
          connectionString.MultipleActiveResultSets = this.MultipleActiveResultSets;
          // An empty initial catalog lets the server name the attached database from the file.
          connectionString.InitialCatalog = "";
          if (!LoginSecure)
          {
            connectionString.UserID = mUser;
            // With LoginSecure false, a null password throws here.
            connectionString.Password = mPassword.ToString();
          }
        }
        else
          connectionString.DataSource = mSourceUrl.ToFileSystemPath();
        return new SqlConnection(connectionString.ToString());
      }
      else
      {
        var cs = new SqlConnectionStringBuilder();
        cs.DataSource = mServerName;
        if (mDatabaseName != null)
          cs.InitialCatalog = mDatabaseName;
        cs.IntegratedSecurity = mLoginSecure;
        cs.Pooling = mPooling;
        if (!mLoginSecure)
        {
          cs.UserID = mUser;
          cs.Password = mPassword.ToString();
        }
        // Timeout only applies to connections by server name; file connections keep the default
        // connect timeout.
        cs.ConnectTimeout = mTimeout;
        return new SqlConnection(cs.ToString());
      }
    }

    public DbConnection OpenConnection()
    {
      // A new connection always replaces the old one, which is left open and not closed here.
      mConnection = CreateConnection();
      mConnection.Open();
      return mConnection;
    }

    public bool TryConnect()
    {
      try
      {
        Connect();
      }
      catch (Exception e)
      {
        // Failures are recorded on ExecContext, so this needs an ExecContext set or it throws in
        // the catch.
        ExecContext.LastException = e;
        return false;
      }
      return true;
    }

    public DbConnection TryOpenConnection()
    {
      try
      {
        return OpenConnection();
      }
      catch (Exception e)
      {
        ExecContext.LastException = e;
      }
      return null;
    }

    #endregion

    public virtual void ClearTableData(string tableName)
    {
      lock (Connection)
      {
        using (DbCommand cmd = this.CreateCommand())
        {
          cmd.Connection = this.Connection;
          cmd.CommandType = System.Data.CommandType.Text;
          // The table name is bracketed with ] doubled; a null name yields empty brackets and
          // fails on the server.
          cmd.CommandText = string.Format("DELETE FROM [{0}]", tableName?.Replace("]", "]]"));
          cmd.ExecuteNonQuery();
        }
      }
    }

    #region IDisposable Members

    public bool IsDisposed { get { return mDisposed; } }

    bool mDisposed;

    void Dispose(bool disposing)
    {
      if (mDisposed)
        return;
      // Setting the flag first keeps repeated or nested calls from closing twice.
      mDisposed = true;
      if (!disposing)
        return;
      this.Close();
      if (mTransaction != null)
      {
        mTransaction.Dispose();
        mTransaction = null;
      }
    }

    /// <summary>
    /// 
    /// Call to release the resources associated with this database connection.
    /// 
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    #region ITransactionProvider Members

    public virtual DbTransaction BeginTransaction()
    {
      return BeginTransaction(IsolationLevel.ReadCommitted);
    }

    public DbTransaction BeginTransaction(IsolationLevel level)
    {
      // Without a connection no transaction is started and null is returned, so callers must check
      // the result.
      if (Connection == null)
        return null;
      // Only one transaction at a time; it must be committed or rolled back before another begins.
      if (Transaction != null)
        throw new ApplicationException(S.Get(1, "Attempt to begin a second transaction."));
      Transaction = Connection.BeginTransaction(level);
      return Transaction;
    }

    /// <summary>
    /// Commits the transaction to the database.
    /// </summary>
    public virtual void CommitTransaction()
    {
      if (Transaction == null)
        return;
      Transaction.Commit();
      // The transaction is cleared only after a successful commit; on failure it stays set and
      // blocks a new one.
      this.Transaction = null;
    }

    public virtual void RollBackTransaction()
    {
      if (Transaction == null)
        return;
      Transaction.Rollback();
      this.Transaction = null;
    }

    #endregion
  }

    /// <summary>
    /// 
    /// A simple class for identifying problems with the SQL Kit
    /// 
    /// </summary>
    public class SqlKitException: Exception
    {
      public SqlKitException(string msg)
        : base(msg)
      {
      }
    }
}
