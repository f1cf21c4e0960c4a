/*
 * Wraps one SqlConnection to a SQL Server instance for administrative work: reading and changing
 * server options, creating, attaching, detaching and dropping databases, and provisioning Windows
 * logins, database users and role membership. Either constructor stores the settings in fields,
 * and Connect turns them into a connection string and opens mConnection. Most instance methods
 * throw SqlKitException "Not connected" while mConnection is null. Scripts are built by formatting
 * the static templates with names escaped by QuoteIdentifier or QuoteLiteral, then run through
 * ExecuteSqlNonQuery, which strips GO separators so each template runs as one batch. Static
 * helpers open a short-lived instance for a single call, and Dispose releases the connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using TELTATRO.CoreKit;
using System.Data.Sql;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Registry = Microsoft.Win32.Registry;
using System.Data.Common;

namespace TELTATRO.SqlKit 
{
    public class ServerRawSqlWrapper : Controller, IDisposable
    {
        /// <summary>
        /// Null until Connect succeeds and again after Clear. DropDatabase, AttachDatabase,
        /// DetachDatabase and CheckTableExists change its current database in place and switch back
        /// afterwards.
        /// </summary>
        protected SqlConnection mConnection;

        /// <summary>
        /// When true, Connect uses Windows authentication and ignores Username and Password.
        /// </summary>
        public bool IntegratedSecurity
        {
            get { return mIntegratedSecurity; }
            set { mIntegratedSecurity = value; }
        }

        /// <summary>
        /// Connect uses this only when IntegratedSecurity is false and the value is not null.
        /// </summary>
        public string Username
        {
            get { return mUsername; }
            set { mUsername = value; }
        }

        public string Password
        {
            get { return mPassword; }
            set { mPassword = value; }
        }


        /// <summary>
        /// Connect timeout in seconds, copied into the connection string by Connect.
        /// </summary>
        public int Timeout
        {
            get { return mTimeout; }
            set { mTimeout = value; }
        }



        private string mUsername;
        private string mPassword;

        /// <summary>
        /// Without the builder constructor, these defaults apply: Windows authentication, a local
        /// named instance and a 10 second timeout.
        /// </summary>
        private bool mIntegratedSecurity = true;
        private string mServerName = ".\\SQLEXPRESS";
        private int mTimeout = 10;


        /// <summary>
        /// Reads the run_value column of the first row that sp_configure returns, so the getter
        /// reports the value in effect; it is true only when that value equals 1.
        /// </summary>
        public bool ClrEnabled
        {
            get
            {
                bool clr = false;
                if (mConnection == null)
                {
                    throw new SqlKitException(S.Get(3, "Not connected"));
                }

                using (SqlCommand cmdClrEnabled = mConnection.CreateCommand())
                {
                    cmdClrEnabled.CommandText = "sp_configure 'clr enabled'";
                    using (SqlDataReader reader = cmdClrEnabled.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Columns are matched by name, not position; if no run_value column is
                            // present the result stays false.
                            for (int i=0; i < reader.FieldCount; i++)
                            {
                                if (reader.GetName(i) == "run_value")
                                {
                                    clr = (reader.GetInt32(i) == 1);
                                }
                            }
                        }
                    }
                }
                return clr;
            }
            // Turns on show advanced options and applies it with RECONFIGURE, then sets clr
            // enabled to 1 or 0 and applies that with a second RECONFIGURE, so the getter's
            // run_value shows the change at once. Show advanced options is left at 1.
            set
            {
                if (mConnection == null)
                {
                    throw new SqlKitException(S.Get(3, "Not connected"));
                }

                using (SqlCommand cmdShowAdvanced = mConnection.CreateCommand())
                {
                    cmdShowAdvanced.CommandText = "sp_configure 'show advanced options', 1";
                    cmdShowAdvanced.ExecuteNonQuery();
                }
                using (SqlCommand cmdReconfigure = mConnection.CreateCommand())
                {
                    cmdReconfigure.CommandText = "RECONFIGURE";
                    cmdReconfigure.ExecuteNonQuery();
                }

                using (SqlCommand cmdClrEnabled = mConnection.CreateCommand())
                {
                    cmdClrEnabled.CommandText = string.Format(
                        "sp_configure 'clr enabled', {0}", value? "1": "0");
                    cmdClrEnabled.ExecuteNonQuery();
                }
                using (SqlCommand cmdReconfigure = mConnection.CreateCommand())
                {
                    cmdReconfigure.CommandText = "RECONFIGURE";
                    cmdReconfigure.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Uses the same run_value lookup as ClrEnabled, for the user instances option.
        /// </summary>
        public bool UserInstancesEnabled
        {
            get
            {
                bool enabled = false;
                if (mConnection == null)
                {
                    throw new SqlKitException(S.Get(3, "Not connected"));
                }

                using (SqlCommand cmdUserInstances = mConnection.CreateCommand())
                {
                    cmdUserInstances.CommandText = "sp_configure 'user instances enabled'";
                    using (SqlDataReader reader = cmdUserInstances.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                if (reader.GetName(i) == "run_value")
                                {
                                    enabled = (reader.GetInt32(i) == 1);
                                }
                            }
                        }
                    }
                }
                return enabled;
            }
            // Unlike the ClrEnabled setter, this does not turn on show advanced options first; it
            // sets the option and runs RECONFIGURE once.
            set
            {
                if (mConnection == null)
                {
                    throw new SqlKitException(S.Get(3, "Not connected"));
                }

                using (SqlCommand cmdUserInstances = mConnection.CreateCommand())
                {
                    cmdUserInstances.CommandText = string.Format(
                        "sp_configure 'user instances enabled', {0}", value ? "1" : "0");
                    cmdUserInstances.ExecuteNonQuery();
                }
                using (SqlCommand cmdReconfigure = mConnection.CreateCommand())
                {
                    cmdReconfigure.CommandText = "RECONFIGURE";
                    cmdReconfigure.ExecuteNonQuery();
                }

            }
        }

        /// <summary>
        /// Fixed by the constructor; Connect uses it and so does CreateDatabase for its locality
        /// check.
        /// </summary>
        public string ServerName
        {
            get { return mServerName; }
        }

        /// <summary>
        /// Exposes the live connection, which is null when not connected, so callers can run their
        /// own commands on it.
        /// </summary>
        public SqlConnection Connection
        {
            get { return mConnection; }
        }
        /// <summary>
        /// Token that ExecuteSqlNonQuery(IUrl, string) replaces with the target database name in
        /// script files.
        /// </summary>
        public static readonly string smDummyDatabaseName = "%%%DATABASE_NAME%%%";
        /// <summary>
        /// {0} is the database name inside literals, {2} the same name inside brackets, and {1} the
        /// data folder without a trailing backslash; for dir C:\Data and name Shop the primary file
        /// becomes C:\Data\Shop.mdf.
        /// </summary>
        private static readonly string smCreateDatabaseScript =
@"
USE [master]
GO
CREATE DATABASE [{2}] ON  PRIMARY 
( NAME = N'{0}', FILENAME = N'{1}\{0}.mdf' , MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB ), 
 FILEGROUP [SECONDARY] 
( NAME = N'{0}_Data1', FILENAME = N'{1}\{0}_Data1.ndf' , SIZE = 1024KB , MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB ), 
( NAME = N'{0}_Data2', FILENAME = N'{1}\{0}_Data2.ndf' , SIZE = 1024KB , MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB ), 
( NAME = N'{0}_Data3', FILENAME = N'{1}\{0}_Data3.ndf' , SIZE = 1024KB , MAXSIZE = UNLIMITED, FILEGROWTH = 1024KB )
 LOG ON 
( NAME = N'{0}_Log', FILENAME = N'{1}\{0}_Log.ldf' , SIZE = 1024KB , MAXSIZE = 2048GB , FILEGROWTH = 10%)
GO
EXEC dbo.sp_dbcmptlevel @dbname=N'{0}', @new_cmptlevel=100
GO
IF (1 = FULLTEXTSERVICEPROPERTY('IsFullTextInstalled'))
begin
EXEC [{2}].[dbo].[sp_fulltext_database] @action = 'enable'
end
GO
";
        /// <summary>
        /// Formatted with only the bracket-escaped database name as {0}. ExecuteSqlNonQuery removes
        /// the GO separators before sending the text as one batch, and CreateDatabase ignores any
        /// failure from this script.
        /// </summary>
        private static readonly string smAlterDbScript =
@"
ALTER DATABASE [{0}] SET ANSI_NULL_DEFAULT OFF
GO
ALTER DATABASE [{0}] SET ANSI_NULLS OFF
GO
ALTER DATABASE [{0}] SET ANSI_PADDING OFF
GO
ALTER DATABASE [{0}] SET ANSI_WARNINGS OFF
GO
ALTER DATABASE [{0}] SET ARITHABORT OFF
GO
ALTER DATABASE [{0}] SET AUTO_CLOSE OFF
GO
ALTER DATABASE [{0}] SET AUTO_CREATE_STATISTICS ON
GO
ALTER DATABASE [{0}] SET AUTO_SHRINK OFF
GO
ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS ON
GO
ALTER DATABASE [{0}] SET CURSOR_CLOSE_ON_COMMIT OFF
GO
ALTER DATABASE [{0}] SET CURSOR_DEFAULT  GLOBAL
GO
ALTER DATABASE [{0}] SET CONCAT_NULL_YIELDS_NULL OFF
GO
ALTER DATABASE [{0}] SET NUMERIC_ROUNDABORT OFF
GO
ALTER DATABASE [{0}] SET QUOTED_IDENTIFIER OFF
GO
ALTER DATABASE [{0}] SET RECURSIVE_TRIGGERS OFF
GO
ALTER DATABASE [{0}] SET  DISABLE_BROKER
GO
ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS_ASYNC OFF
GO
ALTER DATABASE [{0}] SET DATE_CORRELATION_OPTIMIZATION OFF
GO
ALTER DATABASE [{0}] SET TRUSTWORTHY OFF
GO
ALTER DATABASE [{0}] SET ALLOW_SNAPSHOT_ISOLATION OFF
GO
ALTER DATABASE [{0}] SET PARAMETERIZATION SIMPLE
GO
ALTER DATABASE [{0}] SET READ_COMMITTED_SNAPSHOT OFF
GO
ALTER DATABASE [{0}] SET  READ_WRITE
GO
ALTER DATABASE [{0}] SET RECOVERY FULL
GO
ALTER DATABASE [{0}] SET  MULTI_USER
GO
ALTER DATABASE [{0}] SET PAGE_VERIFY CHECKSUM
GO
ALTER DATABASE [{0}] SET DB_CHAINING OFF
GO";


        /// <summary>
        /// {0} is a bracket-escaped Windows account name, and the new login defaults to master.
        /// </summary>
        private static readonly string smCreateLoginScript =
@"
USE [master]
GO
CREATE LOGIN [{0}] FROM WINDOWS WITH DEFAULT_DATABASE=[master]
GO
";
        /// <summary>
        /// {0} is the database and {1} the login; the user gets the same name as its login.
        /// </summary>
        private static readonly string smCreateUserScript = 
@"
USE [{0}]
GO
CREATE USER [{1}] FOR LOGIN [{1}]
GO
";
        /// <summary>
        /// {2} is the role and {1} the member, both inside N'' literals, so AddUserToRole passes
        /// them through QuoteLiteral; {0} is bracketed.
        /// </summary>
        private static readonly string smAddUserToRoleScript =
@"
USE [{0}]
GO
EXEC sp_addrolemember N'{2}', N'{1}'
GO
";
        /// <summary>
        /// Returns a single 1 when the login row exists and no row otherwise, so ExecuteSqlScalar
        /// yields null for a missing login.
        /// </summary>
        private static readonly string smCheckLoginExistsScript =
@"SELECT 1 FROM master.dbo.syslogins WHERE name='{0}'";
        /// <summary>
        /// {0} is the bracketed database and {1} the literal user name; as in the login check, no
        /// row means null from ExecuteScalar.
        /// </summary>
        private static readonly string smCheckUserExistsScript =
@"SELECT 1 FROM [{0}].dbo.sysusers WHERE name='{1}'";
        /// <summary>
        /// Keeps the field defaults for authentication and timeout; only the server name changes.
        /// </summary>
        public ServerRawSqlWrapper(string serverName) 
        {
            mServerName = serverName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerRawSqlWrapper"/> class.
        /// </summary>
        /// <param name="builder">The builder.</param>
        public ServerRawSqlWrapper(SqlConnectionStringBuilder builder)
        {
            // Copies the builder's settings so a later Connect rebuilds an equivalent connection
            // string. The builder's initial catalog is not carried over.
            mServerName = builder.DataSource;
            mTimeout = builder.ConnectTimeout;
            mIntegratedSecurity = builder.IntegratedSecurity;
            mUsername = builder.UserID;
            mPassword = builder.Password;

        }
        /// <summary>
        /// Verifies credentials to log onto a database.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        public static bool VerifyLogin(string server, string userName, string password)
        {
            // Returns true only when Connect succeeds. A SqlException numbered 18456 yields false,
            // any other SqlException is rethrown, and other exceptions propagate. The
            // DatabaseWrapper, built with a null database argument, is disposed in every case.
            bool success = false;
            using (DatabaseWrapper wrapper = new DatabaseWrapper(
                server, null, userName, password))
            {
                try
                {
                    wrapper.Connect();
                    success = true;
                }
                catch (SqlException ex)
                {
                    if (ex.Number != 18456)
                    {
                        throw;
                    }
                }
            }
            return success;
        }
        /// <summary>
        /// Drops the specified database.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="databaseName">Name of the database.</param>
        public static void DropDatabase(string serverName, string databaseName)
        {
            using (ServerRawSqlWrapper wrapper = new ServerRawSqlWrapper(
                serverName))
            {
                wrapper.Connect();
                wrapper.DropDatabase(databaseName);
            }
        }

        /// <summary>
        /// Drops the database if exists.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="databaseName">Name of the database.</param>
        public static void DropDatabaseIfExists(string serverName, string databaseName)
        {
            using (ServerRawSqlWrapper wrapper = new ServerRawSqlWrapper(
                        serverName))
            {
                wrapper.Connect();
                wrapper.DropDatabaseIfExists(databaseName);
            }
        }


        /// <summary>
        /// Connects this instance.
        /// </summary>
        public void Connect() 
        {
            // Builds a fresh connection string from the fields on each call. With
            // IntegratedSecurity false and Username null, neither integrated security nor
            // credentials are set.
            SqlConnectionStringBuilder builder =
                new SqlConnectionStringBuilder();
            builder.DataSource = mServerName;
            builder.ConnectTimeout = mTimeout;
            if (mIntegratedSecurity)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                if (mUsername != null)
                {
                    builder.UserID = mUsername;
                    builder.Password = mPassword;
                }
            }

            // The opened connection replaces mConnection, and the null checks in the other methods
            // depend on this assignment.
            mConnection = new SqlConnection(builder.ToString());
            mConnection.Open();
        }
        /// <summary>
        /// Connect without throwing an exception.
        /// </summary>
        /// <returns>If the connection was successful</returns>
        public bool TryConnect()
        {
            // Any exception from Connect, not only SqlException, is stored in
            // ExecContext.LastException and turned into false.
            try { Connect(); }
            catch (Exception err)
            {
                ExecContext.LastException = err;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Executes the SQL non query.
        /// </summary>
        /// <param name="sqlStatement">The SQL statement.</param>
        /// <returns>-1 if the statement was successfully executed.</returns>
        public int ExecuteSqlNonQuery(string sqlStatement)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }
            // Every whole word GO, in any letter case, is deleted wherever it appears, so USE
            // [master], GO, CREATE LOGIN becomes USE [master], CREATE LOGIN in one command. A USE
            // inside the script therefore also changes the connection's current database after the
            // call.
            Regex regex = new Regex(@"(?<=\b)GO\b", RegexOptions.IgnoreCase);
            string statement = regex.Replace(sqlStatement, string.Empty);

            using (SqlCommand cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = statement;
                // Returns the affected-row count SQL Server reports for the whole batch, or -1
                // when the batch holds only statements that report no count.
                return cmd.ExecuteNonQuery();
                
            }
        }

        /// <summary>
        /// Executes the SQL non query from a script, substituting the
        /// given database name where the database name placeholder exists.
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="databaseName">Name of the database.</param>
        public void ExecuteSqlNonQuery(IUrl script, string databaseName)
        {
            // Reads the whole file at the IUrl's file-system path and replaces every occurrence of
            // smDummyDatabaseName with databaseName exactly as given. The text then runs through
            // the GO-stripping overload.
            using (StreamReader reader = new StreamReader(
                script.ToFileSystemPath()))
            {
                string sql = reader.ReadToEnd();
                sql = sql.Replace(smDummyDatabaseName, databaseName);
                ExecuteSqlNonQuery(sql);
            }
        }

        /// <summary>
        /// Applies the same connection check and GO removal as ExecuteSqlNonQuery. It returns the
        /// first column of the first row, null when there are no rows, and DBNull.Value when that
        /// cell is NULL.
        /// </summary>
        public object ExecuteSqlScalar(string sqlStatement)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }
            Regex regex = new Regex(@"(?<=\b)GO\b", RegexOptions.IgnoreCase);
            string statement = regex.Replace(sqlStatement, string.Empty);

            using (SqlCommand cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = statement;
                return cmd.ExecuteScalar();

            }
        }
        /// <summary>
        /// Creates the database.
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        public void CreateDatabase(string databaseName, 
            IUrl folder)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            // A null folder is replaced by master's data folder from GetDefaultDataPath, which
            // ends in a backslash.
            if (folder == null)
            {
                folder = GetDefaultDataPath();
            }
            // Directory creation is attempted only when SqlHelpers.IsLocal reports the server name
            // as local; for other servers the folder is passed on unchecked.
            if (SqlHelpers.IsLocal(this.ServerName))
            {
                if (!folder.DoesDirectoryExist())
                {
                    FileSystem.Shared.CreateDirectory(folder);
                }
            }

            string dir = folder.ToFileSystemPath();
            // Drops one trailing backslash so the template's separator is not doubled;
            // GetDefaultDataPath's C:\SQL\DATA\ becomes C:\SQL\DATA.
            if (dir.Length > 0 && dir[dir.Length - 1] == '\\')
            {
                // remove extra slash
                dir = dir.Substring(0, dir.Length - 1);
            }

            // The name appears both inside N'' literals and inside brackets, so it is escaped two
            // ways: O'Hare] becomes O''Hare] for {0} and O'Hare]] for {2}. The folder goes through
            // QuoteLiteral because it sits in FILENAME literals.
            string sql = string.Format(smCreateDatabaseScript,
                QuoteLiteral(databaseName), QuoteLiteral(dir), QuoteIdentifier(databaseName));
            ExecuteSqlNonQuery(sql);
            // Any failure from the option script is swallowed, so CreateDatabase returns normally
            // once the database itself exists, even if some options were not applied.
            try
            {
                sql = string.Format(smAlterDbScript, QuoteIdentifier(databaseName), dir);
                ExecuteSqlNonQuery(sql);
            }
            catch
            {
                // don't throw some exception about element not marked for recovery because file is corrupt.
            }

        }

        /// <summary>
        /// Gets the database list.
        /// </summary>
        /// <value>The database list.</value>
        public IList<string> GetDatabaseList()
        {
            // Names come from the first column of sp_databases, and AddUnique keeps each name
            // once.
            StringList list = new StringList();
            using (DbCommand cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = "EXEC sp_databases";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (true)
                    {
                        // A SqlException raised while reading a row is swallowed and the loop
                        // tries the next Read. The loop ends only when Read returns false.
                        try
                        {
                            if (!reader.Read())
                                break;
                            list.AddUnique(reader.GetString(0));
                        }
                        catch (SqlException /*expected exception*/)
                        {
                            // swallow it.
                        }

                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Checks if the database exists.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public bool CheckDatabaseExists(string name)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            bool result = false;
            using (SqlCommand cmd = mConnection.CreateCommand())
            {
                // db_id yields NULL for an unknown name, which ExecuteScalar returns as
                // DBNull.Value, so any other result means the database exists. The name is sent as
                // a parameter and needs no escaping.
                cmd.CommandText = "SELECT db_id( @name )";
                SqlParameter parameter = new SqlParameter("@name", name);
                cmd.Parameters.Add(parameter);
                result = cmd.ExecuteScalar() != DBNull.Value;
            }
            return result;
        }


        public bool CheckTableExists(string databaseName, string name)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            bool result = false;
            // The connection moves to databaseName because sysobjects is per database, and it
            // moves back to the original database after the query.
            string originalDb = mConnection.Database;
            mConnection.ChangeDatabase(databaseName);
            using (SqlCommand cmd = mConnection.CreateCommand())
            {
                // xtype 'U' limits the match to user tables, so a view or procedure with the same
                // name yields false.
                string sql = @"
SELECT     1 AS Expr1
FROM         sys.sysobjects
WHERE     (name = @name) AND (xtype = 'U')
";
                cmd.CommandText = sql;
                SqlParameter parameter = new SqlParameter("@name", name);
                cmd.Parameters.Add(parameter);
                // -1 is the fallback handed to SqlHelpers.GetSafeDBValue; the query's 1 differs
                // from it, so any row found gives true.
                result = SqlHelpers.GetSafeDBValue<int>(cmd.ExecuteScalar(), -1) != -1;
            }
            mConnection.ChangeDatabase(originalDb);
            return result;
        }


        /// <summary>
        /// Gets the default data path.
        /// </summary>
        /// <returns></returns>
        public IUrl GetDefaultDataPath()
        {
             
            // Takes the physical path of master's primary file (database 1, file 1) and cuts it
            // just before master.mdf, found case-insensitively through LOWER. For example,
            // C:\SQL\DATA\master.mdf gives C:\SQL\DATA\ with the trailing backslash kept.
            string address = (string)this.ExecuteSqlScalar(
@"
SELECT     SUBSTRING(physical_name, 1, CHARINDEX(N'master.mdf', LOWER(physical_name)) - 1) 
FROM         sys.master_files
WHERE     (database_id = 1) AND (file_id = 1)
");
            if (string.IsNullOrEmpty(address))
            {
            // When the first query returns null or empty, this fallback reads sys.database_files
            // of the connection's current database for a file named master.
            address = (string)this.ExecuteSqlScalar(
@"
SELECT SUBSTRING(physical_name, 1, CHARINDEX(N'master.mdf', LOWER(physical_name)) - 1) 
FROM sys.database_files 
WHERE name = 'master'
");

            }
            if (string.IsNullOrEmpty(address))
            {
                throw new SqlKitException(S.Get(53, "Couldn't retrieve default data path."));
            }
            // The path is wrapped as a relative-or-absolute Url; CreateDatabase converts it back
            // with ToFileSystemPath.
            return new Url(address,
                UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// Aquires the login.
        /// Checks if the login exists, and if not, adds it.
        /// </summary>
        /// <param name="login">The login.</param>
        public void AcquireLogin(string login)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            // Check and create run as separate commands; the login is created only when
            // CheckLoginExists finds no row.
            if (!CheckLoginExists(login))
            {
                CreateLogin(login);
            }
        }

        /// <summary>
        /// Creates the login.
        /// </summary>
        /// <param name="login">The login.</param>
        public void CreateLogin(string login)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            // The account name is bracket-escaped, so DOMAIN\svc]x becomes DOMAIN\svc]]x. The
            // script's USE leaves the connection in master afterwards.
            string sql = string.Format(smCreateLoginScript, QuoteIdentifier(login));
            ExecuteSqlNonQuery(sql);
        }

        public bool CheckLoginExists(string login)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            // The name sits inside quotes, so it is literal-escaped; a non-null scalar means
            // syslogins has a row for it.
            string sql = string.Format(smCheckLoginExistsScript, QuoteLiteral(login));
            return ExecuteSqlScalar(sql) != null;

        }

        /// <summary>
        /// Aquires the user.
        /// Checks if the user exists, and if not, adds it.
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="username">The username.</param>
        public void AcquireUser(string databaseName, string username)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            // Creates the user only when sysusers in databaseName has no row with that name.
            // CREATE USER FOR LOGIN needs a login of the same name, which AcquireLogin can supply.
            if (!CheckUserExists(databaseName, username))
            {
                CreateUser(databaseName, username);
            }
        }

        public bool CheckUserExists(string databaseName, string username)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }
            string sql = string.Format(smCheckUserExistsScript, QuoteIdentifier(databaseName), QuoteLiteral(username));
            return ExecuteSqlScalar(sql) != null;
        }
        /// <summary>
        /// Creates the user.
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="username">The username.</param>
        public void CreateUser(string databaseName, string username)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            // Both names are bracketed here, and the script's USE leaves the connection on
            // databaseName after the call.
            string sql = string.Format(smCreateUserScript, QuoteIdentifier(databaseName), QuoteIdentifier(username));
            ExecuteSqlNonQuery(sql);
        }

        /// <summary>
        /// Adds the user to role.
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="username">The username.</param>
        /// <param name="roleName">Name of the role.</param>
        public void AddUserToRole(string databaseName, string username, string roleName)
        {
            if (mConnection == null)
            {
                throw new SqlKitException(S.Get(3, "Not connected"));
            }

            // Arguments follow the template's order: sp_addrolemember receives the role first,
            // then the member.
            string sql = string.Format(smAddUserToRoleScript, QuoteIdentifier(databaseName), 
                QuoteLiteral(username), QuoteLiteral(roleName));
            ExecuteSqlNonQuery(sql);
        }

        /// <summary>
        /// Drops the database.
        /// </summary>
        /// <param name="name">Name of the database.</param>
        public void DropDatabase(string name)
        {
            // switch to master database.
            string oldDatabase = mConnection.Database;
            // Moving to master first is needed because SQL Server refuses to drop the database the
            // connection is using.
            mConnection.ChangeDatabase("master");

            StringBuilder sb = new StringBuilder();
            // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions and rolls back their
            // open transactions, so they cannot block DROP DATABASE. All three statements run as
            // one batch.
            sb.AppendFormat(
@"ALTER DATABASE [{0}] SET  SINGLE_USER WITH ROLLBACK IMMEDIATE", QuoteIdentifier(name));
            sb.AppendLine();

            sb.AppendFormat(
@"ALTER DATABASE [{0}] SET  SINGLE_USER ", QuoteIdentifier(name));
            sb.AppendLine();
  
            sb.AppendFormat(
"DROP DATABASE [{0}]", QuoteIdentifier(name));
            string script = sb.ToString();

            using (SqlCommand cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
            }

            // If the dropped database was the current one it no longer exists, so the connection
            // stays in master.
            if (name != oldDatabase)
            {
                // return back to the user's current database.
                mConnection.ChangeDatabase(oldDatabase);
            }
        }

        /// <summary>
        /// Attaches the database.
        /// </summary>
        /// <param name="dbName">Name of the database.</param>
        /// <param name="sc">The database files.</param>
        public void AttachDatabase(string dbName, IEnumerable<string> sc)
        {
            // switch to master database.
            string oldDatabase = mConnection.Database;
            // Switches to master as DropDatabase does, and switches back afterwards unless dbName
            // was the current database.
            mConnection.ChangeDatabase("master");

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(
@"EXEC [master].[dbo].sp_attach_db @dbname = N'{0}'", QuoteLiteral(dbName));
            int fileNumber = 1;
            // Files are numbered in enumeration order: a.mdf then a_log.ldf give , @filename1 =
            // N'a.mdf', @filename2 = N'a_log.ldf'.
            foreach (var s in sc)
            {
            sb.AppendFormat(
", @filename{0} = N'{1}'", fileNumber++, QuoteLiteral(s));               
            }

            string script = sb.ToString();

            using (SqlCommand cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
            }

            if (dbName != oldDatabase)
            {
                // return back to the user's current database.
                mConnection.ChangeDatabase(oldDatabase);
            }
        }


        /// <summary>
        /// Detaches the database.
        /// </summary>
        /// <param name="name">Name of the database.</param>
        public void DetachDatabase(string name)
        {
            // switch to master database.
            string oldDatabase = mConnection.Database;
            // Other sessions are forced off with ROLLBACK IMMEDIATE before sp_detach_db runs. The
            // name is bracket-escaped for ALTER and literal-escaped for the procedure.
            mConnection.ChangeDatabase("master");

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(
@"ALTER DATABASE [{0}] SET  SINGLE_USER WITH ROLLBACK IMMEDIATE", QuoteIdentifier(name));
            sb.AppendLine();

            sb.AppendFormat(
@"EXEC [master].[dbo].sp_detach_db @dbname = N'{0}'", QuoteLiteral(name));
            string script = sb.ToString();

            using (SqlCommand cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
            }

            // Skipped when the detached database was the current one, since there is no longer
            // anything to switch back to.
            if (name != oldDatabase)
            {
                // return back to the user's current database.
                mConnection.ChangeDatabase(oldDatabase);
            }
        }
        /// <summary>
        /// Drops the database if exists.
        /// </summary>
        /// <param name="name">Name of the database.</param>
        public void DropDatabaseIfExists(string name)
        {
            // db_id is checked first, so a missing database returns quietly instead of reaching
            // DropDatabase.
            if (!CheckDatabaseExists(name))
            {
                return;
            }
            this.DropDatabase(name);
        }

        /// <summary>
        /// Doubles each closing bracket so a name can sit inside [...]: a]b becomes a]]b. Null
        /// passes through and string.Format renders it as empty.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles each single quote for use inside '...' or N'...': O'Hare becomes O''Hare. Null
        /// likewise formats as empty.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Disposes and nulls the connection; after that, methods that check for a connection throw
        /// Not connected until Connect runs again.
        /// </summary>
        protected virtual void Clear() 
        {
            if (mConnection != null)
            {
                mConnection.Dispose();
                mConnection = null;
            }

        }


        // The bulk of the clean-up code is implemented in Dispose(bool),
        // you can see this section for more details. Any override of this method must
        // also call the inherited implementation.
        void Dispose(bool disposing)
        {
            // mDisposed makes repeated Dispose calls no-ops, and Clear runs only on the disposing
            // path.
            if(mDisposed)
                return;
        
            mDisposed = true;
            if(disposing)
            {
                Clear();
            }
        }

        bool mDisposed;

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Gets all SQL servers on the local machine and on the network
        /// </summary>
        /// <returns>the list of servers</returns>
        public static List<SqlServerInfo> GetAllSqlServers()
        {
            // Combines two sources: servers returned by SqlDataSourceEnumerator's network
            // enumeration, then instances listed in this machine's registry.
            List<SqlServerInfo> servers = new List<SqlServerInfo>();
            
            SqlDataSourceEnumerator instance = SqlDataSourceEnumerator.Instance;
            DataTable results = instance.GetDataSources();
            
            foreach (DataRow row in results.Rows)
            {
            
            // A null InstanceName leaves the bare server name; otherwise PC1 and SQLEXPRESS give
            // PC1\SQLEXPRESS.
            string serverName = (string)SqlHelpers.GetSafeDBValue(row["ServerName"]);
            SqlServerLocation serverLocation;
            string instanceName = (string)SqlHelpers.GetSafeDBValue(row["InstanceName"]);
            string rowName = serverName;
            if (instanceName != null)
            {
                rowName += @"\" + instanceName;
            }
            if (SqlHelpers.IsLocal(serverName))
            {
                serverLocation = SqlServerLocation.Local;
            }
            else
            {
                serverLocation = SqlServerLocation.Network;
            }

            SqlServerInfo info = new SqlServerInfo(rowName, serverLocation);
            // Contains relies on the struct's field-by-field equality, so an entry is skipped only
            // when both its name and its location match an existing one.
            if (!servers.Contains(info))
            {
                servers.Add(info);
            }
            }

            using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Microsoft SQL Server"))
            {
                if (baseKey != null)
                {
                    // InstalledInstances is read as a string array. MSSQLSERVER maps to the
                    // machine name alone, and any other instance maps to machine\instance; every
                    // registry entry is marked Local.
                    string[] serverNames = (string[])baseKey.GetValue(@"InstalledInstances");
                    if (serverNames != null && serverNames.Length > 0)
                    {

                        foreach (string serverName in serverNames)
                        {
                            string rowName = null;
                            if (serverName == @"MSSQLSERVER")
                            {
                                rowName = System.Environment.MachineName;
                            }
                            else
                            {
                                rowName = System.Environment.MachineName + @"\" + serverName;
                            }

                            SqlServerInfo info = new SqlServerInfo(rowName, SqlServerLocation.Local);
                            if (!servers.Contains(info))
                            {
                                servers.Add(info);
                            }

                        }
                    }
                }


            }

            // Sort uses SqlServerInfo.CompareTo, which orders by ServerName only.
            servers.Sort();

            return servers;
        }
    }

}
