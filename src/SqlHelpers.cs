/*
 * Builds and runs SQL Server commands from pieces the caller supplies. Table names, column lists
 * and WHERE, FROM, TOP and ORDER BY text go into the statement verbatim, while values from the
 * dictionaries and DataTables are bound as SqlParameters named "@" plus the key or column name.
 * Most data operations come in pairs: one takes a connection string and opens and disposes its own
 * SqlConnection, and the other runs on a DbConnection the caller has already opened, cast to
 * SqlConnection. SqlSelect returns each row as a column-name-to-value dictionary, and the GetValue
 * and GetSafeDBValue helpers turn those values back into typed results with defaults. Other
 * helpers query server metadata, back up databases and find local instances through WMI, caching
 * the chosen local server name under shared settings keys.
 */
namespace TELTATRO.SqlKit;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using TELTATRO.CoreKit;

/// <summary>
/// Every member is static and the class keeps no state between calls, so the helpers can be called
/// in any order. The only persisted state is the cached instance names that
/// DetermineLocalExpressName and DetermineLocalServerName write.
/// </summary>
public class SqlHelpers
{
    public enum SqlAuthenticationType
    {
        WindowsAuthentication,
        SqlServerAuthentication
    }

    /// <summary>
    /// The default service ID "MSSQLSERVER" maps to the bare machine name, and a named one such as
    /// "MSSQL$SQLEXPRESS" maps to "MACHINE\SQLEXPRESS", the form a connection string's data source
    /// expects. Comparisons are case-sensitive, any other ID returns null, and a null ID throws
    /// from StartsWith.
    /// </summary>
    public static string GetServerNameFromSystemID(string sqlSystemID)
    {
        string serverName = null;

        if (sqlSystemID == "MSSQLSERVER")
        {
            serverName = Environment.MachineName;
        }
        else if (sqlSystemID.StartsWith("MSSQL$"))
        {
            // Substring strips the "MSSQL$" prefix, so "MSSQL$SQLEXPRESS" leaves "SQLEXPRESS",
            // which is joined to the machine name with a single backslash.
            serverName = string.Format("{0}\\{1}", Environment.MachineName, sqlSystemID.Substring("MSSQL$".Length));
        }

        return serverName;
    }

    /// <summary>
    /// A null username selects integrated Windows security, and password is then ignored; otherwise
    /// both go into the connection string as a SQL login. The edition text that SERVERPROPERTY
    /// reports is checked for the substring "Express Edition". Connection and query failures
    /// propagate as exceptions, and TryIsSqlExpress turns them into false.
    /// </summary>
    public static bool IsSqlExpress(string server, string username, string password)
    {
        bool isExpress = false;

        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
        builder.DataSource = server;
        builder.IntegratedSecurity = (username == null);
        if (username != null)
        {
            builder.UserID = username;
            builder.Password = password;
        }

        using (SqlConnection conn = new SqlConnection(builder.ToString()))
        {
            conn.Open();
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = "SELECT SERVERPROPERTY ('edition')";
                if ((cmd.ExecuteScalar() as string).Contains("Express Edition"))
                {
                    isExpress = true;
                }
            }
        }

        return isExpress;
    }

    /// <summary>
    /// Any exception, including a failed login or an unreachable server, yields false. False
    /// therefore means either "not Express" or "could not tell", and callers that need the
    /// difference call IsSqlExpress.
    /// </summary>
    public static bool TryIsSqlExpress(string server, string username, string password)
    {
        bool isExpress = false;

        try
        {
            isExpress = IsSqlExpress(server, username, password);
        }
        catch (Exception)
        {
            //Let's move on.
        }

        return isExpress;
    }

    public static bool IsLocal(string serverName)
    {
        //It can be localhost, (.), or just the machine name
        string machineName = Environment.MachineName;
        // The machine name is placed into the pattern as regex text, not as an escaped literal.
        Regex r = new Regex(string.Format("^(\\.|{0}(\\.[\\d\\w]+\\.?)*|localhost|127\\.0\\.0\\.1)($|\\\\)", machineName), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        return r.Match(serverName).Success;
    }

    /// <summary>
    /// Always connects with integrated security. The productversion text, such as "8.00.2039" or
    /// "10.50.1600.1", is parsed by System.Version, and only a major part of 8 returns true. Text
    /// that Version cannot parse throws, as do connection failures.
    /// </summary>
    public static bool IsSql2000(string server)
    {
        bool isSql2000 = false;

        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
        builder.DataSource = server;
        builder.IntegratedSecurity = true;

        using (SqlConnection conn = new SqlConnection(builder.ToString()))
        {
            conn.Open();
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = "SELECT SERVERPROPERTY('productversion')";
                Version serverVersion = new Version(cmd.ExecuteScalar() as string);
                if (serverVersion.Major == 8)
                {
                    isSql2000 = true;
                }
            }
        }

        return isSql2000;
    }

    /// <summary>
    /// Convenience overload with no TOP and no ORDER BY; the full overload builds the statement.
    /// </summary>
    public static List<Dictionary<string, object>> SqlSelect(string connectionString, string tableName, string columnsToSelect, string whereClause,
        Dictionary<string, object> whereMap)
    {
        return SqlSelect(connectionString, tableName, columnsToSelect, whereClause, whereMap, null, null);
    }

    /// <summary>
    /// Same shortcut for the overload that runs on the caller's open connection.
    /// </summary>
    public static List<Dictionary<string, object>> SqlSelect(DbConnection conn, string tableName, string columnsToSelect, string whereClause,
        Dictionary<string, object> whereMap)
    {
        return SqlSelect(conn, tableName, columnsToSelect, whereClause, whereMap, null, null);
    }

    public static List<Dictionary<string, object>> SqlSelect(string connectionString, string tableName, string columnsToSelect, string whereClause,
        Dictionary<string, object> whereMap, string topExpression, string orderByColumnName)
    {
        List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();

        using (SqlConnection conn = new SqlConnection(connectionString))
        using (DbCommand cmd = new SqlCommand())
        {
            conn.Open();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;

            var sb = new StringBuilder();
            sb.Append("SELECT");
            if (topExpression!=null)
            {
                sb.AppendFormat(" TOP ({0})", topExpression);
            }
            sb.AppendFormat(" {0} FROM {1}", columnsToSelect, tableName);

            if (whereClause != null)
            {
                sb.AppendFormat(" WHERE {0}", whereClause);
                // whereMap is read only when whereClause is non-null, and it must then be non-null
                // itself. Its keys are written without "@", which is prepended here, and every
                // placeholder in whereClause needs a matching key.
                foreach (KeyValuePair<string, object> pair in whereMap)
                {
                    DbParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    cmd.Parameters.Add(param);
                }
            }

            if (orderByColumnName != null)
            {
                sb.AppendFormat(" ORDER BY {0}", orderByColumnName);
            }

            cmd.CommandText = sb.ToString();

            using (DbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>();
                    // Values come straight from GetValue, so SQL NULL is stored as DBNull.Value
                    // rather than null, and the GetValue helpers below then fall back to their
                    // defaults. Two result columns with the same name make row.Add throw
                    // ArgumentException, so joins need aliases for such columns.
                    for(int i=0; i< reader.FieldCount; i++)
                    {
                        var name = reader.GetName(i);
                        var value = reader.GetValue(i);
                        row.Add(name, value);
                    }
                    results.Add(row);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Works like the connection-string overload, but conn must already be open and must be a
    /// SqlConnection, or the cast throws InvalidCastException; it is left open afterward. The
    /// command is never given a transaction, so SqlClient will not run it while conn has a pending
    /// local SqlTransaction. The same holds for every DbConnection overload below.
    /// </summary>
    public static List<Dictionary<string, object>> SqlSelect(DbConnection conn, string tableName, string columnsToSelect, string whereClause,
        Dictionary<string, object> whereMap, string topExpression, string orderByColumnName)
    {
        List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();

        using (SqlCommand cmd = new SqlCommand())
        {
            cmd.Connection = (SqlConnection)conn;
            cmd.CommandType = CommandType.Text;

            var sb = new StringBuilder();
            sb.Append("SELECT");
            if (topExpression != null)
            {
                sb.AppendFormat(" TOP ({0})", topExpression);
            }
            sb.AppendFormat(" {0} FROM {1}", columnsToSelect, tableName);

            if (whereClause != null)
            {
                sb.AppendFormat(" WHERE {0}", whereClause);
                foreach (KeyValuePair<string, object> pair in whereMap)
                {
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    cmd.Parameters.Add(param);
                }
            }

            if (orderByColumnName != null)
            {
                sb.AppendFormat(" ORDER BY {0}", orderByColumnName);
            }

            cmd.CommandText = sb.ToString();

            using (DbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    Dictionary<string, object> row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var name = reader.GetName(i);
                        var value = reader.GetValue(i);
                        row.Add(name, value);
                    }
                    results.Add(row);
                }
            }
        }

        return results;
    }

    public static int SqlInsert(string connectionString, string tableName, Dictionary<string, object> columnToValueMap)
    {
        int id = 0;

        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            connection.Open();
            using (SqlCommand insertCmd = new SqlCommand())
            {
                insertCmd.Connection = connection;
                insertCmd.CommandType = CommandType.Text;

                var sb = new StringBuilder();
                sb.AppendFormat("INSERT INTO {0} (", tableName);
                var first = true;
                // Both loops walk the same dictionary with the same null filter and no change in
                // between, so the column names and the @ placeholders come out in matching order.
                foreach (string name in columnToValueMap.Keys)
                {
                    if (columnToValueMap[name] != null)
                    {
                        if (first)
                        {
                            first = false;
                            sb.AppendFormat("{0}", name);
                        }
                        else
                        {
                            sb.AppendFormat(", {0}", name);
                        }
                    }
                }
                sb.Append(") VALUES (");
                first = true;
                foreach (KeyValuePair<string, object> pair in columnToValueMap)
                {
                    if (pair.Value != null)
                    {
                        if (first)
                        {
                            first = false;
                            sb.AppendFormat("@{0}", pair.Key);
                        }
                        else
                        {
                            sb.AppendFormat(", @{0}", pair.Key);
                        }
                        SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                        insertCmd.Parameters.Add(param);
                    }
                }
                sb.Append(")");
                // Get the ID of the inserted record: SCOPE_IDENTITY() in the INSERT's own batch
                // returns the identity value this INSERT generated, not one from a row that a
                // trigger inserted, and NULL if the table has none; that NULL becomes 0 through
                // GetValueInt.
                sb.Append("; SELECT SCOPE_IDENTITY()");
                insertCmd.CommandText = sb.ToString();
                // SCOPE_IDENTITY() comes back as a decimal (numeric), which is why GetValueInt has
                // a decimal branch; for example 42M becomes 42.
                id = GetValueInt(insertCmd.ExecuteScalar(), 0);
            }
        }

        return id;
    }

    /// <summary>
    /// Same statement and return value as the connection-string overload, run on the caller's open
    /// SqlConnection.
    /// </summary>
    public static int SqlInsert(DbConnection conn, string tableName, Dictionary<string, object> columnToValueMap)
    {
        int id = 0;

        using (SqlCommand insertCmd = new SqlCommand())
        {
            insertCmd.Connection = (SqlConnection)conn;
            insertCmd.CommandType = CommandType.Text;

            var sb = new StringBuilder();
            sb.AppendFormat("INSERT INTO {0} (", tableName);
            var first = true;
            foreach (string name in columnToValueMap.Keys)
            {
                if (columnToValueMap[name] != null)
                {
                    if (first)
                    {
                        first = false;
                        sb.AppendFormat("{0}", name);
                    }
                    else
                    {
                        sb.AppendFormat(", {0}", name);
                    }
                }
            }
            sb.Append(") VALUES (");
            first = true;
            foreach (KeyValuePair<string, object> pair in columnToValueMap)
            {
                if (pair.Value != null)
                {
                    if (first)
                    {
                        first = false;
                        sb.AppendFormat("@{0}", pair.Key);
                    }
                    else
                    {
                        sb.AppendFormat(", @{0}", pair.Key);
                    }
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    insertCmd.Parameters.Add(param);
                }
            }
            sb.Append(")");
            // Get the ID of the inserted record from the INSERT's own batch.
            sb.Append("; SELECT SCOPE_IDENTITY()");
            insertCmd.CommandText = sb.ToString();
            id = GetValueInt(insertCmd.ExecuteScalar(), 0);
        }

        return id;
    }

    /// <summary>
    /// Inserts every column of dataTable, in the table's column order, by passing all the column
    /// names to the four-argument overload.
    /// </summary>
    public static int SqlInsert(string connectionString, DataTable dataTable, string tableName)
    {
        List<string> colNames = new List<string>();
        foreach(DataColumn col in dataTable.Columns)
        {
            colNames.Add(col.ColumnName);
        }
        return SqlInsert(connectionString, dataTable, tableName, colNames.ToArray());
    }

    /// <summary>
    /// Same column collection, delegated to the overload that uses the caller's connection.
    /// </summary>
    public static int SqlInsert(DbConnection conn, DataTable dataTable, string tableName)
    {
        List<string> colNames = new List<string>();
        foreach (DataColumn col in dataTable.Columns)
        {
            colNames.Add(col.ColumnName);
        }
        return SqlInsert(conn, dataTable, tableName, colNames.ToArray());
    }

    /// <summary>
    /// Sends rows through a SqlDataAdapter. The INSERT placeholders are parameters whose
    /// SourceColumn names the DataTable column, so Update fills them from each row and executes
    /// once for each row in the Added state, returning the number of rows affected. Unchanged rows
    /// are skipped, and a Modified or Deleted row makes Update throw because only an InsertCommand
    /// is set. If conn is closed, Update opens it and closes it again afterward.
    /// </summary>
    public static int SqlInsert(DbConnection conn, DataTable dataTable, string tableName, string[] columns)
    {
        int numChanges = 0;

        using (SqlDataAdapter adapter = new SqlDataAdapter())
        using (SqlCommand commandToBuild = new SqlCommand())
        {
            DataTableMapping mapping = new DataTableMapping();
            mapping.SourceTable = "Table";
            mapping.DataSetTable = tableName;
            adapter.TableMappings.Add(mapping);

            adapter.InsertCommand = commandToBuild;

            adapter.InsertCommand.Connection = (SqlConnection)conn;
            adapter.InsertCommand.CommandType = CommandType.Text;
            var sb = new StringBuilder();
            // Unlike the dictionary overloads, this one wraps table and column names in square
            // brackets, so "dbo.T" becomes the single identifier [dbo.T] rather than schema and
            // table.
            sb.AppendFormat("INSERT INTO [{0}] (", mapping.DataSetTable);

            var first = true;
            foreach (string name in columns)
            {
                if (first)
                {
                    first = false;
                    sb.AppendFormat("[{0}]", name);
                }
                else
                {
                    sb.AppendFormat(", [{0}]", name);
                }

                // Each name gets an identity column mapping and a parameter "@name" with no value
                // of its own; the value comes from the row at execution time.
                mapping.ColumnMappings.Add(name, name);
                SqlParameter param = new SqlParameter();
                param.ParameterName = "@" + name;
                param.SourceColumn = name;
                adapter.InsertCommand.Parameters.Add(param);
            }
            sb.Append(") VALUES (");
            first = true;
            foreach (String name in columns)
            {
                if (first)
                {
                    first = false;
                    sb.AppendFormat("@{0}", name);
                }
                else
                {
                    sb.AppendFormat(", @{0}", name);
                }
            }
            sb.Append(")");
            adapter.InsertCommand.CommandText = sb.ToString();

            numChanges = adapter.Update(dataTable);
        }

        return numChanges;
    }

    /// <summary>
    /// Same as the overload above, but the connection it creates is never opened explicitly:
    /// adapter.Update opens it for the batch and closes it, and the using block disposes it.
    /// </summary>
    public static int SqlInsert(string connectionString, DataTable dataTable, string tableName, string[] columns)
    {
        int numChanges = 0;

        using (SqlConnection connection = new SqlConnection(connectionString))
        using (SqlDataAdapter adapter = new SqlDataAdapter())
        using (SqlCommand commandToBuild = new SqlCommand())
        {

            DataTableMapping mapping = new DataTableMapping();
            mapping.SourceTable = "Table";
            mapping.DataSetTable = tableName;
            adapter.TableMappings.Add(mapping);

            adapter.InsertCommand = commandToBuild;

            adapter.InsertCommand.Connection = connection;
            adapter.InsertCommand.CommandType = CommandType.Text;
            var sb = new StringBuilder();
            sb.AppendFormat("INSERT INTO [{0}] (", mapping.DataSetTable);

            var first = true;
            foreach (string name in columns)
            {
                if (first)
                {
                    first = false;
                    sb.AppendFormat("[{0}]", name);
                }
                else
                {
                    sb.AppendFormat(", [{0}]", name);
                }

                mapping.ColumnMappings.Add(name, name);
                SqlParameter param = new SqlParameter();
                param.ParameterName = "@" + name;
                param.SourceColumn = name;
                adapter.InsertCommand.Parameters.Add(param);
            }
            sb.Append(") VALUES (");
            first = true;
            foreach (string name in columns)
            {
                if (first)
                {
                    first = false;
                    sb.AppendFormat("@{0}", name);
                }
                else
                {
                    sb.AppendFormat(", @{0}", name);
                }
            }
            sb.Append(")");
            adapter.InsertCommand.CommandText = sb.ToString();

            numChanges = adapter.Update(dataTable);
        }

        return numChanges;
    }



    public static int SqlUpdate(string connectionString, string tableName, Dictionary<string, object> columnToValueMap,
        string fromClause, string whereClause, Dictionary<string, object> whereMap)
    {
        int numChanges = 0;

        using (SqlConnection connection = new SqlConnection(connectionString))
        using (SqlCommand cmd = new SqlCommand())
        {
            connection.Open();
            cmd.Connection = connection;
            cmd.CommandType = CommandType.Text;

            var sb = new StringBuilder();
            sb.AppendFormat("UPDATE {0} SET", tableName);
            bool first = true;
            foreach (var pair in columnToValueMap)
            {
                if (pair.Value != null)
                {
                    if (first)
                    {
                        first = false;
                        sb.AppendFormat(" {0} = @{1}", pair.Key, pair.Key);
                    }
                    else
                    {
                        sb.AppendFormat(", {0} = @{1}", pair.Key, pair.Key);
                    }
                }
            }
            // Parameters are added in a separate pass with the same null filter, so exactly the
            // columns named in SET get a value. A key present in both maps would produce two
            // parameters with the same name on one command, so the two maps need distinct keys.
            foreach (KeyValuePair<string, object> pair in columnToValueMap)
            {
                if (pair.Value != null)
                {
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    cmd.Parameters.Add(param);
                }
            }
            // The FROM text after SET allows the T-SQL UPDATE ... FROM form, in which whereClause
            // can refer to joined tables.
            if (fromClause != null)
            {
                sb.AppendFormat(" FROM {0}", fromClause);
            }
            if (whereClause != null)
            {
                sb.AppendFormat(" WHERE {0}", whereClause);
                foreach (KeyValuePair<string, object> pair in whereMap)
                {
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    cmd.Parameters.Add(param);
                }
            }

            cmd.CommandText = sb.ToString();

            numChanges = cmd.ExecuteNonQuery();
        }

        return numChanges;
    }

    /// <summary>
    /// Same statement as the connection-string overload, run on the caller's open SqlConnection.
    /// </summary>
    public static int SqlUpdate(DbConnection conn, string tableName, Dictionary<string, object> columnToValueMap,
        string fromClause, string whereClause, Dictionary<string, object> whereMap)
    {
        int numChanges = 0;

        using (SqlCommand cmd = new SqlCommand())
        {
            cmd.Connection = (SqlConnection)conn;
            cmd.CommandType = CommandType.Text;

            var sb = new StringBuilder();
            sb.AppendFormat("UPDATE {0} SET", tableName);
            bool first = true;
            foreach (var pair in columnToValueMap)
            {
                if (pair.Value != null)
                {
                    if (first)
                    {
                        first = false;
                        sb.AppendFormat(" {0} = @{1}", pair.Key, pair.Key);
                    }
                    else
                    {
                        sb.AppendFormat(", {0} = @{1}", pair.Key, pair.Key);
                    }
                }
            }
            foreach (KeyValuePair<string, object> pair in columnToValueMap)
            {
                if (pair.Value != null)
                {
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    cmd.Parameters.Add(param);
                }
            }
            if (fromClause != null)
            {
                sb.AppendFormat(" FROM {0}", fromClause);
            }
            if (whereClause != null)
            {
                sb.AppendFormat(" WHERE {0}", whereClause);
                foreach (KeyValuePair<string, object> pair in whereMap)
                {
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    cmd.Parameters.Add(param);
                }
            }

            cmd.CommandText = sb.ToString();

            numChanges = cmd.ExecuteNonQuery();
        }

        return numChanges;
    }

    /// <summary>
    /// Sends every row of table through the adapter's UpdateCommand. SET parameters read each row's
    /// value by SourceColumn, while the WHERE parameters carry the fixed values from whereMap, so
    /// each row's UPDATE uses the same WHERE values and only the SET values change. Names in
    /// columns that table lacks are skipped. Returns the total rows affected across all rows.
    /// </summary>
    public static int SqlUpdate(string connectionString, string tableName, DataTable table,
        string fromClause, string whereClause, Dictionary<string, object> whereMap, string[] columns)
    {
        int numChanges = 0;

        // AcceptChanges first moves an Added or Modified row to Unchanged, which SetModified
        // requires. Together they mark each row Modified whatever its prior state, so Update sends
        // the rows to UpdateCommand and never needs an InsertCommand. This changes the row state
        // of the caller's table.
        foreach (DataRow aRow in table.Rows)
        {
            aRow.AcceptChanges();
            aRow.SetModified();
        }


        using (SqlConnection connection = new SqlConnection(connectionString))
        using (SqlCommand commandToBuild = new SqlCommand())
        using (SqlDataAdapter adapter = new SqlDataAdapter())
        {

            connection.Open();
            commandToBuild.Connection = connection;

            DataTableMapping mapping = new DataTableMapping();
            mapping.SourceTable = "Table";
            mapping.DataSetTable = tableName;
            adapter.TableMappings.Add(mapping);

            adapter.UpdateCommand = commandToBuild;

            var sb = new StringBuilder();
            sb.AppendFormat("UPDATE {0} SET", tableName);

            var first = true;
            foreach (string name in columns)
            {
                if (table.Columns.Contains(name))
                {
                    // The separator goes before each column after the first, giving text such as
                    // "SET Name = @Name,  Age = @Age"; the doubled space does not affect parsing.
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    first = false;
                    sb.AppendFormat(" {0} = @{1}", name, name);

                    mapping.ColumnMappings.Add(name, name);
                    SqlParameter param = new SqlParameter();
                    param.ParameterName = "@" + name;
                    param.SourceColumn = name;
                    commandToBuild.Parameters.Add(param);
                }
            }
            if (fromClause != null)
            {
                sb.AppendFormat(" FROM {0}", fromClause);
            }
            if (whereClause != null)
            {
                sb.AppendFormat(" WHERE {0}", whereClause);
                foreach (KeyValuePair<string, object> pair in whereMap)
                {
                    // Avoids adding a second mapping for a where key that is already mapped as a
                    // SET column.
                    if (!mapping.ColumnMappings.Contains(pair.Key))
                    {
                        mapping.ColumnMappings.Add(pair.Key, pair.Key);
                    }
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    commandToBuild.Parameters.Add(param);
                }
            }


            commandToBuild.CommandText = sb.ToString();

            // DbDataAdapter.Update raises DBConcurrencyException when a row's UPDATE affects zero
            // rows, so a WHERE that matches nothing fails instead of returning 0.
            numChanges = adapter.Update(table);
        }

        return numChanges;
    }

    /// <summary>
    /// Builds "DELETE FROM table [FROM fromClause] [WHERE whereClause]", where the second FROM is
    /// the T-SQL join form that lets whereClause filter on other tables. A null whereClause deletes
    /// every row of the table, and the return value is the deleted row count. whereMap follows the
    /// same rules as in SqlSelect.
    /// </summary>
    public static int SqlDelete(string connectionString, string tableName, string fromClause,
        string whereClause, Dictionary<string, object> whereMap)
    {
        int numChanges = 0;

        using (SqlConnection connection = new SqlConnection(connectionString))
        using (SqlCommand cmd = new SqlCommand())
        {
            connection.Open();
            cmd.Connection = connection;
            cmd.CommandType = CommandType.Text;

            var sb = new StringBuilder();
            sb.AppendFormat("DELETE FROM {0}", tableName);
            if (fromClause != null)
            {
                sb.AppendFormat(" FROM {0}", fromClause);
            }
            if (whereClause != null)
            {
                sb.AppendFormat(" WHERE {0}", whereClause);
                foreach (KeyValuePair<string, object> pair in whereMap)
                {
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    cmd.Parameters.Add(param);
                }
            }

            cmd.CommandText = sb.ToString();

            numChanges = cmd.ExecuteNonQuery();
        }

        return numChanges;
    }



    /// <summary>
    /// Same statement, run on the caller's open SqlConnection.
    /// </summary>
    public static int SqlDelete(DbConnection conn, string tableName, string fromClause,
        string whereClause, Dictionary<string, object> whereMap)
    {
        int numChanges = 0;

        using (SqlCommand cmd = new SqlCommand())
        {
            cmd.Connection = (SqlConnection)conn;
            cmd.CommandType = CommandType.Text;

            var sb = new StringBuilder();
            sb.AppendFormat("DELETE FROM {0}", tableName);
            if (fromClause != null)
            {
                sb.AppendFormat(" FROM {0}", fromClause);
            }
            if (whereClause != null)
            {
                sb.AppendFormat(" WHERE {0}", whereClause);
                foreach (KeyValuePair<string, object> pair in whereMap)
                {
                    SqlParameter param = new SqlParameter("@" + pair.Key, pair.Value);
                    cmd.Parameters.Add(param);
                }
            }

            cmd.CommandText = sb.ToString();

            numChanges = cmd.ExecuteNonQuery();
        }

        return numChanges;
    }

    /// <summary>
    /// Returns the value only when it is a string; DBNull, null and any other type, such as an int,
    /// give null. A missing column name throws KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public static string GetValueString(Dictionary<string, object> resultMap, string columnName)
    {
        return GetValueString(resultMap[columnName]);
    }

    public static string GetValueString(object value)
    {
        return value as string;
    }

    /// <summary>
    /// Returns only a boxed bool, which is how a SQL bit column reads; DBNull or any other type
    /// yields defaultValue. A missing key throws KeyNotFoundException.
    /// </summary>
    public static bool GetValueBool(Dictionary<string, object> resultMap, string columnName, bool defaultValue)
    {
        bool val = defaultValue;

        object objectValue = resultMap[columnName];
        if (objectValue is bool)
        {
            val = (bool)objectValue;
        }

        return val;
    }

    public static int GetValueInt(Dictionary<string, object> resultMap, string columnName, int defaultValue)
    {
        return GetValueInt(resultMap[columnName], defaultValue);
    }

    /// <summary>
    /// Accepts int, decimal and byte, which is how SQL int, decimal/numeric and tinyint read. A
    /// decimal is truncated toward zero, so 42.9M gives 42, and one outside the int range throws
    /// OverflowException. long, short, DBNull and null fall back to defaultValue.
    /// </summary>
    public static int GetValueInt(object value, int defaultValue)
    {
        var val = defaultValue;
        if (value is int)
        {
            val = (int)value;
        }
        else if (value is decimal)
        {
            val = (int)((decimal)value);
        }
        else if (value is byte)
        {
            val = (byte)value;
        }
        return val;
    }

    /// <summary>
    /// Accepts only a boxed double, which is how a SQL float column reads. A SQL real arrives as a
    /// Single and, like DBNull, yields defaultValue.
    /// </summary>
    public static double GetValueDouble(Dictionary<string, object> resultMap, string columnName, double defaultValue)
    {
        double val = defaultValue;

        object objectValue = resultMap[columnName];
        if (objectValue is double)
        {
            val = (double)objectValue;
        }

        return val;
    }

    /// <summary>
    /// Missing-type or non-DateTime values, DBNull included, become DateTime.MinValue.
    /// </summary>
    public static DateTime GetValueDateTime(Dictionary<string, object> resultMap, string columnName)
    {
        return GetValueDateTime(resultMap[columnName], DateTime.MinValue);
    }

    public static DateTime GetValueDateTime(object value, DateTime defaultValue)
    {
        DateTime val = defaultValue;
        if (value is DateTime)
        {
            val = (DateTime)value;
        }

        return val;
    }

    /// <summary>
    /// Returns Guid.Empty for DBNull or any non-Guid value; a missing key throws.
    /// </summary>
    public static Guid GetValueGuid(Dictionary<string, object> resultMap, string columnName)
    {
        Guid val = Guid.Empty;
        object objectValue = resultMap[columnName];
        if (objectValue is Guid)
        {
            val = (Guid)objectValue;
        }
        return val;
    }

    public static string CreateInsertCommand(DataTable table)
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendFormat("INSERT INTO [{0}] ", table.TableName);
        sb.AppendLine();
        sb.Append(" ( ");
        foreach (DataColumn col in table.Columns)
        {
            if (col != table.Columns[0])
            {
                sb.Append(", ");
            }
            sb.AppendFormat(" [{0}] ", col.ColumnName);
        }
        sb.AppendLine(" ) ");
        sb.AppendLine(" VALUES ");
        sb.Append(" ( ");
        foreach (DataColumn col in table.Columns)
        {
            if (col != table.Columns[0])
            {
                sb.Append(", ");
            }
            sb.AppendFormat(" @{0} ", col.ColumnName);
        }
        sb.AppendLine(" ) ");

        return sb.ToString();
    }

    /// <summary>
    /// Runs CreateInsertCommand's text once for each row of table, in row order, reusing one
    /// command whose parameters are cleared and rebuilt for every row. The command comes from
    /// conn.CreateCommand, so no SqlConnection cast is needed. Each row is a separate statement, so
    /// an exception stops the loop with the earlier rows already inserted.
    /// </summary>
    public static void Insert(DataTable table, DbConnection conn)
    {
        var cmdText = CreateInsertCommand(table);

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = cmdText;


            foreach (DataRow row in table.Rows)
            {
                cmd.Parameters.Clear();

                foreach (DataColumn col in table.Columns)
                {
                    // A DataRow holds DBNull.Value for an empty cell, and that value is passed on
                    // as the parameter value, which the server receives as NULL.
                    var value = row[col];

                    var param = cmd.CreateParameter();
                    param.ParameterName = col.ColumnName;
                    if (value != null)
                    {
                        param.Value = value;
                    }
                    cmd.Parameters.Add(param);
                }

                cmd.ExecuteNonQuery();
            }

        }

    }

    /// <summary>
    /// Prepares a C# null for writing: with allowNull true it becomes DBNull.Value, otherwise
    /// nullValue is used, so (null, false, 0) gives 0. Non-null values, DBNull included, pass
    /// through unchanged.
    /// </summary>
    public static object ToSafeDBValue(object value, bool allowNull, object nullValue)
    {
        object safeVal;
        if (value == null)
        {
            safeVal = allowNull ? DBNull.Value : nullValue;
        }
        else
        {
            safeVal = value;
        }
        return safeVal;
    }


    /// <summary>
    /// Reverses ToSafeDBValue for reads: DBNull becomes null, and anything else is returned as it
    /// is.
    /// </summary>
    public static object GetSafeDBValue(object value)
    {
        if (value is DBNull)
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// null and DBNull give defaultValue, and so does a value of another type, because no
    /// conversion is attempted: a boxed int 5 read with T as long returns defaultValue rather than
    /// 5.
    /// </summary>
    public static T GetSafeDBValue<T>(object value, T defaultValue)
    {
        if (value == null || value is System.DBNull)
        {
            return defaultValue;
        }

        if (value is T)
        {
            return (T)value;
        }

        return defaultValue;
    }

    /// <summary>
    /// Collapses each run of asterisks into one "%", so "a**b*" becomes "a%b%". Question marks are
    /// left unchanged, as are characters that LIKE already treats as wildcards, such as "%" and
    /// "_".
    /// </summary>
    public static string WildcardToSqlLike(string wildcard)
    {
        var regex = new Regex(@"\*+", RegexOptions.Compiled);
        return regex.Replace(wildcard, "%");
    }

    /// <summary>
    /// db_id returns NULL for an unknown name, which ExecuteScalar reports as DBNull.Value, so any
    /// other result means the database exists. Runs on the caller's open connection.
    /// </summary>
    public static bool DoesDatabaseExist(SqlConnection connection, string databaseName)
    {
        bool result = false;

        using (SqlCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT db_id( @name )";
            SqlParameter param = new SqlParameter("@name", databaseName);
            cmd.Parameters.Add(param);
            result = (cmd.ExecuteScalar() != DBNull.Value);
        }

        return result;
    }

    /// <summary>
    /// sys.database_principals lists only the principals of the connection's current database, so
    /// the answer depends on which database the connection is using. No matching row makes
    /// ExecuteScalar return null, hence the null check alongside the DBNull check.
    /// </summary>
    public static bool DoesUserExist(SqlConnection connection, string username)
    {
        bool result = false;

        using (SqlCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT 1 FROM sys.database_principals WHERE name = @name";
            SqlParameter param = new SqlParameter("@name", username);
            cmd.Parameters.Add(param);
            object obj = cmd.ExecuteScalar();
            result = (obj != null && obj != DBNull.Value);
        }

        return result;
    }

    /// <summary>
    /// Both sides are upper-cased so the match does not depend on the server collation for case.
    /// master..syslogins covers the whole server, unlike the per-database user checks. No row gives
    /// null, which means false.
    /// </summary>
    public static bool DoesLoginExist(SqlConnection connection, string login)
    {
        bool result = false;

        using (SqlCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = "select 1 from master..syslogins WHERE UPPER(name) = @name";
            cmd.CommandType = CommandType.Text;
            SqlParameter param = new SqlParameter("@name", login.ToUpper());
            cmd.Parameters.Add(param);
            result = (cmd.ExecuteScalar() != null);
        }

        return result;
    }

    public static bool DoesDatabaseUserExist(SqlConnection connection, string databaseName, string username)
    {
        bool result = false;

        using (SqlCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = string.Format("SELECT 1 FROM [{0}].dbo.sysusers WHERE name=@username", databaseName?.Replace("]", "]]"));
            SqlParameter param = new SqlParameter("@username", username);
            cmd.Parameters.Add(param);

            object obj = cmd.ExecuteScalar();
            result = (obj != null && obj != DBNull.Value);
        }

        return result;
    }

    /// <summary>
    /// Acts in the connection's current database. DROP USER takes no parameter for the name, so the
    /// name is bracketed with "]" doubled, as in DoesDatabaseUserExist. A user that does not exist
    /// makes ExecuteNonQuery throw a SqlException.
    /// </summary>
    public static void DropDatabaseUser(SqlConnection connection, string username)
    {
        using (SqlCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = string.Format("DROP USER [{0}]", username?.Replace("]", "]]"));
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
        }
    }



    /// <summary>
    /// The base file name is the database name, an underscore, and a timestamp of month, day,
    /// four-digit year and 24-hour time to the second; folderURL.AddFile combines it with "bak"
    /// into the destination. The folder is checked and created by this process, while BACKUP writes
    /// the file from the SQL Server service, so the path must name the same location for both.
    /// BACKUP accepts the database name, destination and backup set name as bound parameters in
    /// place of literals.
    /// </summary>
    public static void BackupDatabase(SqlConnection connection, string databaseName, string backupFolderPath)
    {
        //Make sure the folder exists.
        var folderURL = new Url(backupFolderPath);
        if (!folderURL.DoesDirectoryExist())
        {
            FileSystem.Shared.CreateDirectory(folderURL);
        }

        //Build a good name.
        DateTime now = DateTime.Now;
        string dateSuffix = string.Format("_{0:MMddyyyyHHmmss}", now);
        var filePath = folderURL.AddFile(databaseName + dateSuffix, "bak");

        using (SqlCommand cmd = connection.CreateCommand())
        {
            // NOINIT appends to an existing backup file instead of overwriting it, SKIP bypasses
            // the expiry checks on that file, and STATS = 10 makes the server report progress
            // every ten percent.
            cmd.CommandText = "BACKUP DATABASE @DatabaseName TO  DISK = @BackupDestination WITH NOFORMAT, NOINIT,  NAME = @DatabaseTransactionName, SKIP, NOREWIND, NOUNLOAD,  STATS = 10 ";

            cmd.Parameters.Add("@DatabaseName", SqlDbType.NVarChar).Value = databaseName;
            cmd.Parameters.Add("@BackupDestination", SqlDbType.NVarChar).Value = filePath.ToFileSystemPath();
            cmd.Parameters.Add("@DatabaseTransactionName", SqlDbType.NVarChar).Value = databaseName + "-Full Database Backup";

            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Lists principal names in the connection's current database. GetSafeDBValue maps a NULL name
    /// to an empty string, and empty names are skipped.
    /// </summary>
    public static List<string> GetDatabaseUsers(SqlConnection connection)
    {
        List<string> users = new List<string>();
        using (SqlCommand cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sys.database_principals";
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var name = GetSafeDBValue(reader["name"], string.Empty);
                    if (!string.IsNullOrEmpty(name))
                    {
                        users.Add(name);
                    }
                }
            }
        }
        return users;
    }

    /// <summary>
    /// Queries the SQL Server WMI provider in four namespace variants in turn, collecting an entry
    /// for each returned service that reports its SKUNAME property. A namespace absent on this
    /// machine raises COMException or ManagementException, which skips that namespace. An entry
    /// equal to one already collected, by SqlServerSystemInfo's equality, is not added again. An
    /// empty list means no namespace returned anything.
    /// </summary>
    public static IList<SqlServerSystemInfo> GetSqlServerLocalInstances()
    {
        List<SqlServerSystemInfo> results = new List<SqlServerSystemInfo>();

        string[] namespaces = { @"\\.\root\Microsoft\SqlServer\ComputerManagement", @"\\.\root\Microsoft\SqlServer\ComputerManagement10", @"\\.\root\Microsoft\SqlServer\ComputerManagement11", @"\\.\root\Microsoft\SqlServer\ComputerManagement12" };
        foreach (var wPath in namespaces)
        {
            ManagementScope wScope = new ManagementScope(wPath);
            ObjectQuery oQuery = new ObjectQuery("select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and (ServiceName = 'MSSQLServer' OR ServiceName like 'MSSQL$%') and (PropertyName = 'SKUNAME')");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wScope, oQuery))
            {
                try
                {
                    using (ManagementObjectCollection instances = searcher.Get())
                    {
                        // continue leaves the using block, disposing the collection, and moves on
                        // to the next namespace.
                        if (instances.Count == 0)
                        {
                            continue;
                        }

                        foreach (ManagementObject wmiObj in instances)
                        {
                            var systemInstanceName = wmiObj["ServiceName"].ToString();
                            // serverName is null for any ServiceName that
                            // GetServerNameFromSystemID does not recognize, and that null is
                            // stored as it is.
                            var serverName = GetServerNameFromSystemID(systemInstanceName);
                            SqlServerSystemInfo.SqlServerEditions edition = SqlServerSystemInfo.SqlServerEditions.Unknown;

                            // The edition comes from the SKU name text: "Express Edition" maps to
                            // Express, the Standard, Enterprise and Developer editions all map to
                            // Standard, and anything else stays Unknown.
                            if (wmiObj["PropertyName"].ToString() == "SKUNAME")
                            {
                                string propertyStrvalue = wmiObj["PropertyStrValue"].ToString();
                                if (propertyStrvalue.Contains("Express Edition"))
                                {
                                    edition = SqlServerSystemInfo.SqlServerEditions.Express;
                                }
                                else if (propertyStrvalue.Contains("Standard Edition") || propertyStrvalue.Contains("Enterprise Edition") || propertyStrvalue.Contains("Developer Edition"))
                                {
                                    edition = SqlServerSystemInfo.SqlServerEditions.Standard;
                                }
                            }

                            var sysInfo = new SqlServerSystemInfo(systemInstanceName, serverName, edition);
                            if (!results.Contains(sysInfo))
                            {
                                results.Add(sysInfo);
                            }
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    //Move on.
                }
                catch (ManagementException)
                {
                    //Move on.
                }
            }
        }

        return results;
    }

    /// <summary>
    /// A cached name under "SqlExpress/LocalInstance" is returned without scanning. Otherwise the
    /// first Express instance in GetSqlServerLocalInstances order is cached and returned. No
    /// instances at all throws an ApplicationException built from the S.Get call. If instances
    /// exist but none is Express, the method returns an empty string and caches nothing, so the
    /// next call scans again.
    /// </summary>
    public static String DetermineLocalExpressName()
    {
        var serverName = Registry.SharedTorbeTra.GetString("SqlExpress/LocalInstance", null);

        if (!string.IsNullOrEmpty(serverName))
        {
            return serverName;
        }

        var instances = GetSqlServerLocalInstances();
        if (instances.Count < 1)
        {
            throw new ApplicationException(S.Get(51, "No instances of SQL Server could be found"));
        }

        foreach (var sqlServerSystemInfo in instances)
        {
            if (sqlServerSystemInfo.Edition == SqlServerSystemInfo.SqlServerEditions.Express)
            {
                //We found an Express Edition
                Registry.SharedTorbeTra.Set("SqlExpress/LocalInstance", sqlServerSystemInfo.ServerName);
                return sqlServerSystemInfo.ServerName;
            }
        }

        //If we couldn't find a SQL Express edition
        // then return empty string
        return string.Empty;
    }

    /// <summary>
    /// Unlike DetermineLocalExpressName, this accepts any edition: the first instance found is
    /// cached under the Express or SqlServer key according to its edition, then returned. When no
    /// instance exists, the method returns the S.Get text instead of throwing, so callers receive
    /// that text in place of a server name.
    /// </summary>
    public static String DetermineLocalServerName()
    {
        // The Express key is read first; the SqlServer key is read only as the fallback default of
        // that lookup, so a cached Express name takes precedence over a cached non-Express one.
        var serverName = Registry.SharedTorbeTra.GetString("SqlExpress/LocalInstance", Registry.SharedTorbeTra.GetString("SqlServer/LocalInstance", null));
        if (!string.IsNullOrEmpty(serverName))
        {
            return serverName;
        }

        var instances = GetSqlServerLocalInstances();
        if (instances.Count < 1)
        {
            return S.Get(52, "No local SQL Server instances found");
        }

        var inst = instances[0];

        //We will prefer Express edition, but this is not
        // a requirement.
        if (inst.Edition == SqlServerSystemInfo.SqlServerEditions.Express)
        {
            Registry.SharedTorbeTra.Set("SqlExpress/LocalInstance", inst.ServerName);
        }
        else
        {
            Registry.SharedTorbeTra.Set("SqlServer/LocalInstance", inst.ServerName);
        }

        return inst.ServerName;
    }

    public static bool IsSqlServerExpressAvailable()
    {
        return CheckSqlServerAvailable("Express Edition");
    }

    /// <summary>
    /// Each edition runs its own namespace scan, and || stops at the first edition found, so up to
    /// three scans of four namespaces run when none is installed.
    /// </summary>
    public static bool IsSqlServerAvailable()
    {
        return CheckSqlServerAvailable("Standard Edition") || CheckSqlServerAvailable("Enterprise Edition") || CheckSqlServerAvailable("Developer Edition");
    }

    /// <summary>
    /// Either GlobalVariables flag makes every availability check return false, including the
    /// checks for the Standard, Enterprise and Developer editions. The namespaces are tried from
    /// ComputerManagement12 down to the unnumbered one, stopping at the first that reports a match,
    /// so at most four WMI queries run for each edition asked.
    /// </summary>
    private static bool CheckSqlServerAvailable(string edition)
    {
        if (GlobalVariables.DisableSQLServerExpress || GlobalVariables.DisableAllSQLServers)
        {
            return false;
        }

        if (CheckSqlServerWithNamespace(edition, @"\\.\root\Microsoft\SqlServer\ComputerManagement12"))
        {
            return true;
        }

        if (CheckSqlServerWithNamespace(edition, @"\\.\root\Microsoft\SqlServer\ComputerManagement11"))
        {
            return true;
        }

        if (CheckSqlServerWithNamespace(edition, @"\\.\root\Microsoft\SqlServer\ComputerManagement10"))
        {
            return true;
        }

        return CheckSqlServerWithNamespace(edition, @"\\.\root\Microsoft\SqlServer\ComputerManagement");
    }

    /// <summary>
    /// A namespace that does not exist, or a WMI failure, returns false instead of throwing.
    /// </summary>
    private static bool CheckSqlServerWithNamespace(string edition, string wmiNamespace)
    {
        bool result = false;

        ManagementScope wScope = new ManagementScope(wmiNamespace);
        ObjectQuery oQuery = new ObjectQuery("select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and (ServiceName = 'MSSQLServer' OR ServiceName like 'MSSQL$%') and (PropertyName = 'SKUNAME')");
        using (var searcher = new ManagementObjectSearcher(wScope, oQuery))
        {
            try
            {
                using (ManagementObjectCollection instances = searcher.Get())
                {
                    if (instances.Count == 0)
                    {
                        return false;
                    }

                    // The collection counted above is enumerated, so the WMI query runs once.
                    foreach (ManagementObject wmiObj in instances)
                    {
                        if (wmiObj["PropertyName"].ToString() == "SKUNAME")
                        {
                            var propstr = wmiObj["PropertyStrValue"].ToString();
                            var editions = new StringList(edition, ' ', false);
                            // The match succeeds when the SKU text contains edition whole, or when
                            // TrueForAll finds every entry of the StringList built from edition
                            // with a space separator inside the SKU text.
                            result = propstr.Contains(edition) || editions.TrueForAll(a => propstr.Contains(a));
                        }
                    }

                    if (result)
                    {
                        return true;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            catch (ManagementException)
            {
                return false;
            }
        }

        return false;
    }


}
