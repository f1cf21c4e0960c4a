// Part of the SQL Server stand-in: master, kept in <data>/master.mdf as a SQLite file. It holds
// the databases with their files, the logins and the server configuration.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
  public static class Catalog
  {
    static readonly object smLock = new object();
    static SqliteConnection smMaster;
    public static string MasterPath;

    public static void Open(string dataFolder)
    {
      MasterPath = Path.Combine(dataFolder, "master.mdf");
      smMaster = SqlSession.OpenFile(MasterPath);
      Run(@"CREATE TABLE IF NOT EXISTS __databases (name TEXT NOT NULL UNIQUE COLLATE NOCASE, path TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS __logins (name TEXT NOT NULL UNIQUE COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS __config (name TEXT NOT NULL UNIQUE COLLATE NOCASE, minimum INT, maximum INT, config_value INT, run_value INT);
INSERT OR IGNORE INTO __databases (rowid, name, path) VALUES (1, 'master', @path);
INSERT OR IGNORE INTO __logins (name) VALUES ('sa');
INSERT OR IGNORE INTO __config VALUES ('show advanced options', 0, 1, 0, 0);
INSERT OR IGNORE INTO __config VALUES ('clr enabled', 0, 1, 0, 0);
INSERT OR IGNORE INTO __config VALUES ('user instances enabled', 0, 1, 0, 0);", "@path", MasterPath);
    }

    /// <summary>
    /// Runs a statement on master; name/value pairs are its parameters. Returns the rows.
    /// </summary>
    public static List<object[]> Run(string sql, params object[] parameters)
    {
      lock (smLock)
        return SqlSession.Rows(smMaster, sql, parameters);
    }

    public static string Normalize(string path)
    {
      return Path.GetFullPath(path.Replace('\\', '/'));
    }

    /// <summary>
    /// The name of a database, looked up by its name or by the path of its file; null when unknown.
    /// </summary>
    public static string NameOf(string nameOrPath)
    {
      var rows = Run("SELECT name FROM __databases WHERE name = @n", "@n", nameOrPath);
      if (rows.Count == 0 && nameOrPath.IndexOfAny(new[] { '/', '\\' }) >= 0)
        rows = Run("SELECT name FROM __databases WHERE path = @p", "@p", Normalize(nameOrPath));
      return rows.Count == 0 ? null : (string)rows[0][0];
    }

    public static string PathOf(string name)
    {
      var rows = Run("SELECT path FROM __databases WHERE name = @n", "@n", name);
      return rows.Count == 0 ? null : (string)rows[0][0];
    }

    public static void Add(string name, string path)
    {
      if (NameOf(name) != null)
        throw new SqlError(1801, 16, string.Format("Database '{0}' already exists. Choose a different database name.", name));
      Run("INSERT INTO __databases (name, path) VALUES (@n, @p)", "@n", name, "@p", Normalize(path));
    }

    public static void Remove(string name)
    {
      Run("DELETE FROM __databases WHERE name = @n", "@n", name);
    }

    /// <summary>
    /// The database of an attached file (AttachDBFilename): the one already using that file, or
    /// the file attached under the given name, or else under its path.
    /// </summary>
    public static string AttachFile(string file, string name)
    {
      var path = Normalize(file);
      var known = Run("SELECT name FROM __databases WHERE path = @p", "@p", path);
      if (known.Count > 0)
        return (string)known[0][0];
      if (!File.Exists(path))
        throw new SqlError(5120, 16, string.Format("Unable to open the physical file \"{0}\". Operating system error 2: \"2(The system cannot find the file specified.)\".", file));
      name = string.IsNullOrEmpty(name) ? path : name;
      Add(name, path);
      return name;
    }
  }
}
