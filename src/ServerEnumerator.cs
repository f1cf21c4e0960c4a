using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Registry = Microsoft.Win32.Registry;

using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit
{
  /// <summary>
  /// Lists SQL server instances found in the network and installed on the local machine.
  /// </summary>
  public class ServerEnumerator : Controller
  {
    /// <summary>
    /// When true servers in the surrounding network can be listed.
    /// </summary>
    public bool ListFromNetwork { get; set; }

    /// <summary>
    /// When true locally installed SQL server instances will be returned.
    /// </summary>
    public bool ListLocalInstalled { get; set; }

    /// <summary>
    /// If true, only servers with version 9 (the 2005 version) will be returned.
    /// </summary>
    public bool ListOnly2005Servers { get; set; }

    /// <summary>
    /// If true only locally accessible SQL servers will be returned, if false all possible servers will be returned.
    /// </summary>
    public bool ListOnlyLocalServers { get; set; }

    /// <summary>
    /// If true then registered servers should be listed.
    /// </summary>
    public bool ListRegistered { get; set; }

    /// <summary>
    /// Returns the enumeration of SQL server sources.
    /// </summary>
    public IList<string> Servers
    {
      // The list is a read-only view over the live list, so it reflects later Run calls without
      // being copied again.
      get { return mServers.List.AsReadOnly(); }
    }

    public IList<SqlServerInfo> ServerInfos
    {
      get { return mServerInfos; }
    }

    StringList mServers = new StringList();
    List<SqlServerInfo> mServerInfos = new List<SqlServerInfo>();

    /// <summary>
    /// Does the work of getting servers from the network.
    /// 
    /// Results are returned in the Servers and ServerInfos properties, and are accessible after this call.
    /// </summary>
    public void Run()
    {
      // Each Run lists anew, so calling it twice neither keeps nor duplicates earlier results.
      mServers.Clear();
      mServerInfos.Clear();
      if (ListFromNetwork)
      {
        // Network entries are added without a duplicate check, unlike local instances added
        // through Add.
        foreach (var server in ServerRawSqlWrapper.GetAllSqlServers())
        {
          mServers.Add(server.ServerName);
          mServerInfos.Add(server);
        }
      }
      if (ListLocalInstalled)
      {
        using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server"))
        {
          // A missing registry key or missing value leaves instances null, and the local step adds
          // nothing.
          var instances = key == null ? null : (string[])key.GetValue("InstalledInstances");
          if (instances != null && instances.Length > 0)
          {
            // Go through each subinstance and add it.
            foreach (var inst in instances)
            {
              string name = "";
              // The default instance is reached by the bare machine name; named instances use the
              // machine name, a backslash and the instance name.
              if (inst == "MSSQLSERVER")
                name = System.Environment.MachineName;
              else
                name = System.Environment.MachineName + "\\" + inst;
              Add(name, SqlServerLocation.Local);
            }
          }
        }
      }
      mServers.Sort();
      // Sorting relies on SqlServerInfo being comparable, or the sort throws.
      mServerInfos.Sort();
    }

    public ServerEnumerator()
      : base()
    {
    }

    /// <summary>
    /// Adds a name only once to Servers, and a server info only when no equal one is already
    /// present.
    /// </summary>
    void Add(string name, SqlServerLocation location)
    {
      mServers.AddUnique(name);
      var ssi = new SqlServerInfo(name, location);
      if (!mServerInfos.Contains(ssi))
        mServerInfos.Add(ssi);
    }
  }
}
