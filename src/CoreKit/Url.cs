/*
 * Keeps one path string: an absolute file: URI is turned into its local path when constructed, and
 * the other members read that string through System.IO.Path or Directory, with ToFolder and
 * AddFile returning new Url objects instead of changing this one.
 */
using System;
using System.IO;
using System.Linq;

namespace TELTATRO.CoreKit
{
  public enum UrlParseOptions
  {
    Default
  }

  /// <summary>
  /// A file system path, given as a path or as a file: URI.
  /// </summary>
  public class Url : IUrl
  {
    string mPath;

    public Url(string url)
      : this(url, UrlParseOptions.Default, UriKind.RelativeOrAbsolute)
    {
    }

    public Url(IUrl folder, string name)
    {
      mPath = Path.Combine(folder.ToFileSystemPath(), name);
    }

    public Url(string url, UrlParseOptions options, UriKind kind)
    {
      Uri uri;
      if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, kind, out uri) && uri.IsAbsoluteUri)
        mPath = uri.LocalPath;
      else
        mPath = url;
    }

    public bool IsLocalFile
    {
      // A UNC path such as \\host\share\a.txt is rooted but counts as not local.
      get { return Path.IsPathRooted(mPath) && !mPath.StartsWith(@"\\") && !mPath.StartsWith("//"); }
    }

    public string NameWithoutExtension
    {
      get { return Path.GetFileNameWithoutExtension(mPath); }
    }

    public string ToFileSystemPath()
    {
      return mPath;
    }

    public IUrl ToFolder()
    {
      return new Url(Path.GetDirectoryName(mPath));
    }

    public IUrl AddFile(string name)
    {
      return new Url(this, name);
    }

    public IUrl AddFile(string name, string extension)
    {
      return new Url(this, name + "." + extension);
    }

    public bool HasExtensionIn(params string[] extensions)
    {
      // For "a.tar.gz" this gives "gz"; dots are trimmed from both sides, so ".GZ" and "gz" both
      // match it.
      string extension = Path.GetExtension(mPath).TrimStart('.');
      return extensions.Any(e => string.Equals(e.TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase));
    }

    public bool DoesDirectoryExist()
    {
      return Directory.Exists(mPath);
    }
  }
}
