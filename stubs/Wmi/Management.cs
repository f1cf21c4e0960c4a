// Stand-in for WMI (System.Management), which Mono does not implement: it answers the library's
// query for SqlServiceAdvancedProperty from the SQL Server instances registered in the registry
// (HKLM\SOFTWARE\Microsoft\Microsoft SQL Server), as SQL Server setup registers them.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
  public class ManagementException : Exception
  {
    public ManagementException(string message)
      : base(message)
    {
    }
  }

  public class ManagementScope
  {
    public ManagementScope(string path)
    {
      Path = path;
    }

    public string Path { get; }
  }

  public class ObjectQuery
  {
    public ObjectQuery(string queryString)
    {
      QueryString = queryString;
    }

    public string QueryString { get; }
  }

  public class ManagementObject
  {
    readonly Dictionary<string, object> mProperties;

    internal ManagementObject(Dictionary<string, object> properties)
    {
      mProperties = properties;
    }

    public object this[string propertyName] { get { return mProperties[propertyName]; } }
  }

  public class ManagementObjectCollection : IEnumerable, IDisposable
  {
    readonly List<ManagementObject> mObjects;

    internal ManagementObjectCollection(List<ManagementObject> objects)
    {
      mObjects = objects;
    }

    public int Count { get { return mObjects.Count; } }

    public IEnumerator GetEnumerator()
    {
      return mObjects.GetEnumerator();
    }

    public void Dispose()
    {
    }
  }

  public class ManagementObjectSearcher : IDisposable
  {
    const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";
    const string NamespacePrefix = @"\\.\root\Microsoft\SqlServer\ComputerManagement";
    readonly ManagementScope mScope;
    readonly ObjectQuery mQuery;

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
    {
      mScope = scope;
      mQuery = query;
    }

    /// <summary>
    /// One SKUNAME property object for each registered instance whose major version belongs to
    /// the scope's namespace; a namespace without instances does not exist.
    /// </summary>
    public ManagementObjectCollection Get()
    {
      // Only queries naming SqlServiceAdvancedProperty are answered, and the rest of the query,
      // WHERE clause included, is ignored; System.Management runs any WQL query and filters by its
      // conditions.
      if (mQuery.QueryString.IndexOf("SqlServiceAdvancedProperty", StringComparison.OrdinalIgnoreCase) < 0)
        throw new ManagementException("Invalid class");
      var objects = new List<ManagementObject>();
      using (var baseKey = Registry.LocalMachine.OpenSubKey(SqlServerKey))
      {
        var instances = baseKey?.GetValue("InstalledInstances") as string[] ?? new string[0];
        foreach (var instance in instances)
        {
          string id;
          using (var names = baseKey.OpenSubKey(@"Instance Names\SQL"))
            id = names?.GetValue(instance) as string;
          if (id == null)
            continue;
          using (var setup = baseKey.OpenSubKey(id + @"\Setup"))
          {
            var version = setup?.GetValue("Version") as string ?? "";
            int major;
            int.TryParse(version.Split('.')[0], out major);
            string suffix = major <= 9 ? "" : major.ToString();
            if (!string.Equals(mScope.Path, NamespacePrefix + suffix, StringComparison.OrdinalIgnoreCase))
              continue;
            objects.Add(new ManagementObject(new Dictionary<string, object>
            {
              { "ServiceName", instance == "MSSQLSERVER" ? instance : "MSSQL$" + instance },
              { "PropertyName", "SKUNAME" },
              { "PropertyStrValue", setup.GetValue("Edition") as string ?? "" },
              { "SQLServiceType", 1 },
            }));
          }
        }
      }
      if (objects.Count == 0)
        throw new ManagementException("Invalid namespace");
      return new ManagementObjectCollection(objects);
    }

    /// <summary>
    /// Does nothing here, whereas the System.Management searcher releases its WMI resources on
    /// Dispose.
    /// </summary>
    public void Dispose()
    {
    }
  }
}
