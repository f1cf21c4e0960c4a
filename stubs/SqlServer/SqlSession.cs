// Part of the SQL Server stand-in: one connection's T-SQL. Statements the server handles itself
// (databases, logins, users, configuration, backups) run here; queries are rewritten for SQLite
// and run on the current database's file, with other databases attached as they are named.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
  public class Tok
  {
    public char Kind;
    public string Text;
    public bool LineStart;

    public bool Is(string word)
    {
      return Kind == 'w' && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsSymbol(string symbol)
    {
      return Kind == 'o' && Text == symbol;
    }
  }

  public class Stmt
  {
    public List<Tok> Tokens = new List<Tok>();
    public List<Tok> Condition;
    public List<Stmt> Body;
  }

  public partial class SqlSession : IDisposable
  {
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    static readonly string[] StartWords = { "USE", "CREATE", "ALTER", "DROP", "EXEC", "EXECUTE", "IF", "SELECT", "INSERT", "UPDATE", "DELETE", "BACKUP", "DBCC", "RECONFIGURE", "SET" };
    static long smTransactions;
    SqliteConnection mDb;
    readonly Dictionary<string, string> mAttached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, object> mParameters;
    TokenWriter mOut;
    object mLastIdentity = DBNull.Value;
    object mScopeIdentity = DBNull.Value;
    bool mInTransaction;
    public string Database;
    public long TransactionId;

    public static SqliteConnection OpenFile(string path)
    {
      var connection = new SqliteConnection("Data Source=" + path + ";Version=3;Pooling=False");
      connection.Open();
      using (var cmd = connection.CreateCommand())
      {
        cmd.CommandText = @"PRAGMA busy_timeout = 10000;
CREATE TABLE IF NOT EXISTS __principals (name TEXT NOT NULL UNIQUE COLLATE NOCASE, type TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS __role_members (role TEXT NOT NULL COLLATE NOCASE, member TEXT NOT NULL COLLATE NOCASE, UNIQUE (role, member));
INSERT OR IGNORE INTO __principals VALUES ('dbo', 'S'), ('guest', 'S'), ('public', 'R'), ('db_owner', 'R'), ('db_accessadmin', 'R'),
 ('db_securityadmin', 'R'), ('db_ddladmin', 'R'), ('db_backupoperator', 'R'), ('db_datareader', 'R'), ('db_datawriter', 'R'),
 ('db_denydatareader', 'R'), ('db_denydatawriter', 'R');";
        cmd.ExecuteNonQuery();
      }
      return connection;
    }

    public void Use(string database)
    {
      var name = DatabaseNamed(database);
      var path = Catalog.PathOf(name);
      if (mDb != null)
        mDb.Dispose();
      mInTransaction = false;
      mAttached.Clear();
      mDb = OpenFile(path);
      Database = name;
    }

    /// <summary>
    /// A pooled connection handed out again: back to its login database, nothing left open.
    /// </summary>
    public void Reset(string database)
    {
      if (mInTransaction)
        Rollback();
      mLastIdentity = DBNull.Value;
      if (Database != database)
        Use(database);
    }

    public void Begin()
    {
      TransactionId = ++smTransactions;
      Rows("BEGIN");
      mInTransaction = true;
    }

    public void Commit()
    {
      if (mInTransaction)
        Rows("COMMIT");
      mInTransaction = false;
    }

    public void Rollback()
    {
      if (mInTransaction)
        Rows("ROLLBACK");
      mInTransaction = false;
    }

    public void Dispose()
    {
      if (mDb != null)
        mDb.Dispose();
    }

    /// <summary>
    /// Runs a batch or an sp_executesql statement and writes its answer.
    /// </summary>
    public void Execute(string sql, Dictionary<string, object> parameters, TokenWriter w)
    {
      mParameters = parameters;
      mOut = w;
      mScopeIdentity = DBNull.Value;
      bool failed = false;
      try
      {
        int i = 0;
        Run(Parse(Tokenize(sql), ref i, false));
      }
      catch (SqlError e)
      {
        w.Error(e);
        failed = true;
      }
      catch (SqliteException e)
      {
        w.Error(Map(e));
        failed = true;
      }
      w.Final(failed);
    }

    static SqlError Map(SqliteException e)
    {
      string m = e.Message;
      Func<string, string> after = prefix => m.Substring(m.IndexOf(prefix) + prefix.Length).Split('\n')[0].Trim();
      if (m.Contains("no such table:"))
        return new SqlError(208, 16, string.Format("Invalid object name '{0}'.", after("no such table:")));
      if (m.Contains("no such column:"))
        return new SqlError(207, 16, string.Format("Invalid column name '{0}'.", after("no such column:")));
      if (m.Contains("UNIQUE constraint failed") || m.Contains("PRIMARY KEY"))
        return new SqlError(2627, 14, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key. " + after("failed:"));
      if (m.Contains("NOT NULL constraint failed"))
        return new SqlError(515, 16, string.Format("Cannot insert the value NULL into column '{0}'; column does not allow nulls. INSERT fails.", after("failed:")));
      if (m.Contains("already exists"))
        return new SqlError(2714, 16, "There is already an object with that name in the database. " + m.Replace('\n', ' '));
      // Any SQLite error not matched above is reported as error 102, a syntax error, whatever its
      // cause, unlike SQL Server, which reports the specific error.
      return new SqlError(102, 15, "Incorrect syntax. " + m.Replace('\n', ' '));
    }

    #region Tokens and statements

    public static List<Tok> Tokenize(string sql)
    {
      var list = new List<Tok>();
      bool lineStart = true;
      int i = 0;
      while (i < sql.Length)
      {
        char c = sql[i];
        if (c == '\n')
        {
          lineStart = true;
          i++;
          continue;
        }
        if (char.IsWhiteSpace(c))
        {
          i++;
          continue;
        }
        if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
        {
          while (i < sql.Length && sql[i] != '\n')
            i++;
          continue;
        }
        if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
        {
          int end = sql.IndexOf("*/", i + 2);
          i = end < 0 ? sql.Length : end + 2;
          continue;
        }
        var tok = new Tok { LineStart = lineStart };
        lineStart = false;
        int start = i;
        if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'')
        {
          i++;
          c = '\'';
        }
        if (c == '\'' || c == '[' || c == '"')
        {
          char close = c == '[' ? ']' : c;
          var text = new StringBuilder();
          i++;
          while (i < sql.Length)
          {
            if (sql[i] == close)
            {
              if (i + 1 < sql.Length && sql[i + 1] == close)
              {
                text.Append(close);
                i += 2;
                continue;
              }
              break;
            }
            text.Append(sql[i++]);
          }
          i++;
          tok.Kind = c == '\'' ? 's' : 'q';
          tok.Text = text.ToString();
        }
        else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
        {
          i++;
          while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$' || sql[i] == '@'))
            i++;
          tok.Kind = c == '@' ? 'p' : 'w';
          tok.Text = sql.Substring(start, i - start);
        }
        else if (char.IsDigit(c))
        {
          while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.' || ((sql[i] == 'e' || sql[i] == 'E') && i + 1 < sql.Length && char.IsDigit(sql[i + 1]))))
            i++;
          tok.Kind = 'n';
          tok.Text = sql.Substring(start, i - start);
        }
        else
        {
          string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
          tok.Kind = 'o';
          tok.Text = two == "<=" || two == ">=" || two == "<>" || two == "!=" ? two : c.ToString();
          i += tok.Text.Length;
        }
        list.Add(tok);
      }
      return list;
    }

    /// <summary>
    /// Without a semicolon a new statement is found only when a start word begins a line; SQL
    /// Server separates statements on the same line as well.
    /// </summary>
    bool StartsStatement(Tok t, Stmt current)
    {
      if (!t.LineStart || t.Kind != 'w')
        return false;
      if (t.Is("SET") && current.Tokens.Count > 0 && current.Tokens[0].Is("UPDATE"))
        return false;
      return StartWords.Any(t.Is) || t.Text.StartsWith("sp_", StringComparison.OrdinalIgnoreCase);
    }

    List<Stmt> Parse(List<Tok> toks, ref int i, bool inBlock)
    {
      var list = new List<Stmt>();
      while (i < toks.Count)
      {
        if (toks[i].IsSymbol(";"))
        {
          i++;
          continue;
        }
        if (inBlock && toks[i].Is("END"))
        {
          i++;
          return list;
        }
        var stmt = new Stmt();
        if (toks[i].Is("IF"))
        {
          i++;
          stmt.Condition = new List<Tok>();
          int depth = 0;
          while (i < toks.Count && !(depth == 0 && toks[i].Is("BEGIN")))
          {
            depth += toks[i].IsSymbol("(") ? 1 : toks[i].IsSymbol(")") ? -1 : 0;
            stmt.Condition.Add(toks[i++]);
          }
          // This stub requires BEGIN and END after the condition; SQL Server also accepts a single
          // statement there.
          if (i >= toks.Count || !toks[i].Is("BEGIN"))
            throw new SqlError(156, 15, "Incorrect syntax: IF takes its statements between BEGIN and END here.");
          i++;
          stmt.Body = Parse(toks, ref i, true);
        }
        else
        {
          int end = NextStatement(toks, i, inBlock);
          stmt.Tokens = toks.GetRange(i, end - i);
          i = end;
        }
        list.Add(stmt);
      }
      return list;
    }

    int NextStatement(List<Tok> toks, int i, bool inBlock)
    {
      var current = new Stmt();
      current.Tokens.Add(toks[i]);
      int depth = 0;
      for (i++; i < toks.Count; i++)
      {
        var t = toks[i];
        if (depth == 0 && (t.IsSymbol(";") || StartsStatement(t, current) || (inBlock && t.Is("END") && t.LineStart)))
          break;
        depth += t.IsSymbol("(") ? 1 : t.IsSymbol(")") ? -1 : 0;
      }
      return i;
    }

    #endregion

    #region Statements

    void Run(List<Stmt> statements)
    {
      foreach (var s in statements)
      {
        if (s.Condition != null)
        {
          var result = Query("SELECT CASE WHEN " + Translate(s.Condition) + " THEN 1 ELSE 0 END", s.Condition);
          if (Convert.ToInt64(result.Item3[0][0]) == 1)
            Run(s.Body);
          Done(false, 0, 0);
          continue;
        }
        Statement(s.Tokens);
      }
    }

    void Done(bool count, ushort command, long rows)
    {
      mOut.Done((ushort)(TokenWriter.More | (count ? TokenWriter.Count : 0)), command, rows);
    }

    object Value(Tok t)
    {
      if (t.Kind == 'p')
      {
        object value;
        if (!mParameters.TryGetValue(t.Text, out value))
          throw new SqlError(137, 15, string.Format("Must declare the scalar variable \"{0}\".", t.Text));
        return value;
      }
      return t.Text;
    }

    string Word(List<Tok> t, int i)
    {
      return i < t.Count ? t[i].Text.ToUpperInvariant() : "";
    }

    /// <summary>
    /// The catalog's name of a database given by name or file path; an unknown one is the error given.
    /// </summary>
    string DatabaseNamed(string name, int error = 911, string message = "Database '{0}' does not exist. Make sure that the name is entered correctly.")
    {
      var known = Catalog.NameOf(name);
      if (known == null)
        throw new SqlError(error, 16, string.Format(message, name));
      return known;
    }

    void Statement(List<Tok> t)
    {
      string first = Word(t, 0), second = Word(t, 1);
      if (first == "USE")
      {
        string old = Database;
        Use(t[1].Text);
        mOut.EnvChange(1, Database, old);
        Done(false, 0, 0);
      }
      else if (first == "CREATE" && second == "DATABASE")
        CreateDatabase(t);
      else if (first == "CREATE" && second == "LOGIN")
      {
        // Only the login name is stored; the password and other options of CREATE LOGIN are not
        // read.
        if (Catalog.Run("SELECT 1 FROM __logins WHERE name = @n", "@n", t[2].Text).Count > 0)
          throw new SqlError(15025, 16, string.Format("The server principal '{0}' already exists.", t[2].Text));
        Catalog.Run("INSERT INTO __logins (name) VALUES (@n)", "@n", t[2].Text);
        Done(false, 0, 0);
      }
      else if (first == "CREATE" && second == "USER")
      {
        int login = t.FindIndex(x => x.Is("LOGIN"));
        if (login > 0 && Catalog.Run("SELECT 1 FROM __logins WHERE name = @n", "@n", t[login + 1].Text).Count == 0)
          throw new SqlError(15007, 16, string.Format("'{0}' is not a valid login or you do not have permission.", t[login + 1].Text));
        if (Rows("SELECT 1 FROM __principals WHERE name = @n", "@n", t[2].Text).Count > 0)
          throw new SqlError(15023, 16, string.Format("User, group, or role '{0}' already exists in the current database.", t[2].Text));
        Rows("INSERT INTO __principals (name, type) VALUES (@n, 'S')", "@n", t[2].Text);
        Done(false, 0, 0);
      }
      else if (first == "DROP" && second == "DATABASE")
      {
        var name = DatabaseNamed(t[2].Text, 3701, "Cannot drop the database '{0}', because it does not exist or you do not have permission.");
        var path = Catalog.PathOf(name);
        // Dropping the session's current database switches it to master first; SQL Server refuses
        // to drop a database that is in use, with error 3702.
        if (string.Equals(name, Database, StringComparison.OrdinalIgnoreCase))
          Use("master");
        string alias;
        if (mAttached.TryGetValue(name, out alias))
        {
          Rows("DETACH DATABASE " + alias);
          mAttached.Remove(name);
        }
        Catalog.Remove(name);
        File.Delete(path);
        Done(false, 0, 0);
      }
      else if (first == "DROP" && second == "USER")
      {
        if (Rows("DELETE FROM __principals WHERE name = @n AND type = 'S'; SELECT changes()", "@n", t[2].Text)[0][0].Equals(0L))
          throw new SqlError(15151, 16, string.Format("Cannot drop the user '{0}', because it does not exist or you do not have permission.", t[2].Text));
        Rows("DELETE FROM __role_members WHERE member = @n", "@n", t[2].Text);
        Done(false, 0, 0);
      }
      else if (first == "ALTER" && second == "DATABASE")
      {
        // ALTER DATABASE only checks that the database exists; none of its options change anything
        // here.
        DatabaseNamed(t[2].Text, 5011, "User does not have permission to alter database '{0}', the database does not exist, or the database is not in a state that allows access checks.");
        Done(false, 0, 0);
      }
      else if (first == "EXEC" || first == "EXECUTE" || first.StartsWith("SP_"))
        Procedure(t, first.StartsWith("SP_") ? 0 : 1);
      else if (first == "RECONFIGURE")
      {
        Catalog.Run("UPDATE __config SET run_value = config_value");
        Done(false, 0, 0);
      }
      else if (first == "BACKUP")
        Backup(t);
      else if (first == "DBCC" || first == "SET")
        Done(false, 0, 0);
      else if (first == "SELECT" && ((t.Count == 2 && t[1].Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) || (t.Count == 4 && t[1].Is("SCOPE_IDENTITY"))))
      {
        var identity = t.Count == 2 ? mLastIdentity : mScopeIdentity;
        mOut.Rows(new[] { "" }, new[] { ColType.Decimal }, new List<object[]> { new[] { identity is DBNull ? identity : (object)Convert.ToDecimal(identity) } });
        Done(true, 0xC1, 1);
      }
      else
        Generic(t);
    }

    void CreateDatabase(List<Tok> t)
    {
      string name = t[2].Text;
      int file = t.FindIndex(x => x.Is("FILENAME"));
      string path = Catalog.Normalize(file > 0 ? (string)Value(t[file + 2]) : Path.Combine(Program.DataFolder, name + ".mdf"));
      if (!Directory.Exists(Path.GetDirectoryName(path)))
        throw new SqlError(5133, 16, string.Format("Directory lookup for the file \"{0}\" failed with the operating system error 3(The system cannot find the path specified.).", path));
      if (File.Exists(path))
        throw new SqlError(5170, 16, string.Format("Cannot create file '{0}' because it already exists. Change the file path or the file name, and retry the operation.", path));
      Catalog.Add(name, path);
      OpenFile(path).Dispose();
      Done(false, 0, 0);
    }

    void Procedure(List<Tok> t, int at)
    {
      string name = t[at].Text;
      int i = at + 1;
      while (i < t.Count && t[i].IsSymbol("."))
        name = t[(i += 2) - 1].Text;
      var args = new List<KeyValuePair<string, object>>();
      while (i < t.Count)
      {
        if (t[i].Kind == 'p' && i + 1 < t.Count && t[i + 1].IsSymbol("="))
        {
          args.Add(new KeyValuePair<string, object>(t[i].Text.ToLowerInvariant(), Value(t[i + 2])));
          i += 3;
        }
        else
        {
          args.Add(new KeyValuePair<string, object>(null, t[i].IsSymbol("-") ? "-" + t[++i].Text : Value(t[i])));
          i++;
        }
        if (i < t.Count && t[i].IsSymbol(","))
          i++;
      }
      Func<int, string> arg = n => n < args.Count ? Convert.ToString(args[n].Value, Invariant) : null;
      switch (name.ToLowerInvariant())
      {
        case "sp_databases":
          var rows = Catalog.Run("SELECT name, path FROM __databases ORDER BY name")
            .Select(r => new object[] { r[0], File.Exists((string)r[1]) ? (int)(new FileInfo((string)r[1]).Length / 1024) : 0, DBNull.Value }).ToList();
          mOut.Rows(new[] { "DATABASE_NAME", "DATABASE_SIZE", "REMARKS" }, new[] { ColType.String, ColType.Int, ColType.String }, rows);
          Done(true, 0xC1, rows.Count);
          break;
        case "sp_configure":
          var option = arg(0) ?? "";
          var found = Catalog.Run("SELECT name, minimum, maximum, config_value, run_value FROM __config WHERE name = @n", "@n", option);
          if (found.Count == 0)
            throw new SqlError(15123, 16, string.Format("The configuration option '{0}' does not exist, or it may be an advanced option.", option));
          if (args.Count > 1)
          {
            // SQL Server rejects a value outside the option's minimum and maximum; this stub
            // stores any integer.
            Catalog.Run("UPDATE __config SET config_value = @v WHERE name = @n", "@v", long.Parse(arg(1), Invariant), "@n", found[0][0]);
            Done(false, 0, 0);
            break;
          }
          var config = found.Select(r => new object[] { r[0], Convert.ToInt32(r[1]), Convert.ToInt32(r[2]), Convert.ToInt32(r[3]), Convert.ToInt32(r[4]) }).ToList();
          mOut.Rows(new[] { "name", "minimum", "maximum", "config_value", "run_value" }, new[] { ColType.String, ColType.Int, ColType.Int, ColType.Int, ColType.Int }, config);
          Done(true, 0xC1, config.Count);
          break;
        case "sp_attach_db":
          // Only arguments passed by name as @filename count; file names given by position, which
          // SQL Server accepts, are ignored here.
          var files = args.Where(a => a.Key != null && a.Key.StartsWith("@filename")).Select(a => Catalog.Normalize((string)a.Value)).ToList();
          var primary = files.FirstOrDefault(f => f.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase)) ?? files.FirstOrDefault();
          if (primary == null || !File.Exists(primary))
            throw new SqlError(5120, 16, string.Format("Unable to open the physical file \"{0}\". Operating system error 2: \"2(The system cannot find the file specified.)\".", primary));
          Catalog.Add(arg(0), primary);
          Done(false, 0, 0);
          break;
        case "sp_detach_db":
          var detached = Catalog.NameOf(arg(0));
          if (detached == null)
            throw new SqlError(15010, 16, string.Format("The database '{0}' does not exist. Supply a valid database name. To see available databases, use sys.databases.", arg(0)));
          Catalog.Remove(detached);
          Done(false, 0, 0);
          break;
        case "sp_addrolemember":
          if (Rows("SELECT 1 FROM __principals WHERE name = @n AND type = 'R'", "@n", arg(0)).Count == 0)
            throw new SqlError(15151, 16, string.Format("Cannot alter the role '{0}', because it does not exist or you do not have permission.", arg(0)));
          if (Rows("SELECT 1 FROM __principals WHERE name = @n", "@n", arg(1)).Count == 0)
            throw new SqlError(15151, 16, string.Format("Cannot add the principal '{0}', because it does not exist or you do not have permission.", arg(1)));
          Rows("INSERT OR IGNORE INTO __role_members (role, member) VALUES (@r, @m)", "@r", arg(0), "@m", arg(1));
          Done(false, 0, 0);
          break;
        // Both procedures report success without changing anything, whatever arguments they get.
        case "sp_dbcmptlevel":
        case "sp_fulltext_database":
          Done(false, 0, 0);
          break;
        default:
          throw new SqlError(2812, 16, string.Format("Could not find stored procedure '{0}'.", name));
      }
    }

    void Backup(List<Tok> t)
    {
      var name = DatabaseNamed(Convert.ToString(Value(t[2])));
      int disk = t.FindIndex(x => x.Is("DISK"));
      var file = Catalog.Normalize((string)Value(t[disk + 2]));
      if (!Directory.Exists(Path.GetDirectoryName(file)))
        throw new SqlError(3201, 16, string.Format("Cannot open backup device '{0}'. Operating system error 3(The system cannot find the path specified.).", file));
      // An existing file is deleted and a SQLite copy is written with VACUUM INTO; SQL Server
      // BACKUP appends to an existing media set by default and writes its own backup format.
      File.Delete(file);
      using (var source = OpenFile(Catalog.PathOf(name)))
      using (var cmd = source.CreateCommand())
      {
        cmd.CommandText = "VACUUM INTO @file";
        cmd.Parameters.Add(new SqliteParameter("@file", file));
        cmd.ExecuteNonQuery();
      }
      Done(false, 0, 0);
    }

    List<object[]> Rows(string sql, params object[] parameters)
    {
      return Rows(mDb, sql, parameters);
    }

    /// <summary>
    /// Runs SQL on a SQLite connection; name/value pairs are its parameters. Returns the rows.
    /// </summary>
    public static List<object[]> Rows(SqliteConnection connection, string sql, params object[] parameters)
    {
      using (var cmd = connection.CreateCommand())
      {
        cmd.CommandText = sql;
        for (int i = 0; i + 1 < parameters.Length; i += 2)
          cmd.Parameters.Add(new SqliteParameter((string)parameters[i], parameters[i + 1]));
        var rows = new List<object[]>();
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
          {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
          }
        return rows;
      }
    }

    #endregion
  }
}
