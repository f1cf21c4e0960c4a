// Stand-in for an installed SQL Server instance on this machine, for the library's own calls.
// It speaks TDS on 127.0.0.1 (and answers instance-name lookups on UDP 1434), registers itself in
// the registry as setup does, and keeps each database as a SQLite file (Mono.Data.Sqlite).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SqlServerStandIn
{
  public static class Program
  {
    public static string Instance = "SQLEXPRESS";
    public static int Port = 1433;
    public static string DataFolder = Path.Combine(Environment.CurrentDirectory, "data");
    public static string SaPassword = "";
    public static string Edition = "Express Edition";
    public static string Version = "10.50.1600.1";

    public static int Main(string[] args)
    {
      for (int i = 0; i + 1 < args.Length; i += 2)
      {
        switch (args[i])
        {
          case "--instance": Instance = args[i + 1]; break;
          case "--port": Port = int.Parse(args[i + 1]); break;
          case "--data": DataFolder = Path.GetFullPath(args[i + 1]); break;
          case "--sa-password": SaPassword = args[i + 1]; break;
          case "--edition": Edition = args[i + 1]; break;
          case "--version": Version = args[i + 1]; break;
          default: Console.Error.WriteLine("usage: SqlServer.exe [--instance NAME] [--port N] [--data DIR] [--sa-password P] [--edition E] [--version V]"); return 2;
        }
      }
      Directory.CreateDirectory(DataFolder);
      Catalog.Open(DataFolder);
      Register();
      var udp = new Thread(ServeBrowser) { IsBackground = true };
      udp.Start();
      // Listens only on the loopback address, whereas SQL Server accepts connections on the
      // addresses its network configuration enables.
      var listener = new TcpListener(IPAddress.Loopback, Port);
      listener.Start();
      Console.WriteLine("SQL Server stand-in {0} listening on 127.0.0.1:{1}", Instance, Port);
      while (true)
      {
        var client = listener.AcceptTcpClient();
        new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
      }
    }

    /// <summary>
    /// Registers the instance the way setup does, so the registry lists it as installed.
    /// </summary>
    static void Register()
    {
      var parts = Version.Split('.');
      string id = (parts[0] == "10" ? "MSSQL10_" + parts[1] : "MSSQL" + parts[0]) + "." + Instance;
      using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
      {
        var installed = new List<string>(key.GetValue("InstalledInstances") as string[] ?? new string[0]);
        if (!installed.Contains(Instance))
          installed.Add(Instance);
        key.SetValue("InstalledInstances", installed.ToArray(), RegistryValueKind.MultiString);
        using (var names = key.CreateSubKey(@"Instance Names\SQL"))
          names.SetValue(Instance, id);
        using (var setup = key.CreateSubKey(id + @"\Setup"))
        {
          setup.SetValue("Edition", Edition);
          setup.SetValue("Version", Version);
        }
      }
    }

    /// <summary>
    /// Answers the client's instance lookup (0x04, name, 0x00) with the instance's TCP port.
    /// </summary>
    static void ServeBrowser()
    {
      using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434)))
      {
        while (true)
        {
          var from = new IPEndPoint(IPAddress.Any, 0);
          var request = udp.Receive(ref from);
          // Only the single-instance request 0x04 is answered; SQL Server Browser also answers the
          // 0x02 and 0x03 enumeration requests, which this stub ignores.
          if (request.Length < 1 || request[0] != 4)
            continue;
          string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
          if (!string.Equals(name, Instance, StringComparison.OrdinalIgnoreCase))
            continue;
          var text = Encoding.ASCII.GetBytes(string.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;{2};tcp;{3};;",
            Environment.MachineName, Instance, Version, Port));
          var answer = new byte[3 + text.Length];
          answer[0] = 5;
          answer[1] = (byte)text.Length;
          answer[2] = (byte)(text.Length >> 8);
          Buffer.BlockCopy(text, 0, answer, 3, text.Length);
          udp.Send(answer, answer.Length, from);
        }
      }
    }
  }
}
