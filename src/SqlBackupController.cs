/*
 * Backs up one SQL Server database into a folder. It builds a single T-SQL script with a full
 * backup, a log backup and a shrink of the log file, then runs that script over a new connection
 * that uses integrated security. DatabaseName, ServerName and BackupPath must all be set before
 * BackupDatabase is called, and the folder is created if it does not exist.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit
{
    public class SqlBackupController : Controller
    {
        string mDatabaseName;
        public string DatabaseName { get { return mDatabaseName; } set { mDatabaseName = value; } }
        string mServerName;
        public string ServerName { get { return mServerName; } set { mServerName = value; } }
        IUrl mBackupPath;
        public IUrl BackupPath { get { return mBackupPath; } set { mBackupPath = value; } }
        
        public void BackupDatabase()
        {
            if (!BackupPath.DoesDirectoryExist())
                FileSystem.Shared.CreateDirectory(BackupPath);
            string name = DatabaseName;
            // A name ending in .mdf is reduced to its bare file name. For example, a database
            // named C:\Data\Shop.mdf gives backup files Shop.bak and ShopLog.bak.
            if (DatabaseName.ToLower().EndsWith(".mdf"))
                name = new Url(DatabaseName).NameWithoutExtension;
            IUrl backupFile = BackupPath.AddFile(name + ".bak");
            IUrl logFile = BackupPath.AddFile(name + "Log.bak");
            // The name is escaped in two ways. Doubling ] keeps it valid inside [brackets] as an
            // identifier, and doubling ' keeps it valid inside N'...' string literals.
            string dbIdentifier = DatabaseName.Replace("]", "]]");
            string dbLiteral = DatabaseName.Replace("'", "''");
            StringBuilder script = new StringBuilder();
            // NOINIT adds this backup to an existing .bak file instead of overwriting it. STATS =
            // 10 reports progress every 10 percent.
            script.AppendFormat(@"BACKUP DATABASE [{0}] TO  DISK = N'{1}' WITH NOFORMAT, NOINIT,  NAME = N'{2}-Full Database Backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10", dbIdentifier, backupFile.ToFileSystemPath().Replace("'", "''"), dbLiteral);
            script.AppendLine();
            script.AppendFormat(@"BACKUP LOG [{0}] TO  DISK = N'{1}' WITH NOFORMAT, NOINIT,  NAME = N'{2}-Transaction Log  Backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10", dbIdentifier, logFile.ToFileSystemPath().Replace("'", "''"), dbLiteral);
            script.AppendLine();
            // USE switches the batch to the backed-up database, because SHRINKFILE acts on a file
            // of the current database.
            script.AppendFormat(@"USE [{0}]", dbIdentifier);
            script.AppendLine();
            // The logical log file name is built as the bare name plus _Log. TRUNCATEONLY gives
            // back free space at the end of the file without moving pages.
            script.AppendFormat("DBCC SHRINKFILE (N'{0}_Log' , 0, TRUNCATEONLY)", name.Replace("'", "''"));

            string cmdText = script.ToString(); 
            SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
            connectionString.DataSource = ServerName;
            connectionString.InitialCatalog= DatabaseName;
            connectionString.IntegratedSecurity = true;

            using (SqlConnection connection = new SqlConnection(connectionString.ToString()))
            {
                connection.Open();
                using (SqlCommand cmd = new SqlCommand(cmdText, connection))
                {
                    // All four statements run as one batch through this single ExecuteNonQuery.
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
