using System;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace TELTATRO.CoreKit
{
  /// <summary>
  /// Looks strings up by id in the string table of an assembly ("AssemblyName.Strings", keys are
  /// the ids); a string the table lacks, or an assembly without a table, gives the text passed in.
  /// </summary>
  public abstract class StringManager
  {
    public static string Get(int id, string s)
    {
      return Get(typeof(StringManager), id, s);
    }

    public static string Get(StringList langs, int id, string s)
    {
      return Get(langs, typeof(StringManager), id, s);
    }

    public static string GetSL(int id, string s)
    {
      return GetSL(typeof(StringManager), id, s);
    }

    /// <summary>
    /// Gets the string of the type's assembly for the current UI culture.
    /// </summary>
    public static string Get(Type type, int id, string s)
    {
      return Lookup(type, id, CultureInfo.CurrentUICulture) ?? s;
    }

    /// <summary>
    /// Gets the string for the first of the languages that has it.
    /// </summary>
    public static string Get(StringList langs, Type type, int id, string s)
    {
      foreach (var lang in langs)
      {
        var text = Lookup(type, id, CultureInfo.GetCultureInfo(lang));
        if (text != null)
          return text;
      }
      return s;
    }

    /// <summary>
    /// Gets the string of the type's assembly for the current UI culture, as it stands.
    /// </summary>
    public static string GetSL(Type type, int id, string s)
    {
      return Get(type, id, s);
    }

    static string Lookup(Type type, int id, CultureInfo culture)
    {
      Assembly assembly = type.Assembly;
      var manager = new ResourceManager(assembly.GetName().Name + ".Strings", assembly);
      try
      {
        return manager.GetString(id.ToString(CultureInfo.InvariantCulture), culture);
      }
      catch (MissingManifestResourceException)
      {
        return null;
      }
    }
  }
}
