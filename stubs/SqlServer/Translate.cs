// Part of the SQL Server stand-in: T-SQL queries rewritten for SQLite (names, system views,
// functions, TOP, IDENTITY, insert triggers), run on the connection's files, and their results
// typed as SQL Server types them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
  public partial class SqlSession
  {
    static readonly string[] SystemTables = { "sysobjects", "syslogins", "sysusers" };

    void Generic(List<Tok> t)
    {
      string first = Word(t, 0);
      if (first == "CREATE" && Word(t, 1) == "TABLE")
        t = IdentityColumns(t);
      if (first == "CREATE" && Word(t, 1) == "TRIGGER")
        t = Trigger(t);
      var sequences = first == "INSERT" ? Sequences() : null;
      var result = Query(Translate(t), t);
      ushort command = first == "SELECT" ? (ushort)0xC1 : first == "INSERT" ? (ushort)0xC3 : first == "DELETE" ? (ushort)0xC4 : first == "UPDATE" ? (ushort)0xC5 : (ushort)0;
      if (result.Item1 != null)
      {
        mOut.Rows(result.Item1, result.Item2, result.Item3);
        Done(true, 0xC1, result.Item3.Count);
        return;
      }
      if (first == "INSERT")
      {
        var table = t[t.FindIndex(1, x => x.IsSymbol("(") || x.Is("VALUES") || x.Is("SELECT")) - 1].Text;
        mScopeIdentity = Rows("SELECT 1 FROM sqlite_master WHERE name = @t AND sql LIKE '%AUTOINCREMENT%'", "@t", table).Count > 0
          ? Rows("SELECT last_insert_rowid()")[0][0] : DBNull.Value;
        // @@IDENTITY also sees the rows that the table's triggers inserted into other identity tables.
        var trigger = Sequences().FirstOrDefault(s => !s.Key.Equals(table, StringComparison.OrdinalIgnoreCase)
          && !(sequences.ContainsKey(s.Key) && sequences[s.Key].Equals(s.Value)));
        mLastIdentity = trigger.Key != null ? trigger.Value : mScopeIdentity;
      }
      Done(command > 0xC1, command, result.Item4);
    }

    /// <summary>
    /// Runs translated SQL with the parameters it names. Rows come back typed; for a statement
    /// without rows, the count of rows it changed.
    /// </summary>
    Tuple<string[], ColType[], List<object[]>, long> Query(string sql, List<Tok> source)
    {
      using (var cmd = mDb.CreateCommand())
      {
        cmd.CommandText = sql;
        foreach (var name in source.Where(x => x.Kind == 'p').Select(x => x.Text).Distinct())
          cmd.Parameters.Add(new SqliteParameter(name, ToSqlite(Value(new Tok { Kind = 'p', Text = name }))));
        using (var reader = cmd.ExecuteReader())
        {
          if (reader.FieldCount == 0)
            return Tuple.Create((string[])null, (ColType[])null, (List<object[]>)null, (long)reader.RecordsAffected);
          int n = reader.FieldCount;
          var names = new string[n];
          var declared = new ColType?[n];
          var scales = new int[n];
          for (int i = 0; i < n; i++)
          {
            names[i] = reader.GetName(i);
            declared[i] = TypeOf(reader.GetDataTypeName(i));
            var scale = System.Text.RegularExpressions.Regex.Match(reader.GetDataTypeName(i) ?? "", @",\s*(\d+)\s*\)");
            scales[i] = declared[i] == ColType.Decimal && scale.Success ? int.Parse(scale.Groups[1].Value) : -1;
          }
          var rows = new List<object[]>();
          while (reader.Read())
          {
            var row = new object[n];
            for (int i = 0; i < n; i++)
              row[i] = Raw(reader, i);
            rows.Add(row);
          }
          var types = new ColType[n];
          for (int i = 0; i < n; i++)
          {
            types[i] = declared[i] ?? Infer(rows.Select(r => r[i]));
            foreach (var row in rows)
            {
              row[i] = FromSqlite(row[i], types[i]);
              if (scales[i] >= 0 && row[i] is decimal)
                row[i] = decimal.Round((decimal)row[i], scales[i]) + new decimal(0, 0, 0, false, (byte)scales[i]);
            }
          }
          return Tuple.Create(names, types, rows, (long)rows.Count);
        }
      }
    }

    static object Raw(SqliteDataReader reader, int i)
    {
      if (reader.IsDBNull(i))
        return DBNull.Value;
      try
      {
        return reader.GetValue(i);
      }
      catch (Exception)
      {
        return reader.GetString(i);
      }
    }

    static ColType? TypeOf(string declared)
    {
      string d = (declared ?? "").ToUpperInvariant();
      if (d.Contains("BIGINT"))
        return ColType.BigInt;
      if (d.Contains("INT"))
        return ColType.Int;
      if (d.StartsWith("BIT"))
        return ColType.Bit;
      if (d.Contains("DATE") || d.StartsWith("TIME"))
        return ColType.DateTime;
      if (d.StartsWith("DECIMAL") || d.StartsWith("NUMERIC") || d.Contains("MONEY"))
        return ColType.Decimal;
      if (d.StartsWith("FLOAT") || d.StartsWith("REAL") || d.StartsWith("DOUBLE"))
        return ColType.Float;
      if (d.StartsWith("UNIQUEIDENTIFIER"))
        return ColType.Guid;
      if (d.Contains("BINARY") || d.StartsWith("IMAGE") || d.StartsWith("BLOB"))
        return ColType.Binary;
      if (d.Contains("CHAR") || d.Contains("TEXT") || d.StartsWith("XML"))
        return ColType.String;
      return null;
    }

    static ColType Infer(IEnumerable<object> values)
    {
      var present = values.Where(v => !(v is DBNull)).ToList();
      if (present.Count == 0)
        return ColType.Int;
      var v0 = present[0];
      if (v0 is long || v0 is int)
        return present.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? ColType.Int : ColType.BigInt;
      if (v0 is double)
        return ColType.Float;
      if (v0 is byte[])
        return ColType.Binary;
      return ColType.String;
    }

    static object ToSqlite(object value)
    {
      if (value is DateTime)
        return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
      if (value is Guid)
        return ((Guid)value).ToString("D").ToUpperInvariant();
      if (value is bool)
        return (bool)value ? 1L : 0L;
      if (value is decimal)
        return ((decimal)value).ToString(Invariant);
      if (value is byte || value is short || value is int)
        return Convert.ToInt64(value);
      if (value is float)
        return Convert.ToDouble(value);
      return value;
    }

    static object FromSqlite(object raw, ColType type)
    {
      if (raw is DBNull)
        return raw;
      switch (type)
      {
        case ColType.Int: return Convert.ToInt32(raw, Invariant);
        case ColType.BigInt: return Convert.ToInt64(raw, Invariant);
        case ColType.Bit: return raw is string ? ((string)raw == "1" || ((string)raw).Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToBoolean(raw, Invariant);
        case ColType.DateTime: return raw is DateTime ? raw : DateTime.Parse(Convert.ToString(raw, Invariant), Invariant);
        case ColType.Decimal: return raw is string ? decimal.Parse((string)raw, NumberStyles.Float, Invariant) : Convert.ToDecimal(raw, Invariant);
        case ColType.Float: return Convert.ToDouble(raw, Invariant);
        case ColType.Guid: return raw is Guid ? raw : raw is byte[] ? new Guid((byte[])raw) : new Guid(Convert.ToString(raw, Invariant));
        case ColType.Binary: return raw is byte[] ? raw : Encoding.UTF8.GetBytes(Convert.ToString(raw, Invariant));
        default:
          if (raw is DateTime)
            return ((DateTime)raw).ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
          return raw is byte[] ? Encoding.UTF8.GetString((byte[])raw) : Convert.ToString(raw, Invariant);
      }
    }

    /// <summary>
    /// The last identity of each identity table in the current database.
    /// </summary>
    Dictionary<string, object> Sequences()
    {
      if (Rows("SELECT 1 FROM sqlite_master WHERE name = 'sqlite_sequence'").Count == 0)
        return new Dictionary<string, object>();
      return Rows("SELECT name, seq FROM sqlite_sequence").ToDictionary(r => (string)r[0], r => r[1], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CREATE TRIGGER name ON table AFTER INSERT AS statement becomes SQLite's
    /// CREATE TRIGGER name AFTER INSERT ON table BEGIN statement; END.
    /// </summary>
    static List<Tok> Trigger(List<Tok> t)
    {
      int on = t.FindIndex(x => x.Is("ON")), body = t.FindIndex(x => x.Is("AS"));
      var result = t.GetRange(0, on);
      result.AddRange(t.GetRange(on + 2, body - on - 2));
      result.AddRange(t.GetRange(on, 2));
      result.Add(new Tok { Kind = 'w', Text = "BEGIN" });
      result.AddRange(t.GetRange(body + 1, t.Count - body - 1));
      result.Add(new Tok { Kind = 'o', Text = ";" });
      result.Add(new Tok { Kind = 'w', Text = "END" });
      return result;
    }

    /// <summary>
    /// A column declared with IDENTITY becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT.
    /// </summary>
    static List<Tok> IdentityColumns(List<Tok> t)
    {
      var result = new List<Tok>();
      int depth = 0, columnStart = -1;
      for (int i = 0; i < t.Count; i++)
      {
        var x = t[i];
        if (x.IsSymbol("(") && ++depth == 1)
        {
          result.Add(x);
          columnStart = result.Count;
          continue;
        }
        if (x.IsSymbol(")"))
          depth--;
        if (depth == 1 && x.IsSymbol(","))
        {
          result.Add(x);
          columnStart = result.Count;
          continue;
        }
        if (depth == 1 && x.Is("IDENTITY"))
        {
          // Any IDENTITY(seed, increment) arguments are skipped, so the column starts at 1 and
          // steps by 1 as SQLite's AUTOINCREMENT does; SQL Server honours the seed and increment.
          if (i + 1 < t.Count && t[i + 1].IsSymbol("("))
            while (!t[i].IsSymbol(")"))
              i++;
          if (i + 2 < t.Count && t[i + 1].Is("PRIMARY") && t[i + 2].Is("KEY"))
            i += 2;
          int type = columnStart + 1;
          int typeEnd = type + 1;
          if (typeEnd < result.Count && result[typeEnd].IsSymbol("("))
            typeEnd = result.FindIndex(typeEnd, y => y.IsSymbol(")")) + 1;
          result.RemoveRange(type, typeEnd - type);
          result.Insert(type, new Tok { Kind = 'w', Text = "INTEGER PRIMARY KEY AUTOINCREMENT" });
          continue;
        }
        result.Add(x);
      }
      return result;
    }

    string Translate(List<Tok> t)
    {
      var sb = new StringBuilder();
      string limit = null;
      for (int i = 0; i < t.Count; i++)
      {
        var x = t[i];
        string text;
        if (x.Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")))
        {
          if (t[i + 1].IsSymbol("("))
          {
            int close = Close(t, i + 1);
            limit = Translate(t.GetRange(i + 2, close - i - 2));
            i = close;
          }
          else
            limit = t[++i].Text;
          continue;
        }
        if (x.Kind == 'w' && i + 1 < t.Count && t[i + 1].IsSymbol("("))
        {
          int close = Close(t, i + 1);
          text = Function(x.Text.ToUpperInvariant(), x.Text, Arguments(t, i + 2, close));
          i = close;
        }
        else if (x.Kind == 'q' || (x.Kind == 'w' && ((i + 1 < t.Count && t[i + 1].IsSymbol(".")) || SystemTables.Contains(x.Text.ToLowerInvariant()))))
        {
          var parts = new List<string> { x.Text };
          while (i + 1 < t.Count && t[i + 1].IsSymbol("."))
          {
            var next = i + 2 < t.Count ? t[i + 2] : null;
            if (next != null && next.IsSymbol("."))
            {
              parts.Add("");
              i++;
            }
            else if (next != null && (next.Kind == 'w' || next.Kind == 'q'))
            {
              parts.Add(next.Text);
              i += 2;
            }
            else
              break;
          }
          text = Name(parts);
        }
        else if (x.Kind == 's')
          text = Literal(x.Text);
        else
          text = x.Text;
        if (sb.Length > 0 && !(x.Kind == 'o' && (x.Text == "," || x.Text == ")" || x.Text == ".")))
          sb.Append(' ');
        sb.Append(text);
      }
      if (limit != null)
        sb.Append(" LIMIT ").Append(limit);
      return sb.ToString();
    }

    static int Close(List<Tok> t, int open)
    {
      int depth = 0;
      for (int i = open; i < t.Count; i++)
      {
        depth += t[i].IsSymbol("(") ? 1 : t[i].IsSymbol(")") ? -1 : 0;
        if (depth == 0)
          return i;
      }
      throw new SqlError(102, 15, "Incorrect syntax: missing ')'.");
    }

    List<string> Arguments(List<Tok> t, int start, int close)
    {
      var args = new List<string>();
      int depth = 0, from = start;
      for (int i = start; i <= close; i++)
      {
        if (i == close || (depth == 0 && t[i].IsSymbol(",")))
        {
          if (i > from)
            args.Add(Translate(t.GetRange(from, i - from)));
          from = i + 1;
          continue;
        }
        depth += t[i].IsSymbol("(") ? 1 : t[i].IsSymbol(")") ? -1 : 0;
      }
      return args;
    }

    static string Quote(string name)
    {
      return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    static string Literal(string value)
    {
      return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
    }

    string Function(string upper, string name, List<string> args)
    {
      switch (upper)
      {
        case "SERVERPROPERTY":
          string property = args[0].Trim('\'').ToLowerInvariant();
          // Only the Edition and ProductVersion properties are answered. Any other property name
          // gives NULL here, while SQL Server returns values for many more, such as ServerName or
          // MachineName.
          return Literal(property == "edition" ? Program.Edition : property == "productversion" ? Program.Version : null);
        case "FULLTEXTSERVICEPROPERTY":
          // Gives 0 for every property asked, where SQL Server looks up the named property.
          return "0";
        case "CHARINDEX":
          // A third, start-position argument is dropped, so the search always starts at the first
          // character; SQL Server starts at that position.
          return "instr(" + args[1] + ", " + args[0] + ")";
        case "DB_ID":
          // DB_ID() with no argument fails here on the empty argument list, while SQL Server gives
          // the current database's id.
          return "(SELECT rowid FROM " + Alias("master") + ".__databases WHERE name = (" + args[0] + "))";
        case "IS_ROLEMEMBER":
          return "(SELECT COUNT(*) FROM main.__role_members WHERE role = (" + args[0] + ") AND member = (" + args[1] + "))";
        default:
          return name + "(" + string.Join(", ", args.Select(a => a.Equals("MAX", StringComparison.OrdinalIgnoreCase) ? "2147483647" : a)) + ")";
      }
    }

    /// <summary>
    /// The schema name under which a database's file is reached from this connection.
    /// </summary>
    string Alias(string database)
    {
      var name = DatabaseNamed(database);
      if (string.Equals(name, Database, StringComparison.OrdinalIgnoreCase))
        return "main";
      string alias;
      if (!mAttached.TryGetValue(name, out alias))
      {
        alias = "db" + (mAttached.Count + 1);
        using (var cmd = mDb.CreateCommand())
        {
          cmd.CommandText = "ATTACH DATABASE @path AS " + alias;
          cmd.Parameters.Add(new SqliteParameter("@path", Catalog.PathOf(name)));
          cmd.ExecuteNonQuery();
        }
        mAttached[name] = alias;
      }
      return alias;
    }

    string Name(List<string> parts)
    {
      if (parts.Count > 3)
        parts = parts.Skip(parts.Count - 3).ToList();
      string obj = parts[parts.Count - 1];
      string schema = parts.Count > 1 ? parts[parts.Count - 2].ToLowerInvariant() : "";
      string database = parts.Count > 2 && parts[0] != "" ? parts[0] : Database;
      bool system = schema == "sys" || SystemTables.Contains(obj.ToLowerInvariant());
      if (parts.Count == 2 && schema != "dbo" && schema != "sys")
        return Quote(parts[0]) + "." + Quote(obj);
      if (system)
        return SystemView(database, obj.ToLowerInvariant(), schema == "sys" ? "sys." + obj : obj);
      return parts.Count > 2 ? Alias(database) + "." + Quote(obj) : Quote(obj);
    }

    string SystemView(string database, string view, string shown)
    {
      switch (view)
      {
        case "sysobjects":
          // Only tables and views are listed, with xtype U or V; SQL Server's sysobjects also
          // holds procedures, constraints, functions and other objects, each with its own xtype.
          return "(SELECT name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype FROM "
            + Alias(database) + ".sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\')";
        case "syslogins":
          return "(SELECT name FROM " + Alias("master") + ".__logins)";
        case "sysusers":
          return "(SELECT name FROM " + Alias(database) + ".__principals)";
        case "database_principals":
          return "(SELECT rowid AS principal_id, name, type FROM " + Alias(database) + ".__principals)";
        case "master_files":
          return "(SELECT rowid AS database_id, 1 AS file_id, name, path AS physical_name FROM " + Alias("master") + ".__databases)";
        case "database_files":
          return "(SELECT 1 AS file_id, name, path AS physical_name FROM " + Alias("master") + ".__databases WHERE name = " + Literal(Database) + ")";
        default:
          // Every other view, sys.tables and sys.columns included, fails here as an invalid object
          // name, though SQL Server provides them.
          throw new SqlError(208, 16, string.Format("Invalid object name '{0}'.", shown));
      }
    }
  }
}
