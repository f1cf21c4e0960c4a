using Microsoft.Win32;

namespace TELTATRO.CoreKit
{
  /// <summary>
  /// The maker's settings stores in the registry.
  /// </summary>
  public static class Registry
  {
    static readonly RegistrySettings smSharedTorbeTra = new RegistrySettings(@"Software\TELTATRO\Shared");

    /// <summary>
    /// The settings shared by the maker's programs, under the current user.
    /// </summary>
    public static RegistrySettings SharedTorbeTra { get { return smSharedTorbeTra; } }
  }

  /// <summary>
  /// Settings under one key of the current user; a path such as "SqlExpress/LocalInstance" names
  /// value LocalInstance of subkey SqlExpress.
  /// </summary>
  public class RegistrySettings
  {
    string mKeyPath;

    public RegistrySettings(string keyPath)
    {
      mKeyPath = keyPath;
    }

    public string GetString(string path, string defaultValue)
    {
      int split = path.LastIndexOf('/');
      using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyOf(path, split)))
      {
        var value = key == null ? null : key.GetValue(path.Substring(split + 1)) as string;
        return value ?? defaultValue;
      }
    }

    public void Set(string path, string value)
    {
      int split = path.LastIndexOf('/');
      using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyOf(path, split)))
      {
        key.SetValue(path.Substring(split + 1), value);
      }
    }

    string KeyOf(string path, int split)
    {
      return split < 0 ? mKeyPath : mKeyPath + @"\" + path.Substring(0, split).Replace('/', '\\');
    }
  }
}
