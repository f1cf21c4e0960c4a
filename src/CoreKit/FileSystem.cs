using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELTATRO.CoreKit
{
  /// <summary>
  /// File system operations on IUrl locations.
  /// </summary>
  public class FileSystem
  {
    static readonly FileSystem smShared = new FileSystem();

    public static FileSystem Shared { get { return smShared; } }

    public void CreateDirectory(IUrl folder)
    {
      Directory.CreateDirectory(folder.ToFileSystemPath());
    }

    /// <summary>
    /// The files of the folder that match any of the patterns (separated by ';'), ordered by name.
    /// </summary>
    public IList<IUrl> CollectFiles(IUrl folder, string patterns)
    {
      string path = folder.ToFileSystemPath();
      return patterns.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
        .SelectMany(pattern => Directory.GetFiles(path, pattern.Trim()))
        .Distinct()
        .OrderBy(file => Path.GetFileName(file), StringComparer.Ordinal)
        .Select(file => (IUrl)new Url(file))
        .ToList();
    }
  }
}
